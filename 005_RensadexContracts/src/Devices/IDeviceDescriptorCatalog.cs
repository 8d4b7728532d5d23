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
}
