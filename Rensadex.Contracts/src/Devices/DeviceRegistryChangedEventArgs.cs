/*
 * Carries the affected DeviceRecord and the kind of change for registry change notifications; both
 * values are fixed at construction.
 */
namespace Rensadex.Contracts.Devices;

/// <summary>Event payload for registry change notifications.</summary>
public sealed class DeviceRegistryChangedEventArgs : EventArgs
{
    public DeviceRegistryChangedEventArgs(DeviceRecord Record, DeviceChangeKind ChangeKind)
    {
        this.Record = Record;
        this.ChangeKind = ChangeKind;
    }

    public DeviceRecord Record { get; }
    public DeviceChangeKind ChangeKind { get; }
}
