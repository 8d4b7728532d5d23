namespace Rensadex.Contracts.Devices;

public enum DeviceChangeKind
{
    Added,
    Updated,
    Removed
}
