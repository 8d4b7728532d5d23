namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The shape of capability-registry.example.json: the catalog's revision and the capabilities it
/// defines, each with its version and the driver that owns it.
/// </summary>
public sealed record CapabilityRegistryDocument(long Revision, IReadOnlyList<CapabilityRegistryEntry> Capabilities);

public sealed record CapabilityRegistryEntry(string Id, string Version, string DriverId, string Description);
