using Rensadex.CapabilityRegistry;
using Rensadex.DeviceRegistry;
using Rensadex.DriverRuntime;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Binds the drivers registered as live to their consumers: a live driver whose capabilities the
/// capability registry does not list yet gets them registered for its consumer, and its device
/// descriptor, if it carries one, added to the descriptor catalog.
/// </summary>
public sealed class DriverAutoBindingService(
    IRegisteredDriverCatalog driverCatalog,
    LocalDriverRuntime runtime,
    InMemoryCapabilityRegistry capabilityRegistry,
    InMemoryDeviceDescriptorCatalog descriptorCatalog,
    ILogger<DriverAutoBindingService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            var bound = capabilityRegistry.Snapshot().SelectMany(r => r.Implementations).Select(i => i.DriverId).ToHashSet();
            foreach (var driver in driverCatalog.GetRuntime().Drivers)
            {
                if (bound.Contains(driver.DriverId) || !runtime.LoadedDriverIds.Contains(driver.DriverId)) continue;
                await DriverRegistrar.RegisterCapabilitiesAsync(runtime, capabilityRegistry, driver.DriverId, driver.Consumer, stoppingToken);
                DeviceDescriptorRegistrar.RegisterIfProvided(runtime, descriptorCatalog, driver.DriverId);
                logger.LogInformation("Driver {DriverId} bound to consumer {Consumer}", driver.DriverId, driver.Consumer);
            }
        }
    }
}
