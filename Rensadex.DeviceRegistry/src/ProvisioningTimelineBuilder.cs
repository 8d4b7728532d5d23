using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Collects the steps of one provisioning run into a <see cref="ProvisioningTimeline"/>.
/// Each step is timed from the end of the step before it (or from the start of the run).
/// </summary>
public sealed class ProvisioningTimelineBuilder
{
    private readonly DeviceId _deviceId;
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private readonly List<ProvisioningTimelineEntry> _entries = [];
    private DateTimeOffset _lastStepEnd;
    private ProvisioningStatus _status = ProvisioningStatus.InProgress;
    private DateTimeOffset? _completedAt;

    public ProvisioningTimelineBuilder(DeviceId deviceId)
    {
        _deviceId = deviceId;
        _lastStepEnd = _startedAt;
    }

    /// <summary>
    /// Adds a finished step; a Pending step has no end time or duration yet.
    /// </summary>
    public void AddCompleted(
        string stepId,
        string label,
        string? message,
        object? details = null,
        ProvisioningStepStatus status = ProvisioningStepStatus.Completed)
    {
        var now = DateTimeOffset.UtcNow;
        var finished = status != ProvisioningStepStatus.Pending;
        _entries.Add(new ProvisioningTimelineEntry(
            stepId,
            label,
            status,
            message,
            finished ? (now - _lastStepEnd).TotalMilliseconds : null,
            _lastStepEnd,
            finished ? now : null,
            details));
        if (finished) _lastStepEnd = now;
    }

    public void AddFailed(string stepId, string label, string? message, object? details) =>
        AddCompleted(stepId, label, message, details, ProvisioningStepStatus.Failed);

    public void SetCompleted() => Finish(ProvisioningStatus.Completed);

    public void SetFailed() => Finish(ProvisioningStatus.Failed);

    /// <summary>The run pauses for the operator; it has no completion time.</summary>
    public void SetWaitingForInput()
    {
        _status = ProvisioningStatus.WaitingForInput;
        _completedAt = null;
    }

    public ProvisioningTimeline Build() =>
        new(_deviceId, _status, _entries.ToList(), _startedAt, _completedAt);

    private void Finish(ProvisioningStatus status)
    {
        _status = status;
        _completedAt = DateTimeOffset.UtcNow;
    }
}
