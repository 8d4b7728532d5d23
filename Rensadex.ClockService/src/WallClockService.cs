/*
 * Converts time values only from WallClock to WallClock, returning them unchanged, and throws for
 * any other pair; measured latency is always zero.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Primitives;

namespace Rensadex.ClockService;

public sealed class WallClockService : IClockService
{
    public Task<double> ConvertAsync(
        double value,
        TimeDomain from,
        TimeDomain to,
        CancellationToken cancellationToken)
    {
        // Both domains must be WallClock; a mixed pair falls through to the throw.
        if (from == TimeDomain.WallClock && to == TimeDomain.WallClock)
        {
            return Task.FromResult(value);
        }

        throw new NotSupportedException(
            $"Conversion from {from} to {to} is not supported yet. Only WallClock is implemented.");
    }

    public Task<TimeSpan> GetMeasuredLatencyAsync(
        ConsumerId consumerId,
        CancellationToken cancellationToken)
    {
        // Neither argument is read; every consumer gets zero.
        return Task.FromResult(TimeSpan.Zero);
    }
}
