using Rensadex.Contracts.Devices;

namespace Rensadex.ExternalApiGateway;

/// <summary>Lists the registry's devices with the capabilities their model's descriptor gives them.</summary>
public sealed class DeviceInfoCatalog(IDeviceRegistry registry, IDeviceDescriptorCatalog descriptors) : IDeviceInfoCatalog
{
    public IReadOnlyList<DeviceInfo> GetDevices() =>
        [.. registry.GetAll().Select(record =>
        {
            var descriptor = descriptors.FindByModel(record.Discovery.Model);
            return new DeviceInfo(record.Id.Value, record.DisplayName, record.Discovery.Manufacturer, record.Discovery.Model,
                record.State.Lifecycle.ToString(), record.ResolvedDriverId?.Value, descriptor is not null,
                [.. descriptor?.Capabilities.Select(c => c.Value) ?? []]);
        })];
}
