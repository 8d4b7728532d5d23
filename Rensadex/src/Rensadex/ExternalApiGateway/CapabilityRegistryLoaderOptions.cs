namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Settings of <see cref="CapabilityRegistryLoader"/>; it has none of its own yet, so the
/// configured default instance is what it gets.
/// </summary>
public sealed class CapabilityRegistryLoaderOptions;
