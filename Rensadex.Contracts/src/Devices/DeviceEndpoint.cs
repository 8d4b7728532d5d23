namespace Rensadex.Contracts.Devices;

/// <summary>
/// The transport endpoint of a device.
/// Different transports populate different fields.
/// </summary>
public sealed record DeviceEndpoint(
    /// <summary>Transport type: "net", "usb", "loopback", "virtual".</summary>
    string EndpointType,
    /// <summary>Native name of the endpoint.</summary>
    string? NativeName,
    /// <summary>Number of channels this endpoint presents.</summary>
    int Channels,
    /// <summary>Device index for loopback/WASAPI device selection.</summary>
    int DeviceIndex);
