using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Node;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Orchestrates device discovery scans across all registered IDiscoveryProvider plugins.
///
/// Discovery is additive. A physically absent device stays in the registry as
/// Disconnected/Quarantined — history is never erased by a scan gap.
///
/// The scan loop is intentionally simple today: for each provider, stream results,
/// register or refresh each device.
/// </summary>
public sealed class DeviceScanEngine : IScanProgress
{
    private readonly IDeviceRegistry          _registry;
    private readonly List<IDiscoveryProvider> _providers;
    private readonly DeviceRegistryPersistence _persistence;
    private readonly InMemoryDeviceRegistry _internalRegistry;
    private readonly DeviceAutoProvisioner? _autoProvisioner;
    private readonly INodePauseGuard _pauseGuard;

    public event Func<object, CancellationToken, Task>? ScanCompleted;

    /// <summary>At most one scan at a time (feedback pipeline uses <see cref="TriggerImmediateScanAsync"/>).</summary>
    private int _scanning;

    public DeviceScanEngine(
        IDeviceRegistry registry,
        IEnumerable<IDiscoveryProvider> providers,
        DeviceRegistryPersistence persistence,
        InMemoryDeviceRegistry internalRegistry,
        DeviceAutoProvisioner? autoProvisioner = null,
        INodePauseGuard? pauseGuard = null)
    {
        _registry     = registry;
        _providers    = providers.ToList();
        _persistence  = persistence;
        _internalRegistry = internalRegistry;
        _autoProvisioner = autoProvisioner;
        _pauseGuard = pauseGuard ?? NullNodePauseGuard.Instance;
    }

    /// <summary>
    /// Runs one full scan: asks every registered IDiscoveryProvider for current devices
    /// and registers or refreshes each result in the registry.
    ///
    /// Throws if the node is administratively paused (see <see cref="INodePauseGuard"/>).
    /// </summary>
    public async Task ScanAsync(CancellationToken cancellationToken = default)
    {
        _pauseGuard.ThrowIfPaused("device scan");

        // Snapshot state before scan to detect recoveries
        var offlineBeforeScan = new Dictionary<string, DeviceId>();
        if (_autoProvisioner is not null)
        {
            // Only devices already offline before the scan can count as recovered, so a device
            // first seen in this scan never goes to the provisioner. ToDictionary throws if two
            // offline records share a fingerprint.
            offlineBeforeScan = _registry.GetAll()
                .Where(r => r.State.Lifecycle is
                    DeviceLifecycle.Disconnected or
                    DeviceLifecycle.Quarantined   or
                    DeviceLifecycle.RecoveryRequired)
                .ToDictionary(r => r.Fingerprint.Value, r => r.Id);
        }

        // The fingerprints known before this scan, with the provider that found each (for detecting removals)
        var knownBefore = _registry.GetAll()
            .DistinctBy(r => r.Fingerprint.Value)
            .ToDictionary(r => r.Fingerprint.Value, r => r.Discovery.ProviderName);

        // Providers that did not finish their scan (threw, or were cut off by cancellation).
        var unfinished = _providers.Select(p => p.ProviderName).ToHashSet();

        // Fingerprints that providers report more than once in a scan collapse here, so the
        // absence check below compares distinct devices.
        var seenThisScan = new HashSet<string>();

        foreach (var provider in _providers)
        {
            // Cancellation between providers stops the loop, but absence marking, saving and
            // provisioning still run on whatever was seen so far.
            if (cancellationToken.IsCancellationRequested) break;

            try
            {
                // Each device is registered as it streams in, so results from a provider that
                // throws partway stay in the registry.
                await foreach (var device in provider.ScanAsync(cancellationToken).ConfigureAwait(false))
                {
                    _registry.RegisterOrRefresh(device);
                    seenThisScan.Add(device.Fingerprint.Value);
                }
                unfinished.Remove(provider.ProviderName);
            }
            catch (OperationCanceledException)
            {
                // A cancelled provider ends the provider loop rather than the scan, so the steps
                // after the loop still run.
                break;
            }
            catch (Exception ex)
            {
                // Provider failure must not abort the entire scan
                Console.Error.WriteLine($"[DeviceScanEngine] Provider '{provider.ProviderName}' threw: {ex.Message}");
            }
        }

        // Mark previously-known devices that were not seen as Disconnected
        foreach (var (fingerprint, providerName) in knownBefore)
        {
            // A device whose provider threw or was skipped by cancellation was not looked for, so
            // it is not marked absent.
            if (!seenThisScan.Contains(fingerprint) && !unfinished.Contains(providerName))
                _registry.MarkAbsent(new DeviceFingerprint(fingerprint));
        }

        // Persist after each scan
        _persistence.Save(_internalRegistry);

        foreach (var handler in ScanCompleted?.GetInvocationList().Cast<Func<object, CancellationToken, Task>>() ?? [])
            await handler(this, cancellationToken).ConfigureAwait(false);

        // Process auto-provision for recovered devices
        if (_autoProvisioner is not null && offlineBeforeScan.Count > 0)
        {
            // Maps recovered fingerprints back to their existing DeviceId so provisioning works on
            // the known record rather than a new one.
            var reappeared = seenThisScan
                .Where(fp => offlineBeforeScan.ContainsKey(fp))
                .Select(fp => offlineBeforeScan[fp])
                .ToList();

            // The provisioner task is started without being awaited, so ScanAsync returns before
            // provisioning finishes and its exceptions do not reach this caller.
            if (reappeared.Count > 0)
            {
                // Auto-provision per device (parallel)
                _ = Task.Run(() => _autoProvisioner.ProcessReappearedAsync(reappeared, cancellationToken),
                    cancellationToken);
            }
        }
    }

    /// <summary>
    /// Runs at most one <see cref="ScanAsync"/> pass; overlapping calls (e.g. multiple feedback
    /// packets from one device) are skipped until the in-flight scan completes.
    /// </summary>
    public async Task TriggerImmediateScanAsync(CancellationToken cancellationToken = default)
    {
        // Exchange sets the flag and returns the old value in one step, so of two racing callers
        // only one sees 0 and scans. The other returns at once without waiting.
        if (Interlocked.Exchange(ref _scanning, 1) != 0)
            return;
        try
        {
            await ScanAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Reset in finally so a scan that throws, including from the pause guard, does not
            // block every later trigger.
            Interlocked.Exchange(ref _scanning, 0);
        }
    }

    /// <summary>
    /// Runs a periodic scan loop in the background until the returned disposable is disposed.
    /// </summary>
    public IAsyncDisposable StartPeriodicScan(int intervalSeconds = 30, CancellationToken cancellationToken = default)
    {
        var cts  = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Periodic passes call ScanAsync directly and skip the _scanning flag, so one can overlap
        // a triggered scan.
        var task = Task.Run(async () =>
        {
            while (!cts.Token.IsCancellationRequested)
            {
                // A pass that fails (the node is paused, say) is skipped; the loop goes on.
                try
                {
                    await ScanAsync(cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (!cts.Token.IsCancellationRequested)
                {
                    Console.Error.WriteLine($"[DeviceScanEngine] Periodic scan failed: {ex.Message}");
                }
                await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), cts.Token).ConfigureAwait(false);
            }
        }, cts.Token);

        return new ScanLoopHandle(cts);
    }

    private sealed class ScanLoopHandle : IAsyncDisposable
    {
        private readonly CancellationTokenSource _cts;

        public ScanLoopHandle(CancellationTokenSource cts) => _cts = cts;

        public async ValueTask DisposeAsync()
        {
            // Cancelling also stops the pending delay, so the loop ends without waiting out the
            // interval. Dispose does not wait for a scan in progress to finish.
            await _cts.CancelAsync().ConfigureAwait(false);
            _cts.Dispose();
        }
    }
}
