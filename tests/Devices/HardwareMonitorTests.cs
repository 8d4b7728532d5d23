using Rensadex.DeviceRegistry;
using Rensadex.ExternalApiGateway;

namespace Rensadex.Tests.Devices;

public class HardwareMonitorTests
{
    [Fact]
    public async Task The_hardware_monitor_keeps_the_periodic_scan_running_while_the_node_runs()
    {
        using var f = new DeviceFixture();
        var scan = new DeviceScanEngine(f.Registry, [new ListProvider(DeviceFixture.Device("sn1"))],
            new DeviceRegistryPersistence(Path.Combine(f.Dir, "rensadex-devices.json")), f.Registry);
        // The scan engine goes to the monitor both directly and through the USB watcher.
        var monitor = new HardwareMonitorService(new UsbPlatformEventWatcher(scan), scan);

        await monitor.StartAsync(default);
        // Polls up to 50 × 100 ms = 5 s for the monitor's scan to register the device.
        for (var wait = 0; wait < 50 && f.Registry.GetAll().Count == 0; wait++)
            await Task.Delay(100);
        await monitor.StopAsync(default);

        Assert.Single(f.Registry.GetAll());
    }
}
