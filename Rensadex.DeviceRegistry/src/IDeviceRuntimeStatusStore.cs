namespace Rensadex.DeviceRegistry;

/// <summary>Durable store of the devices' runtime status (lifecycle, last connection, errors).</summary>
public interface IDeviceRuntimeStatusStore;
