using Rensadex.CapabilityRegistry;
using Rensadex.Contracts.Primitives;
using Rensadex.DeviceRegistry;
using Rensadex.DriverRuntime;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Registers fine-grained capability ownership (for CapabilityRegistry) from a driver instance.
/// </summary>
internal static class DriverRegistrar
{
    /// <summary>
    /// Registers a driver's own capability offering into the CapabilityRegistry.
    /// </summary>
    internal static async Task RegisterCapabilitiesAsync(
        LocalDriverRuntime runtime,
        InMemoryCapabilityRegistry registry,
        DriverId driverId,
        string consumerId,
        CancellationToken ct)
    {
        var driver = runtime.GetDriver(driverId);
        var capabilities = await driver.GetCapabilitiesAsync(ct);
        await registry.RegisterAsync(new ConsumerId(consumerId), capabilities, ct);
    }
}
