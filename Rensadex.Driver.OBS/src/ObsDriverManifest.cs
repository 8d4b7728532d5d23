using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.OBS;

/// <summary>
/// Manifest for OBS Studio reached over obs-websocket; matches what the network discovery
/// reports for an OBS WebSocket server.
/// </summary>
public sealed class ObsDriverManifest : IDriverManifestProvider
{
    /// <summary>The id the audio pack keys the OBS onboarding wizard by.</summary>
    public static readonly DriverId DriverId = new("obs");

    public DriverManifest GetManifest() => DriverManifest.Simple(
        DriverId,
        "1.0.0",
        DriverCategory.Streaming,
        vendors: ["OBS Project"],
        models: ["OBS Studio"],
        protocols: ["obs-websocket"],
        connectionTypes: [ConnectionType.Network],
        capabilities: ObsWebSocketDriver.Capabilities.Keys.ToList());
}
