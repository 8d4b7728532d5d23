namespace Rensadex.Contracts.Devices;

/// <summary>
/// A point-in-time view of every known session, for dashboards, exporters, and debug tooling. Richer than
/// <see cref="IDeviceMetrics.GetSnapshot"/>, which only carries counters: this also carries state, pending
/// work, and the current <see cref="SessionHealth"/>.
/// </summary>
/// <param name="TakenAt">When the snapshot was assembled.</param>
/// <param name="Sessions">One entry per known session, in no guaranteed order.</param>
public sealed record MetricsSnapshot(
    DateTimeOffset TakenAt,
    IReadOnlyList<SessionHealthSummary> Sessions)
{
    /// <summary>An empty snapshot, for when there is nothing to report.</summary>
    public static MetricsSnapshot Empty => new(DateTimeOffset.UtcNow, Array.Empty<SessionHealthSummary>());
}
