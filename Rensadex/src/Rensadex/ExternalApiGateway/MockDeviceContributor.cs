using System.Runtime.CompilerServices;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Contributes one simulated device to every scan, so discovery, the registry and provisioning can
/// be exercised on a machine without equipment.
/// </summary>
public sealed class MockDeviceContributor : IDiscoveryProvider
{
    public string ProviderName => "Mock";

    public IReadOnlyList<ConnectionType> SupportedConnectionTypes => [ConnectionType.Network];

    public async IAsyncEnumerable<DiscoveredDevice> ScanAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        yield return new DiscoveredDevice(ProviderName, DeviceFingerprint.From("mock", "device", "1"), "Rensadex", "Mock Device",
            DeviceCategory.Unknown, DeviceMetadata.Empty.With(DeviceMetadata.Keys.Protocol, "simulated"));
    }
}
