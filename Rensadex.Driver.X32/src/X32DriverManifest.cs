using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.X32;

/// <summary>Manifest for X32-family mixers reached over OSC (UDP port 10023).</summary>
public sealed class X32DriverManifest : IDriverManifestProvider
{
    public static readonly DriverId DriverId = new("x32-osc");

    /// <summary>
    /// Capabilities are the keys of the driver's own capability table, so a capability added there
    /// is advertised here too.
    /// </summary>
    public DriverManifest GetManifest() => DriverManifest.Simple(
        DriverId,
        "1.0.0",
        DriverCategory.Audio,
        vendors: ["Behringer", "Midas"],
        models: ["X32", "M32"],
        protocols: ["OSC"],
        connectionTypes: [ConnectionType.Network],
        capabilities: X32OscDriver.Capabilities.Keys.ToList());
}
