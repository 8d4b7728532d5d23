namespace Rensadex.DeviceRegistry;

/// <summary>Durable store of the device registry's records.</summary>
public interface IDeviceRegistryStore;
