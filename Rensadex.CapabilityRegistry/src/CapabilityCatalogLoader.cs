using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Primitives;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Rensadex.CapabilityRegistry;

/// <summary>
/// Loads all *.yaml capability definition files from a directory into a catalog.
/// One YAML file per domain (sensor.yaml, camera.yaml, etc.).
/// Multiple files may contain the same capability version — last-write wins.
/// </summary>
public static class CapabilityCatalogLoader
{
    /// <summary>
    /// Built once and shared; unknown YAML keys are skipped rather than failing the load.
    /// </summary>
    private static readonly IDeserializer _deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>
    /// Scans <paramref name="capabilitiesDirectory"/> for all *.yaml files,
    /// parses each one, and returns a merged catalog.
    /// Later files override earlier ones on key conflicts.
    /// </summary>
    public static IReadOnlyDictionary<CapabilityId, CapabilityDefinition> LoadDirectory(
        string capabilitiesDirectory)
    {
        // Keyed by id only, so two entries with the same id but different versions collapse into
        // whichever is read last.
        var catalog = new Dictionary<CapabilityId, CapabilityDefinition>();

        // Only the top folder is scanned, and enumeration order is not sorted, so "later file
        // wins" follows file system order.
        foreach (var filePath in Directory.EnumerateFiles(capabilitiesDirectory,
                     "*.yaml", SearchOption.TopDirectoryOnly))
        {
            // An exception from any file aborts the whole load; no partial catalog is returned.
            foreach (var definition in LoadFile(filePath))
                catalog[definition.Id] = definition;
        }

        return catalog;
    }

    private static IEnumerable<CapabilityDefinition> LoadFile(string filePath)
    {
        using var reader = new StreamReader(filePath);
        // An empty file deserializes to null, which is treated as a document with no capabilities.
        var document = _deserializer.Deserialize<CapabilitiesDocument>(reader)
                       ?? new CapabilitiesDocument();

        foreach (var entry in document.Capabilities)
        {
            // Duplicate parameter names cannot reach here from one mapping, and keys are compared
            // case-sensitively.
            var parameters = entry.Parameters.ToDictionary(
                p => p.Key,
                p => MapParameter(p.Value),
                StringComparer.Ordinal);

            // Iteration is lazy, so parse errors in an entry surface only when the caller
            // enumerates this far.
            yield return new CapabilityDefinition(
                Id:              new CapabilityId(entry.Id),
                Version:         CapabilityVersion.Parse(entry.Version),
                ParameterSchema: parameters,
                Description:     entry.Description);
        }
    }

    private static CapabilityParameterSchema MapParameter(CapabilityParameterEntry entry)
    {
        // A range is used only when it has exactly two numbers, read as [min, max]; any other
        // length drops both bounds, e.g. [0, 10] gives minimum 0 and maximum 10.
        var range = entry.Range is { Count: 2 } ? entry.Range : null;
        return new CapabilityParameterSchema(
            valueType: MapParameterType(entry.Type),
            required:  entry.Required,
            minimum:   range?[0],
            maximum:   range?[1]);
    }

    /// <summary>
    /// YAML type names are matched exactly and case-sensitively; an unknown name fails the whole
    /// load.
    /// </summary>
    private static Type MapParameterType(string yamlType) => yamlType switch
    {
        "float"      => typeof(double),
        "int"        => typeof(int),
        "bool"       => typeof(bool),
        "string"     => typeof(string),
        "string_array" => typeof(string[]),
        _ => throw new NotSupportedException($"Unknown capability parameter type '{yamlType}'.")
    };
}
