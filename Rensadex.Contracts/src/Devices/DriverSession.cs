using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// A live operational session between Rensadex and a specific device.
/// Tracks lifecycle, health, and metrics for an active driver connection.
/// </summary>
public sealed class DriverSession
{
    /// <summary>
    /// Guards State changes, the metrics and health snapshots, and both pending lists so that every
    /// transition is a single check-then-set.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Replaced as a whole value on every update and never changed in place, so a reader holding an
    /// old snapshot sees it unchanged.
    /// </summary>
    private SessionMetrics _metrics = SessionMetrics.Empty;
    private SessionHealth _health = SessionHealth.Unknown;
    private readonly List<PendingCommand> _pendingCommands = [];
    private readonly List<PendingEvent> _pendingEvents = [];

    /// <summary>
    /// Device this session manages.
    /// </summary>
    public DeviceId DeviceId { get; }

    /// <summary>
    /// Driver providing the session.
    /// </summary>
    public DriverId DriverId { get; }

    /// <summary>
    /// Firmware version detected from device identity (informational).
    /// </summary>
    public string? FirmwareVersion { get; }

    /// <summary>
    /// Protocol version detected from device identity (informational).
    /// </summary>
    public string? ProtocolVersion { get; }

    /// <summary>
    /// Current operational state of this session.
    /// </summary>
    public SessionState State { get; private set; }

    /// <summary>
    /// Timestamp when this session was created.
    /// </summary>
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Timestamp when this session became Active.
    /// Null until first transition to Active.
    /// </summary>
    public DateTimeOffset? ActivatedAt { get; private set; }

    /// <summary>
    /// Current health snapshot for this session.
    /// </summary>
    public SessionHealth Health
    {
        get
        {
            lock (_lock)
                return _health;
        }
    }

    /// <summary>
    /// Accumulated metrics for this session.
    /// </summary>
    public SessionMetrics Metrics
    {
        get
        {
            lock (_lock)
                return _metrics;
        }
    }

    /// <summary>
    /// Commands currently pending execution for this session.
    /// </summary>
    public IReadOnlyList<PendingCommand> PendingCommands
    {
        get
        {
            // Returns a copy made under the lock so callers can enumerate it while the session
            // keeps changing.
            lock (_lock)
                return [.. _pendingCommands];
        }
    }

    /// <summary>
    /// Events currently pending or unconsumed for this session.
    /// </summary>
    public IReadOnlyList<PendingEvent> PendingEvents
    {
        get
        {
            lock (_lock)
                return [.. _pendingEvents];
        }
    }

    public DriverSession(
        DeviceId deviceId,
        DriverId driverId,
        string? firmwareVersion = null,
        string? protocolVersion = null)
    {
        DeviceId = deviceId;
        DriverId = driverId;
        FirmwareVersion = firmwareVersion;
        ProtocolVersion = protocolVersion;
    }

    /// <summary>
    /// Transition to Synchronizing state.
    /// </summary>
    public void MarkSynchronizing()
    {
        lock (_lock)
        {
            // Any call outside Created does nothing and raises no error, so repeated or late calls
            // are harmless.
            if (State == SessionState.Created)
                State = SessionState.Synchronizing;
        }
    }

    /// <summary>
    /// Transition to Active state. Session is fully operational.
    /// </summary>
    public void MarkActive()
    {
        lock (_lock)
        {
            // Disconnected counts as a starting state so a dropped session can go straight back to
            // Active; Degraded and Terminated are excluded, so neither is ever re-activated here.
            if (State is SessionState.Created or SessionState.Synchronizing or SessionState.Disconnected)
            {
                State = SessionState.Active;
                // Keeps the first activation time; a later return to Active from Disconnected does
                // not overwrite it.
                ActivatedAt ??= DateTimeOffset.UtcNow;
            }
        }
    }

    /// <summary>
    /// Record a health probe result and update session health metrics and state.
    /// </summary>
    public void RecordProbeResult(HealthProbeResult result)
    {
        lock (_lock)
        {
            // A reachable probe with no latency is recorded as 0 ms, so missing latencies lower
            // the recorded figures rather than being skipped.
            _metrics = result.IsReachable
                ? _metrics.WithSuccessfulProbe(result.LatencyMs ?? 0)
                : _metrics.WithFailedProbe();

            // Only health changes here, never State; a status outside the three listed keeps the
            // previous health value.
            _health = result.Status switch
            {
                HealthStatus.Healthy => SessionHealth.Healthy(),
                HealthStatus.Degraded => SessionHealth.Degraded(result.DiagnosticMessage ?? "Degraded"),
                HealthStatus.Unreachable => SessionHealth.Critical(result.DiagnosticMessage ?? "Unreachable"),
                _ => _health
            };
        }
    }

    /// <summary>
    /// Transition to Degraded state with a reason.
    /// </summary>
    public void MarkDegraded(string reason)
    {
        lock (_lock)
        {
            // Only an Active session can become Degraded; in any other state the reason is dropped
            // and health is left as it was.
            if (State == SessionState.Active)
            {
                State = SessionState.Degraded;
                _health = SessionHealth.Degraded(reason);
            }
        }
    }

    /// <summary>
    /// Transition to Disconnected state.
    /// </summary>
    public void MarkDisconnected(string reason)
    {
        lock (_lock)
        {
            // Guarding against repeat Disconnected calls keeps the reconnect counter from climbing
            // on duplicate notifications. Degraded and Synchronizing sessions may still be
            // disconnected.
            if (State is not (SessionState.Terminated or SessionState.Disconnected))
            {
                State = SessionState.Disconnected;
                _health = SessionHealth.Critical(reason);
                // The reconnect count goes up on each disconnect, not on MarkReconnected, so a
                // session that drops and never returns still counts once.
                _metrics = _metrics.WithReconnect();
            }
        }
    }

    /// <summary>
    /// Transition from Disconnected back to Active after reconnect.
    /// </summary>
    public void MarkReconnected()
    {
        lock (_lock)
        {
            // Only Disconnected can come back this way; ActivatedAt is left untouched because it
            // was set by MarkActive.
            if (State == SessionState.Disconnected)
            {
                State = SessionState.Active;
                _health = SessionHealth.Healthy();
            }
        }
    }

    /// <summary>
    /// Terminate this session. No further state transitions allowed.
    /// </summary>
    public void Terminate()
    {
        lock (_lock)
        {
            // Unconditional, so Terminate works from any state. Every other transition checks the
            // current state first, and none accepts Terminated, which makes this state final.
            State = SessionState.Terminated;
        }
    }

    /// <summary>
    /// Record a command dispatched with its queue wait time.
    /// </summary>
    public void RecordCommandDispatched(double queueTimeMs)
    {
        lock (_lock)
        {
            _metrics = _metrics.WithCommandDispatched(queueTimeMs);
        }
    }

    /// <summary>
    /// Record a command completed with its execution time.
    /// </summary>
    public void RecordCommandCompleted(double executionTimeMs)
    {
        lock (_lock)
        {
            _metrics = _metrics.WithCommandCompleted(executionTimeMs);
        }
    }

    /// <summary>
    /// Record a command that failed.
    /// </summary>
    public void RecordCommandFailed()
    {
        lock (_lock)
        {
            _metrics = _metrics.WithCommandFailed();
        }
    }

    /// <summary>
    /// Record a command that timed out.
    /// </summary>
    public void RecordCommandTimedOut()
    {
        lock (_lock)
        {
            _metrics = _metrics.WithCommandTimedOut();
        }
    }

    /// <summary>
    /// Record a command that was cancelled.
    /// </summary>
    public void RecordCommandCancelled()
    {
        lock (_lock)
        {
            _metrics = _metrics.WithCommandCancelled();
        }
    }

    /// <summary>
    /// Record an execution ack received for a dispatched command.
    /// </summary>
    public void RecordAckReceived(double ackTimeMs)
    {
        lock (_lock)
        {
            _metrics = _metrics.WithAckReceived(ackTimeMs);
        }
    }

    /// <summary>
    /// Build a point-in-time health summary for this session.
    /// </summary>
    public SessionHealthSummary GetHealthSummary()
    {
        // Each property takes the lock separately, so the summary can mix values from before and
        // after a concurrent update; it is not one atomic snapshot.
        return new SessionHealthSummary(
            DeviceId,
            DriverId,
            State,
            Health,
            Metrics,
            StartedAt,
            ActivatedAt,
            PendingCommands,
            PendingEvents);
    }
}
