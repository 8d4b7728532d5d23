using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.REAPER;

/// <summary>Manifest for REAPER reached through its OSC control surface.</summary>
public sealed class ReaperDriverManifest : IDriverManifestProvider
{
    public static readonly DriverId DriverId = new("reaper-osc");

    public DriverManifest GetManifest() => DriverManifest.Simple(
        DriverId,
        "1.0.0",
        DriverCategory.Audio,
        vendors: ["Cockos"],
        models: ["REAPER"],
        protocols: ["OSC"],
        connectionTypes: [ConnectionType.Network],
        capabilities: ReaperOscDriver.Capabilities.Keys.ToList());
}
