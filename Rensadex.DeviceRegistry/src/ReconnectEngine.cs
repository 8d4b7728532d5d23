using System.Collections.Concurrent;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Retries a lost session with its driver's health probe, waiting between attempts as the
/// <see cref="ReconnectPolicy"/> says, and reports success or exhaustion.
/// </summary>
public sealed class ReconnectEngine : IRuntimeSubsystem
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);

    private readonly DriverSessionManager _sessionManager;
    private readonly ConnectionProfileStore _profileStore;
    private readonly IReadOnlyDictionary<string, IHealthProbe> _probesByDriver;
    private readonly ReconnectPolicy _policy;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pending = new();
    private readonly ConcurrentDictionary<string, ConcurrentQueue<ReconnectAttempt>> _history = new();
    private CancellationTokenSource _stopping = new();

    public ReconnectEngine(
        DriverSessionManager sessionManager,
        ConnectionProfileStore profileStore,
        IEnumerable<IHealthProbe> probes,
        ReconnectPolicy policy)
    {
        _sessionManager = sessionManager;
        _profileStore = profileStore;
        _probesByDriver = HeartbeatScheduler.ByDriver(probes);
        _policy = policy;
    }

    public string SubsystemId => "reconnect-engine";

    public event EventHandler<ReconnectResultEventArgs>? ReconnectSucceeded;
    public event EventHandler<ReconnectResultEventArgs>? ReconnectExhausted;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (_stopping.IsCancellationRequested) _stopping = new CancellationTokenSource();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _stopping.CancelAsync().ConfigureAwait(false);
        _pending.Clear();
    }

    /// <summary>
    /// Starts a retry loop for the device's session unless one is already running for it, so
    /// repeated unreachable reports do not stack loops. The session is marked disconnected.
    /// </summary>
    public void ScheduleReconnect(DeviceId deviceId)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
        if (!_pending.TryAdd(deviceId.Value, cts))
        {
            cts.Dispose();
            return;
        }

        _sessionManager.GetSession(deviceId)?.MarkDisconnected("Reconnect scheduled.");
        _ = Task.Run(() => RunAsync(deviceId, cts));
    }

    /// <summary>
    /// Drops the session's link and probes its device once, now (a session is named by its
    /// device's id). A device that answers is reconnected; one that does not is left to the
    /// scheduled reconnect loop. The attempt joins the device's history.
    /// </summary>
    public async Task<ReconnectAttempt> ForceReconnectAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        var deviceId = new DeviceId(sessionId);
        var session = _sessionManager.GetSession(deviceId);
        if (session is null)
            return new ReconnectAttempt(deviceId, 0, false, $"Session '{sessionId}' was not found.", null, DateTimeOffset.UtcNow);

        session.MarkDisconnected("Forced reconnect.");
        var result = await HeartbeatScheduler.ProbeAsync(session, _profileStore, _probesByDriver, ProbeTimeout, cancellationToken)
            .ConfigureAwait(false);
        if (result.IsReachable)
            session.MarkReconnected();
        else
            ScheduleReconnect(deviceId);
        return Record(deviceId, 1, result);
    }

    /// <summary>The device's most recent reconnect attempts, oldest first.</summary>
    public Task<IReadOnlyList<ReconnectAttempt>> GetHistoryAsync(DeviceId deviceId) =>
        Task.FromResult<IReadOnlyList<ReconnectAttempt>>(_history.TryGetValue(deviceId.Value, out var attempts) ? [.. attempts] : []);

    /// <summary>Stops a pending retry loop; nothing is reported for it.</summary>
    public void CancelReconnect(DeviceId deviceId)
    {
        // The loop may be disposing its source at the same moment; it is ending anyway then.
        if (_pending.TryRemove(deviceId.Value, out var cts))
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task RunAsync(DeviceId deviceId, CancellationTokenSource cts)
    {
        var lastReason = "No reconnect attempt was made.";
        var attempt = 0;
        try
        {
            while (++attempt <= _policy.MaxAttempts)
            {
                await Task.Delay(_policy.DelayFor(attempt), cts.Token).ConfigureAwait(false);
                // A session closed meanwhile ends the loop without a report.
                var session = _sessionManager.GetSession(deviceId);
                if (session is null) return;

                var result = await HeartbeatScheduler.ProbeAsync(session, _profileStore, _probesByDriver, ProbeTimeout, cts.Token)
                    .ConfigureAwait(false);
                Record(deviceId, attempt, result);
                if (result.IsReachable)
                {
                    session.MarkReconnected();
                    if (Finish(deviceId, cts))
                        ReconnectSucceeded?.Invoke(this, new ReconnectResultEventArgs(deviceId, attempt, string.Empty, result.LatencyMs));
                    return;
                }
                lastReason = result.DiagnosticMessage ?? "Device not responding.";
            }

            if (Finish(deviceId, cts))
                ReconnectExhausted?.Invoke(this, new ReconnectResultEventArgs(deviceId, attempt - 1, lastReason));
        }
        catch (OperationCanceledException) { }
        finally
        {
            Finish(deviceId, cts);
            cts.Dispose();
        }
    }

    /// <summary>Keeps the last 50 attempts per device.</summary>
    private ReconnectAttempt Record(DeviceId deviceId, int attempt, HealthProbeResult result)
    {
        var entry = new ReconnectAttempt(deviceId, attempt, result.IsReachable,
            result.IsReachable ? null : result.DiagnosticMessage ?? "Device not responding.", result.LatencyMs, DateTimeOffset.UtcNow);
        var attempts = _history.GetOrAdd(deviceId.Value, _ => new ConcurrentQueue<ReconnectAttempt>());
        attempts.Enqueue(entry);
        while (attempts.Count > 50 && attempts.TryDequeue(out _)) { }
        return entry;
    }

    /// <summary>
    /// Removes this loop's entry; false when it was already removed by a cancel or stop.
    /// </summary>
    private bool Finish(DeviceId deviceId, CancellationTokenSource cts) =>
        _pending.TryRemove(new KeyValuePair<string, CancellationTokenSource>(deviceId.Value, cts));
}
