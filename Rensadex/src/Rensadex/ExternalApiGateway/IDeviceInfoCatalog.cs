namespace Rensadex.ExternalApiGateway;

/// <summary>The devices this node knows, with their descriptors.</summary>
public interface IDeviceInfoCatalog
{
    IReadOnlyList<DeviceInfo> GetDevices();
}
