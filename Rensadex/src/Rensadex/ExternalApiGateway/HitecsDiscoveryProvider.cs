using System.Runtime.CompilerServices;
using Rensadex.Contracts.Devices;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Finds Hitecs equipment connected to this machine over USB, by the manufacturer name the
/// devices report.
/// </summary>
public sealed class HitecsDiscoveryProvider : IDiscoveryProvider
{
    public string ProviderName => "Hitecs";

    public IReadOnlyList<ConnectionType> SupportedConnectionTypes => [ConnectionType.Usb];

    public async IAsyncEnumerable<DiscoveredDevice> ScanAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var device in await Task.Run(() => UsbManufacturerScan.Find(ProviderName, "Hitecs"), cancellationToken))
            yield return device;
    }
}
