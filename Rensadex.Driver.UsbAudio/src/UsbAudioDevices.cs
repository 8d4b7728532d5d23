using System.Text.RegularExpressions;
using Rensadex.DiscoveryProviders;

namespace Rensadex.Driver.UsbAudio;

/// <summary>
/// The audio devices this machine has: WinMM devices on Windows, ALSA sound cards
/// (/proc/asound/cards) on Linux, none elsewhere.
/// </summary>
internal static partial class UsbAudioDevices
{
    internal static string Backend => OperatingSystem.IsWindows() ? "WinMM" : "ALSA";

    internal static async Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            var names = new List<string>();
            await foreach (var device in new WindowsAudioDiscoveryProvider().ScanAsync(cancellationToken).ConfigureAwait(false))
                names.Add(device.Model);
            return names;
        }

        const string cards = "/proc/asound/cards";
        if (!File.Exists(cards))
            return [];

        // Each card starts with a line such as " 1 [Device ]: USB-Audio - USB Audio Device".
        return (await File.ReadAllLinesAsync(cards, cancellationToken).ConfigureAwait(false))
            .Select(line => CardLine().Match(line))
            .Where(match => match.Success)
            .Select(match => match.Groups[1].Value.Trim())
            .ToList();
    }

    [GeneratedRegex(@"^\s*\d+\s+\[[^\]]*\]:\s+\S+\s+-\s+(.+)$")]
    private static partial Regex CardLine();
}
