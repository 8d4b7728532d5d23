using Rensadex.DeviceRegistry;

namespace Rensadex.ExternalApiGateway;

/// <summary>Watches the machine's hardware for the node's life: starts and stops the USB event watcher.</summary>
public sealed class HardwareMonitorService(UsbPlatformEventWatcher watcher) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        watcher.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => watcher.DisposeAsync().AsTask();
}
