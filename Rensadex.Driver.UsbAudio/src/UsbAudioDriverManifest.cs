/*
 * Declares the manifest of a USB audio driver that reaches devices through WinMM or ALSA, with
 * empty vendor and model lists and only listing and status capabilities.
 */
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.UsbAudio;

/// <summary>Manifest for class-compliant USB audio interfaces seen through the system audio layer.</summary>
public sealed class UsbAudioDriverManifest : IDriverManifestProvider
{
    /// <summary>
    /// Static, so GetManifest and other code share the same id.
    /// </summary>
    public static readonly DriverId DriverId = new("usb-audio");

    public DriverManifest GetManifest() => DriverManifest.Simple(
        DriverId,
        "1.0.0",
        DriverCategory.Audio,
        vendors: [],
        models: [],
        protocols: ["WinMM", "ALSA"],
        connectionTypes: [ConnectionType.Usb],
        capabilities: ["ListDevices", "GetDeviceStatus"]);
}
