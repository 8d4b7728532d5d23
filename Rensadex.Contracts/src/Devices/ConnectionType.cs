namespace Rensadex.Contracts.Devices;

/// <summary>Physical or network link a device is reached over; matched by name against device metadata.</summary>
public enum ConnectionType
{
    Network,
    Usb,
    Bluetooth,
    Midi
}
