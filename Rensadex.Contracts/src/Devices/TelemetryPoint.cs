using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// One sampled reading: which device produced it, which metric it is, what the
/// value was, and when it was seen.
/// </summary>
public sealed record TelemetryPoint(
    DeviceId DeviceId,
    MetricDefinition Metric,
    TelemetryValue Value,
    DateTimeOffset Timestamp)
{
    /// <summary>The value as a number, if it is numeric.</summary>
    public double? NumericValue => Value.AsNumeric();
}
