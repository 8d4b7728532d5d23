using System.Runtime.CompilerServices;
using Rensadex.Contracts.Devices;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Finds IdMMS equipment connected to this machine over USB, by the manufacturer name the
/// devices report.
/// </summary>
public sealed class IdMmsDiscoveryProvider : IDiscoveryProvider
{
    public string ProviderName => "IdMMS";

    public IReadOnlyList<ConnectionType> SupportedConnectionTypes => [ConnectionType.Usb];

    public async IAsyncEnumerable<DiscoveredDevice> ScanAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var device in await Task.Run(() => UsbManufacturerScan.Find(ProviderName, "IdMMS"), cancellationToken))
            yield return device;
    }
}
