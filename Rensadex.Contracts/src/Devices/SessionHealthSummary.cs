using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// A snapshot of one session's observable state, suitable for rendering into a UI or log.
/// </summary>
/// <param name="DeviceId">Session's device.</param>
/// <param name="DriverId">Session's driver.</param>
/// <param name="State">Lifecycle state.</param>
/// <param name="Health">Current health.</param>
/// <param name="Metrics">Counters at snapshot time.</param>
/// <param name="StartedAt">When the session began.</param>
/// <param name="ActivatedAt">When the session reached <see cref="SessionState.Active"/>, or <c>null</c>.</param>
/// <param name="PendingCommands">Commands submitted but not yet completed, in submission order.</param>
/// <param name="PendingEvents">Events produced but not yet consumed, in production order.</param>
public sealed record SessionHealthSummary(
    DeviceId DeviceId,
    DriverId DriverId,
    SessionState State,
    SessionHealth Health,
    SessionMetrics Metrics,
    DateTimeOffset StartedAt,
    DateTimeOffset? ActivatedAt,
    IReadOnlyList<PendingCommand> PendingCommands,
    IReadOnlyList<PendingEvent> PendingEvents)
{
    /// <summary>How long this session has existed, measured from <see cref="StartedAt"/>.</summary>
    public TimeSpan Age => DateTimeOffset.UtcNow - StartedAt;

    /// <summary>How long this session has been active, or <c>null</c> if it never activated.</summary>
    public TimeSpan? Uptime => ActivatedAt is { } a ? DateTimeOffset.UtcNow - a : null;
}
