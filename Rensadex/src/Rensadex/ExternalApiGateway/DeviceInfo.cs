namespace Rensadex.ExternalApiGateway;

/// <summary>A device as the node's device catalog lists it: the registry's record with what its descriptor says.</summary>
public sealed record DeviceInfo(
    string Id,
    string DisplayName,
    string Manufacturer,
    string Model,
    string Lifecycle,
    string? DriverId,
    bool HasDescriptor,
    IReadOnlyList<string> Capabilities);
