using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.UsbAudio;

/// <summary>
/// Answers device commands for USB audio devices from the machine's audio device list:
/// ListDevices and GetDeviceStatus (whether the profile's device is present).
/// </summary>
public sealed class UsbAudioCommandHandler : IDeviceCommandHandler, ICommandManifestProvider
{
    public DriverId DriverId => UsbAudioDriverManifest.DriverId;

    public async Task<ExecutionOutput> ExecuteAsync(ExecutionSession session, DeviceCommand command, ConnectionProfile profile, CancellationToken cancellationToken)
    {
        var devices = await UsbAudioDevices.ListAsync(cancellationToken).ConfigureAwait(false);
        var name = profile.Fields.GetValueOrDefault("device") ?? string.Empty;
        return command.CommandType switch
        {
            "ListDevices" => ExecutionOutput.WithFields(new Dictionary<string, object>
            {
                ["devices"] = devices,
                ["count"] = devices.Count,
                ["backend"] = UsbAudioDevices.Backend
            }),
            "GetDeviceStatus" => ExecutionOutput.WithFields(new Dictionary<string, object>
            {
                ["device"] = name,
                ["present"] = devices.Contains(name, StringComparer.OrdinalIgnoreCase)
            }),
            _ => throw new NotSupportedException($"Command '{command.CommandType}' is not supported by {DriverId}.")
        };
    }

    public CommandManifest GetManifest() => new(DriverId, "1.0.0",
    [
        new CommandDefinition("ListDevices", "List audio devices", "Lists the audio devices this machine reports.", [],
            new CommandReturnDefinition("The machine's audio devices.",
            [
                new CommandReturnField("devices", "Devices", "string[]", "Device names."),
                new CommandReturnField("count", "Count", "int", "Number of devices."),
                new CommandReturnField("backend", "Backend", "string", "WinMM or ALSA.")
            ]),
            [], IsDestructive: false, RequiresAcknowledgement: false),
        new CommandDefinition("GetDeviceStatus", "Device status", "Tells whether the profile's audio device is present.", [],
            new CommandReturnDefinition("Presence of the device.",
            [
                new CommandReturnField("device", "Device", "string", "The profile's device name."),
                new CommandReturnField("present", "Present", "bool", "True while the machine reports the device.")
            ]),
            [], IsDestructive: false, RequiresAcknowledgement: false)
    ]);
}
