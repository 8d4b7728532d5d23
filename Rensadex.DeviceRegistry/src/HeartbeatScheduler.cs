using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Probes every open session on a fixed interval with its driver's <see cref="IHealthProbe"/> and
/// reports each result through <see cref="ProbeCompleted"/>.
/// </summary>
public sealed class HeartbeatScheduler : IRuntimeSubsystem
{
    private readonly DriverSessionManager _sessionManager;
    private readonly ConnectionProfileStore _profileStore;
    private readonly IReadOnlyDictionary<string, IHealthProbe> _probesByDriver;
    private readonly TimeSpan _interval;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public HeartbeatScheduler(
        DriverSessionManager sessionManager,
        ConnectionProfileStore profileStore,
        IEnumerable<IHealthProbe> probes,
        TimeSpan interval)
    {
        _sessionManager = sessionManager;
        _profileStore = profileStore;
        _probesByDriver = ByDriver(probes);
        _interval = interval;
    }

    public string SubsystemId => "heartbeat-scheduler";

    /// <summary>
    /// Raised on the scheduler's loop, one session after another, so handlers never run concurrently.
    /// </summary>
    public event EventHandler<ProbeCompletedEventArgs>? ProbeCompleted;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = new CancellationTokenSource();
        _loop = RunAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is null) return;
        await _cts.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
            try { await _loop.WaitAsync(cancellationToken).ConfigureAwait(false); } catch (OperationCanceledException) { }
    }

    private async Task RunAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(_interval);
        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                foreach (var session in _sessionManager.GetActiveSessions())
                {
                    var result = await ProbeAsync(session, _profileStore, _probesByDriver, _interval, token).ConfigureAwait(false);
                    // The first answered heartbeat confirms a new session, so it counts as active from here on.
                    if (result.IsReachable && session.State is SessionState.Starting or SessionState.Synchronizing)
                        session.MarkActive();
                    // A failing subscriber is reported and the heartbeat keeps running.
                    try { ProbeCompleted?.Invoke(this, new ProbeCompletedEventArgs(session, result)); }
                    catch (Exception ex) { Console.Error.WriteLine($"[HeartbeatScheduler] Probe handler threw: {ex.Message}"); }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    internal static IReadOnlyDictionary<string, IHealthProbe> ByDriver(IEnumerable<IHealthProbe> probes) =>
        probes.GroupBy(p => p.DriverId.Value).ToDictionary(g => g.Key, g => g.Last());

    /// <summary>
    /// Probes with the saved profile, or with an empty one for the session's driver when none was saved
    /// (as provisioning does). A missing probe, a timeout or an exception reads as unreachable.
    /// </summary>
    internal static async Task<HealthProbeResult> ProbeAsync(
        DriverSession session,
        ConnectionProfileStore profileStore,
        IReadOnlyDictionary<string, IHealthProbe> probesByDriver,
        TimeSpan timeout,
        CancellationToken token)
    {
        if (!probesByDriver.TryGetValue(session.DriverId.Value, out var probe))
            return HealthProbeResult.Unreachable(ProbeType.Synthetic, $"No health probe registered for driver '{session.DriverId.Value}'.");

        var profile = profileStore.Get(session.DeviceId)
            ?? ConnectionProfile.FromWizardAnswers(session.DeviceId, session.DriverId, new Dictionary<string, string>());
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        probeCts.CancelAfter(timeout);
        try
        {
            return await probe.ProbeAsync(profile, probeCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return HealthProbeResult.Unreachable(ProbeType.Synthetic, $"Probe timed out after {timeout.TotalMilliseconds:F0} ms.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return HealthProbeResult.Unreachable(ProbeType.Synthetic, $"Probe failed: {ex.Message}");
        }
    }
}
