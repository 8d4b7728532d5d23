using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Core;

/// <summary>The clock domains a time value can be expressed in.</summary>
public enum TimeDomain
{
    WallClock
}

/// <summary>Converts time values between clock domains and reports measured latency per consumer.</summary>
public interface IClockService
{
    Task<double> ConvertAsync(double value, TimeDomain from, TimeDomain to, CancellationToken cancellationToken);

    Task<TimeSpan> GetMeasuredLatencyAsync(ConsumerId consumerId, CancellationToken cancellationToken);
}
