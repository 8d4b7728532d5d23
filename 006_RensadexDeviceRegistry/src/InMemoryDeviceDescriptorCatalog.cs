using System.Collections.Concurrent;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Descriptor catalog filled by drivers that carry a device descriptor, one descriptor per driver.
/// </summary>
public sealed class InMemoryDeviceDescriptorCatalog : IDeviceDescriptorCatalog
{
    private readonly ConcurrentDictionary<string, DeviceDescriptor> _byDriver = new();

    /// <summary>
    /// A driver that is loaded again replaces the descriptor it registered before.
    /// </summary>
    public void Register(DeviceDescriptor descriptor, DriverId driverId) =>
        _byDriver[driverId.Value] = descriptor;

    public DeviceDescriptor? FindByModel(string model) =>
        _byDriver.Values.FirstOrDefault(d => d.MatchesModel(model));

    public IReadOnlyList<DeviceDescriptor> GetAll() => _byDriver.Values.ToList();
}
