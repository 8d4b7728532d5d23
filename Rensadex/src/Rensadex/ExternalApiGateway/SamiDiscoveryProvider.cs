using System.Runtime.CompilerServices;
using Rensadex.Contracts.Devices;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Finds Sami equipment connected to this machine over USB, by the manufacturer name the
/// devices report.
/// </summary>
public sealed class SamiDiscoveryProvider : IDiscoveryProvider
{
    public string ProviderName => "Sami";

    public IReadOnlyList<ConnectionType> SupportedConnectionTypes => [ConnectionType.Usb];

    public async IAsyncEnumerable<DiscoveredDevice> ScanAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var device in await Task.Run(() => UsbManufacturerScan.Find(ProviderName, "Sami"), cancellationToken))
            yield return device;
    }
}
