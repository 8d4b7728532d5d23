namespace Rensadex.Contracts.Devices;

public enum DriverCategory
{
    Generic,
    Audio,
    Streaming,
    Control
}
