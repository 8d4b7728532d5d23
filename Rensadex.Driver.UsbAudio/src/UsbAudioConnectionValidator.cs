using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.UsbAudio;

/// <summary>Valid when the profile's audio device (field "device") is present on this machine.</summary>
public sealed class UsbAudioConnectionValidator : IConnectionValidator
{
    public DriverId DriverId => UsbAudioDriverManifest.DriverId;

    public async Task<ConnectionValidationResult> ValidateAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        // Device names match case-insensitively. A profile with no "device" field looks up null,
        // which matches no name and fails with the machine's device list.
        var devices = await UsbAudioDevices.ListAsync(cancellationToken).ConfigureAwait(false);
        var name = profile.Fields.GetValueOrDefault("device");
        // The failure message says so when the machine lists no devices at all, and otherwise
        // names every device it does list.
        return devices.Contains(name, StringComparer.OrdinalIgnoreCase)
            ? ConnectionValidationResult.Success(protocol: UsbAudioDevices.Backend, model: name)
            : ConnectionValidationResult.Failure(devices.Count == 0
                ? $"Audio device '{name}' is not present: this machine reports no audio devices."
                : $"Audio device '{name}' is not present; this machine has: {string.Join(", ", devices)}.");
    }
}
