namespace Rensadex.Contracts.Devices;

public enum DeviceOperationalStatus
{
    Unknown,
    Online,
    Offline
}
