namespace Rensadex.Contracts.Devices;

/// <summary>
/// Device descriptors known to the node, looked up by the model name discovery reports.
/// </summary>
public interface IDeviceDescriptorCatalog
{
    /// <summary>
    /// Matches the descriptor's model or any of its aliases; null when no descriptor matches.
    /// </summary>
    DeviceDescriptor? FindByModel(string model);

    IReadOnlyList<DeviceDescriptor> GetAll();

    /// <summary>
    /// The descriptor a loaded driver gives for the device's model, with that driver; null when no
    /// loaded driver describes it.
    /// </summary>
    Task<LocalDriverDescriptor?> ResolveLocalDriverDescriptorAsync(DeviceRecord device, CancellationToken cancellationToken = default);
}
