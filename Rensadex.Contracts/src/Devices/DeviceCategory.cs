namespace Rensadex.Contracts.Devices;

public enum DeviceCategory
{
    Unknown,
    Audio,
    Controller,
    External
}
