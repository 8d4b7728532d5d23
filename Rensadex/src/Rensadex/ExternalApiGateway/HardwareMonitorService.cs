using Rensadex.DeviceRegistry;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Watches the machine's hardware for the node's life: the USB event watcher triggers a scan as
/// soon as a device comes or goes (on Windows), and the scan engine's periodic pass, which the
/// watcher falls back on where it cannot listen, finds the rest.
/// </summary>
public sealed class HardwareMonitorService(UsbPlatformEventWatcher watcher, DeviceScanEngine scanEngine) : IHostedService
{
    private IAsyncDisposable? _periodicScan;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        watcher.Start();
        _periodicScan = scanEngine.StartPeriodicScan();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The host may stop its services more than once; the scan loop is stopped only the first time.
        if (Interlocked.Exchange(ref _periodicScan, null) is { } periodicScan)
            await periodicScan.DisposeAsync();
        await watcher.DisposeAsync();
    }
}
