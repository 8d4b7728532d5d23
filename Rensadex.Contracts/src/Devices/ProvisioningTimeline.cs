/*
 * Holds a device's provisioning steps with per-step status and timing, and derives the total
 * duration and the latest step.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public enum ProvisioningStepStatus
{
    Pending = 1,
    Running = 2,
    Completed = 3,
    Failed = 4,
    Skipped = 5,
    /// <summary>
    /// An alias for Completed with the same value 3, so the two names compare equal.
    /// </summary>
    Succeeded = Completed
}

public sealed record ProvisioningTimelineEntry(
    string StepId,
    string Label,
    ProvisioningStepStatus Status,
    string? Message,
    double? DurationMs,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    object? Details);

public sealed record ProvisioningTimeline(
    DeviceId DeviceId,
    ProvisioningStatus Status,
    IReadOnlyList<ProvisioningTimelineEntry> Entries,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt)
{
    /// <summary>
    /// Null while CompletedAt is unset; a run ending 2.5 s after StartedAt gives 2500.
    /// </summary>
    public double? TotalDurationMs =>
        CompletedAt is null ? null : (CompletedAt.Value - StartedAt).TotalMilliseconds;

    public ProvisioningTimelineEntry? CurrentEntry =>
        Entries.LastOrDefault();
}
