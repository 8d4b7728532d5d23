using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Protocols;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Finds the sound cards of this machine through ALSA (/proc/asound/cards on Linux); none on other
/// systems, where the platform's own audio discovery covers them.
/// </summary>
public sealed partial class LocalDeviceScanner : IDiscoveryProvider, IProtocolDiscovery
{
    private const string _cards = "/proc/asound/cards";

    public string ProviderName => "Local";

    public IReadOnlyList<ConnectionType> SupportedConnectionTypes => [ConnectionType.Usb];

    public async IAsyncEnumerable<DiscoveredDevice> ScanAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsLinux() || !File.Exists(_cards)) yield break;
        // Each card: " 0 [PCH            ]: HDA-Intel - HDA Intel PCH", then a line of details.
        foreach (Match card in CardLine().Matches(await File.ReadAllTextAsync(_cards, cancellationToken)))
        {
            var (id, driver, name) = (card.Groups["id"].Value.Trim(), card.Groups["driver"].Value.Trim(), card.Groups["name"].Value.Trim());
            yield return new DiscoveredDevice(ProviderName, DeviceFingerprint.From("alsa", id), driver, name, DeviceCategory.Audio,
                DeviceMetadata.Empty
                    .With(DeviceMetadata.Keys.Model, name)
                    .With(DeviceMetadata.Keys.NativeDriver, driver)
                    .With(DeviceMetadata.Keys.Protocol, "ALSA"));
        }
    }

    [GeneratedRegex(@"^\s*\d+\s+\[(?<id>[^\]]+)\]:\s+(?<driver>.+?)\s+-\s+(?<name>.+)$", RegexOptions.Multiline)]
    private static partial Regex CardLine();
}
