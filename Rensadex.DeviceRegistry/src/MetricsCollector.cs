using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Takes a <see cref="MetricsSnapshot"/> of every open session, on demand and on a fixed interval;
/// each periodic snapshot is announced through <see cref="SnapshotCollected"/>.
/// </summary>
public sealed class MetricsCollector : IRuntimeSubsystem
{
    private readonly DriverSessionManager _sessionManager;
    private readonly TimeSpan _interval;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <param name="interval">Time between periodic snapshots; five seconds when null.</param>
    public MetricsCollector(DriverSessionManager sessionManager, TimeSpan? interval = null)
    {
        _sessionManager = sessionManager;
        _interval = interval ?? TimeSpan.FromSeconds(5);
    }

    public string SubsystemId => "metrics-collector";

    public event EventHandler<MetricsSnapshot>? SnapshotCollected;

    public MetricsSnapshot CollectNow() =>
        new(DateTimeOffset.UtcNow, _sessionManager.GetActiveSessions().Select(s => s.GetHealthSummary()).ToList());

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
                // A failing subscriber is reported and the loop keeps collecting.
                try { SnapshotCollected?.Invoke(this, CollectNow()); }
                catch (Exception ex) { Console.Error.WriteLine($"[MetricsCollector] Snapshot handler threw: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
    }
}
