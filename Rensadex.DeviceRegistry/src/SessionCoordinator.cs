/*
 * Turns health and reconnect events into device lifecycle changes in the registry, state updates,
 * and entries in the session event log. Wire must be called to attach the handlers, and health
 * events are then dispatched by type to one handler each. An unreachable device is moved to
 * Reconnecting and handed to the reconnect engine, whose success or exhaustion events then set it
 * Operational or Lost. Each handler except the terminated one does nothing when the registry no
 * longer knows the device.
 */
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Coordinates session lifecycle — bridges health events → reconnect → log.
/// This is the central state machine for active session management.
/// </summary>
public sealed class SessionCoordinator
{
    private readonly IDeviceRegistry _registry;
    private readonly ReconnectEngine _reconnectEngine;
    private readonly SessionEventLog _eventLog;

    public SessionCoordinator(
        IDeviceRegistry registry,
        ReconnectEngine reconnectEngine,
        SessionEventLog eventLog)
    {
        _registry        = registry;
        _reconnectEngine = reconnectEngine;
        _eventLog        = eventLog;
    }

    /// <summary>Wire health events to lifecycle transitions.</summary>
    public void Wire(
        HeartbeatScheduler heartbeatScheduler,
        HealthMonitor healthMonitor,
        ReconnectEngine reconnectEngine)
    {
        heartbeatScheduler.ProbeCompleted   += OnProbeCompleted;
        healthMonitor.HealthEventPublished  += OnHealthEvent;
        reconnectEngine.ReconnectSucceeded  += OnReconnectSucceeded;
        reconnectEngine.ReconnectExhausted  += OnReconnectExhausted;
    }

    /// <summary>
    /// Subscribed so probe results reach the coordinator, but it takes no action on them.
    /// </summary>
    private void OnProbeCompleted(object? sender, ProbeCompletedEventArgs e) { }

    private void OnHealthEvent(object? sender, SessionHealthEventArgs e)
    {
        // Event types not matched below are ignored.
        switch (e.Event)
        {
            case SessionBecameHealthy healthy:
                HandleSessionHealthy(healthy.DeviceId);
                break;

            case SessionBecameDegraded degraded:
                HandleSessionDegraded(degraded.DeviceId, degraded.Reason);
                break;

            case SessionBecameUnreachable unreachable:
                HandleSessionUnreachable(unreachable.DeviceId, unreachable.Reason);
                break;

            case SessionTerminated terminated:
                HandleSessionTerminated(terminated.DeviceId);
                break;
        }
    }

    private void HandleSessionHealthy(DeviceId deviceId)
    {
        var record = _registry.TryGet(deviceId);
        if (record is null) return;

        // Only recovering states are promoted to Operational and logged; a healthy report for a
        // device already Operational, or in any other state, changes only the reachability fields.
        if (record.State.Lifecycle is DeviceLifecycle.Degraded or DeviceLifecycle.Reconnecting or DeviceLifecycle.Unreachable)
        {
            _registry.SetLifecycle(deviceId, DeviceLifecycle.Operational);
            LogEvent(deviceId, SessionEventCategory.Recovery, SessionEventSeverity.Info, "Session recovered — device is healthy and operational.");
        }

        _registry.UpdateState(deviceId, record.State with { IsReachable = true, LastError = null });
    }

    private void HandleSessionDegraded(DeviceId deviceId, string reason)
    {
        var record = _registry.TryGet(deviceId);
        if (record is null) return;

        // Degradation moves only Operational devices; a device already Reconnecting or Unreachable
        // keeps its lifecycle but still records the reason.
        if (record.State.Lifecycle == DeviceLifecycle.Operational)
            _registry.SetLifecycle(deviceId, DeviceLifecycle.Degraded);

        _registry.UpdateState(deviceId, record.State with { LastError = reason, IsReachable = true });
        LogEvent(deviceId, SessionEventCategory.Recovery, SessionEventSeverity.Warning, "Session degraded: " + reason);
    }

    private void HandleSessionUnreachable(DeviceId deviceId, string reason)
    {
        var record = _registry.TryGet(deviceId);
        if (record is null) return;

        _registry.SetLifecycle(deviceId, DeviceLifecycle.Unreachable);
        // ErrorCount grows by one per unreachable report, e.g. 2 becomes 3, and is reset only by a
        // successful reconnect.
        _registry.UpdateState(deviceId, record.State with { IsReachable = false, LastError = reason, ErrorCount = record.State.ErrorCount + 1 });
        LogEvent(deviceId, SessionEventCategory.Recovery, SessionEventSeverity.Error,
            $"Device unreachable — scheduling reconnect. Reason: {reason}");

        // Reconnecting is set before the reconnect is scheduled, so a very fast result is not
        // overwritten by it.
        _registry.SetLifecycle(deviceId, DeviceLifecycle.Reconnecting);
        _reconnectEngine.ScheduleReconnect(deviceId);
    }

    private void HandleSessionTerminated(DeviceId deviceId)
    {
        // There is no registry lookup here, so the entry is logged and any pending reconnect is
        // cancelled even for an unknown device.
        LogEvent(deviceId, SessionEventCategory.Recovery, SessionEventSeverity.Info, "Session terminated.");
        _reconnectEngine.CancelReconnect(deviceId);
    }

    private void OnReconnectSucceeded(object? sender, ReconnectResultEventArgs e)
    {
        var record = _registry.TryGet(e.DeviceId);
        if (record is null) return;

        _registry.SetLifecycle(e.DeviceId, DeviceLifecycle.Operational);
        // A success clears the error history: ErrorCount returns to 0 and the latency reported by
        // the reconnect engine replaces the stored one.
        _registry.UpdateState(e.DeviceId, record.State with
        {
            IsReachable     = true,
            LastError       = null,
            ErrorCount      = 0,
            LastConnectedAt = DateTimeOffset.UtcNow,
            LatencyMs       = e.LatencyMs
        });
        LogEvent(e.DeviceId, SessionEventCategory.Recovery, SessionEventSeverity.Info,
            $"Reconnect succeeded after {e.Attempts} attempt(s). Latency: {e.LatencyMs:F0} ms.");
    }

    private void OnReconnectExhausted(object? sender, ReconnectResultEventArgs e)
    {
        var record = _registry.TryGet(e.DeviceId);
        if (record is null) return;

        // After Lost, this class schedules a new reconnect only if another unreachable health
        // event arrives.
        _registry.SetLifecycle(e.DeviceId, DeviceLifecycle.Lost);
        _registry.UpdateState(e.DeviceId, record.State with { IsReachable = false, LastError = e.FailureReason, ErrorCount = record.State.ErrorCount + 1 });
        LogEvent(e.DeviceId, SessionEventCategory.Recovery, SessionEventSeverity.Critical,
            $"Reconnect exhausted after {e.Attempts} attempt(s). Device marked Lost. Reason: {e.FailureReason}");
    }

    private void LogEvent(DeviceId deviceId, SessionEventCategory category, SessionEventSeverity severity, string message)
    {
        // Every entry written by this class uses the Recovery category and passes null for the
        // last two fields.
        _eventLog.Append(SessionEventEntry.Create(deviceId, category, severity, message, null, null));
    }
}
