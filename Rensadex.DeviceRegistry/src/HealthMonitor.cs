using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Evaluates <see cref="HealthProbeResult"/> values returned by drivers and
/// publishes <see cref="SessionHealthEvent"/> records to registered observers.
///
/// Thresholds (consecutive failures before escalation, latency floor) are
/// configurable but start with sensible defaults.
/// </summary>
public sealed class HealthMonitor : IRuntimeSubsystem
{
    /// <summary>
    /// A plain Dictionary with no locking, so Evaluate must not run concurrently.
    /// </summary>
    private readonly Dictionary<string, int> _consecutiveFailures = new();

    /// <summary>Number of consecutive unreachable probes before publishing an unreachable event.</summary>
    public int UnreachableThreshold { get; init; } = 3;

    /// <summary>Latency above this value is reported as Degraded (ms).</summary>
    public double DegradedLatencyThresholdMs { get; init; } = 300.0;

    public HealthMonitor() { }

    public string SubsystemId => "health-monitor";

    public event EventHandler<SessionHealthEventArgs>? HealthEventPublished;

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _consecutiveFailures.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Processes a probe result for a device session, updates escalation counters,
    /// and publishes a <see cref="SessionHealthEvent"/> when a state transition
    /// should be applied.
    /// </summary>
    public void Evaluate(DriverSession session, HealthProbeResult result)
    {
        var key = session.DeviceId.Value;
        session.RecordProbeResult(result);

        if (!result.IsReachable)
        {
            // For example, with the default threshold of 3, probes 3, 4, 5 and so on each publish
            // again; the event repeats until a probe succeeds.
            var count = _consecutiveFailures.TryGetValue(key, out var c) ? c + 1 : 1;
            _consecutiveFailures[key] = count;

            if (count >= UnreachableThreshold)
            {
                Publish(new SessionBecameUnreachable
                {
                    DeviceId = session.DeviceId,
                    Reason = result.DiagnosticMessage ?? "Device not responding.",
                    ConsecutiveFailures = count
                });
            }
            return;
        }

        // Reset consecutive failures.
        _consecutiveFailures.Remove(key);

        // A missing or non-positive latency never counts as high; with the default, 301 ms is
        // degraded and exactly 300 ms is not.
        var isHighLatency = result.LatencyMs is > 0 && result.LatencyMs > DegradedLatencyThresholdMs;
        var isDegradedStatus = result.Status == HealthStatus.Degraded;

        if (isDegradedStatus || isHighLatency || result.Warnings.Count > 0)
        {
            // When degradation comes only from warnings, the reason is the warnings.
            var reason = isDegradedStatus
                ? result.DiagnosticMessage ?? "Driver reported degraded state."
                : isHighLatency
                    ? $"Latency {result.LatencyMs:F0} ms exceeds threshold ({DegradedLatencyThresholdMs:F0} ms)."
                    : string.Join("; ", result.Warnings);

            // Degradation is reported only from Online or Operational; sessions in other states
            // get no event, but the method still returns without treating the probe as healthy.
            if (session.State is SessionState.Online or SessionState.Operational)
            {
                Publish(new SessionBecameDegraded
                {
                    DeviceId = session.DeviceId,
                    Reason = reason,
                    LatencyMs = result.LatencyMs
                });
            }
            return;
        }

        // Healthy result.
        if (session.State is SessionState.Degraded)
        {
            // MarkActive runs before publishing so listeners see the session already active.
            session.MarkActive();
            Publish(new SessionBecameHealthy { DeviceId = session.DeviceId });
        }
        else if (session.State is SessionState.Disconnected or SessionState.Reconnecting)
        {
            session.MarkActive();
            Publish(new SessionBecameHealthy { DeviceId = session.DeviceId });
        }
        else if (session.State == SessionState.Online && session.Health.Status != SessionHealthStatus.Healthy)
        {
            // Driver returned Healthy, but our session still thinks it's degraded.
            Publish(new SessionBecameHealthy { DeviceId = session.DeviceId });
        }
    }

    private void Publish(SessionHealthEvent evt) =>
        HealthEventPublished?.Invoke(this, new SessionHealthEventArgs(evt));
}

public sealed class SessionHealthEventArgs(SessionHealthEvent healthEvent) : EventArgs
{
    public SessionHealthEvent Event { get; } = healthEvent;
}
