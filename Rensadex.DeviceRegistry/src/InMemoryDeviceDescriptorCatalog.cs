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

    /// <summary>Matches the device's model, or its manufacturer and model, against each loaded driver's descriptor.</summary>
    public Task<LocalDriverDescriptor?> ResolveLocalDriverDescriptorAsync(DeviceRecord device, CancellationToken cancellationToken = default) =>
        Task.FromResult<LocalDriverDescriptor?>(_byDriver
            .Where(entry => entry.Value.MatchesModel(device.Discovery.Model)
                || entry.Value.MatchesModel($"{device.Discovery.Manufacturer} {device.Discovery.Model}"))
            .Select(entry => new LocalDriverDescriptor(new DriverId(entry.Key), entry.Value))
            .FirstOrDefault() is { Descriptor: not null } found ? found : null);
}
