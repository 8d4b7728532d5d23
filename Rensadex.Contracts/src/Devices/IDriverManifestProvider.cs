/*
 * Exposes one synchronous call that returns a driver's manifest.
 */
namespace Rensadex.Contracts.Devices;

public interface IDriverManifestProvider
{
    DriverManifest GetManifest();
}
