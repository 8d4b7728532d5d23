using System.Diagnostics;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.UsbAudio;

/// <summary>Healthy while the profile's audio device (field "device") is still present on this machine.</summary>
public sealed class UsbAudioHealthProbe : IHealthProbe
{
    public DriverId DriverId => UsbAudioDriverManifest.DriverId;

    public async Task<HealthProbeResult> ProbeAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        // Probe type only labels how presence was checked: WinMm on Windows, Synthetic elsewhere.
        // The check itself is the same on every platform.
        var probeType = OperatingSystem.IsWindows() ? ProbeType.WinMm : ProbeType.Synthetic;
        // Reported latency covers only listing the devices, not the name lookup that follows.
        var stopwatch = Stopwatch.StartNew();
        var devices = await UsbAudioDevices.ListAsync(cancellationToken).ConfigureAwait(false);
        var name = profile.Fields.GetValueOrDefault("device");
        return devices.Contains(name, StringComparer.OrdinalIgnoreCase)
            ? HealthProbeResult.Healthy(probeType, stopwatch.Elapsed.TotalMilliseconds, $"'{name}' is present.")
            : HealthProbeResult.Unreachable(probeType, $"Audio device '{name}' is not present.");
    }
}
