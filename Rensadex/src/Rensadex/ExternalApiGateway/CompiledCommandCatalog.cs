using System.Security.Cryptography;
using System.Text.Json;
using Rensadex.Contracts.Commands;
using Rensadex.Contracts.Devices;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The command catalog compiled from the runtime's own files: the capabilities that
/// capability-registry.example.json defines, checked against the device descriptors in
/// descriptors/. Revision comes from the registry file; the checksum covers the registry file and
/// every descriptor file, so any change to them gives a new <see cref="CatalogRef"/>.
/// </summary>
public sealed class CompiledCommandCatalog : ICommandCatalog
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private CompiledCommandCatalog(CapabilityRegistryDocument registry, IReadOnlyList<DeviceDescriptor> descriptors, string checksum)
    {
        Capabilities = registry.Capabilities;
        Descriptors = descriptors;
        Revision = registry.Revision;
        Checksum = checksum;
    }

    public IReadOnlyList<CapabilityRegistryEntry> Capabilities { get; }

    public IReadOnlyList<DeviceDescriptor> Descriptors { get; }

    public long Revision { get; }

    public string Checksum { get; }

    public string CatalogRef => $"catalog/{Revision}/{Checksum[..12]}";

    /// <summary>Compiles the catalog from the files next to the program.</summary>
    public static CompiledCommandCatalog FromRepositoryRuntimeRoot() => FromDirectory(AppContext.BaseDirectory);

    internal static CompiledCommandCatalog FromDirectory(string root)
    {
        var registryFile = Path.Combine(root, "capability-registry.example.json");
        var descriptorFiles = Directory.Exists(Path.Combine(root, "descriptors"))
            ? Directory.GetFiles(Path.Combine(root, "descriptors"), "*.json").Order(StringComparer.Ordinal).ToArray()
            : [];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in (string[])[registryFile, .. descriptorFiles])
            hash.AppendData(File.ReadAllBytes(file));

        var registry = JsonSerializer.Deserialize<CapabilityRegistryDocument>(File.ReadAllText(registryFile), Json)!;
        return new CompiledCommandCatalog(registry, DescriptorCatalogLoader.LoadDirectory(Path.Combine(root, "descriptors")),
            Convert.ToHexStringLower(hash.GetHashAndReset()));
    }
}
