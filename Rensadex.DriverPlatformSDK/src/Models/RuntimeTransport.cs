namespace Rensadex.DriverPlatformSDK.Models;

/// <summary>How a driver reaches its device; the names of the contract's connection types.</summary>
public enum RuntimeTransport
{
    Network,
    Usb,
    Bluetooth,
    Midi
}
