using YamlDotNet.Serialization;

namespace Rensadex.CapabilityRegistry;

/// <summary>
/// Maps the capabilities.yaml file to strongly-typed objects.
/// Keys are camelCase in the YAML file.
/// </summary>
internal sealed class CapabilitiesDocument
{
    /// <summary>
    /// Defaults to empty so a file with no capabilities key still yields a list to iterate.
    /// </summary>
    public List<CapabilityEntry> Capabilities { get; set; } = [];
}
