using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using Rensadex.DeviceRegistry;
using Rensadex.DriverRuntime;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Registers a driver's device descriptor in the descriptor catalog when the driver provides one.
/// </summary>
internal static class DeviceDescriptorRegistrar
{
    internal static void RegisterIfProvided(
        LocalDriverRuntime runtime,
        InMemoryDeviceDescriptorCatalog catalog,
        DriverId driverId)
    {
        var driver = runtime.GetDriver(driverId);
        if (driver is IDeviceDescriptorProvider provider)
        {
            var descriptor = provider.GetDescriptor();
            catalog.Register(descriptor, driverId);
        }
    }
}
