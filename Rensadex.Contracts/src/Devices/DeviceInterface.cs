namespace Rensadex.Contracts.Devices;

/// <summary>
/// Represents a high-level device interface contract.
/// </summary>
public sealed record DeviceInterface(
    string InterfaceType,
    string Transport,
    IReadOnlyList<DeviceEndpoint> Endpoints)
{
    /// <summary>
    /// Gets all input-capable endpoints within this interface.
    /// </summary>
    public IEnumerable<DeviceEndpoint> Inputs =>
        Endpoints.Where(e =>
            e.EndpointType.EndsWith("Input", StringComparison.OrdinalIgnoreCase)
            || e.EndpointType.Equals("MidiIn", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Gets all output-capable endpoints within this interface.
    /// </summary>
    public IEnumerable<DeviceEndpoint> Outputs =>
        Endpoints.Where(e =>
            e.EndpointType.EndsWith("Output", StringComparison.OrdinalIgnoreCase)
            || e.EndpointType.Equals("MidiOut", StringComparison.OrdinalIgnoreCase));
}
