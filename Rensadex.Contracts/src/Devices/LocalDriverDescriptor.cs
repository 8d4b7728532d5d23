using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>The descriptor a locally loaded driver gives for a device model, with that driver's id.</summary>
public readonly record struct LocalDriverDescriptor(DriverId DriverId, DeviceDescriptor Descriptor)
{
    /// <summary>Where the device is served on this node: the driver's id and the device's id.</summary>
    public string ResolveLocality(DeviceId deviceId) => $"{DriverId.Value}/{deviceId.Value}";
}
