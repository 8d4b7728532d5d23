using System.Text.Json;
using System.Text.Json.Serialization;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using Rensadex.DeviceRegistry;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Device descriptor catalog read from the descriptor files (one <see cref="DeviceDescriptor"/> as
/// JSON per *.json file, enums and capability ids as strings) in a directory, together with the
/// descriptors that loaded drivers provide. A file's descriptor wins over a driver's for the same
/// model.
/// </summary>
public sealed class DescriptorCatalogLoader : IDeviceDescriptorCatalog
{
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(), new CapabilityIdConverter() }
    };

    private readonly IReadOnlyList<DeviceDescriptor> _fromFiles;
    private readonly InMemoryDeviceDescriptorCatalog? _fromDrivers;

    public DescriptorCatalogLoader(string directory, ILogger<DescriptorCatalogLoader> logger, InMemoryDeviceDescriptorCatalog? fromDrivers = null)
    {
        _fromFiles = LoadDirectory(directory);
        _fromDrivers = fromDrivers;
        logger.LogInformation("Loaded {Count} device descriptors from {Directory}", _fromFiles.Count, directory);
    }

    public DeviceDescriptor? FindByModel(string model) =>
        _fromFiles.FirstOrDefault(d => d.MatchesModel(model)) ?? _fromDrivers?.FindByModel(model);

    public IReadOnlyList<DeviceDescriptor> GetAll() =>
        [.. _fromFiles, .. (_fromDrivers?.GetAll() ?? []).Where(d => !_fromFiles.Any(f => f.MatchesModel(d.Model)))];

    /// <summary>Only drivers name the descriptor they serve, so this asks the drivers' catalog.</summary>
    public Task<LocalDriverDescriptor?> ResolveLocalDriverDescriptorAsync(DeviceRecord device, CancellationToken cancellationToken = default) =>
        _fromDrivers?.ResolveLocalDriverDescriptorAsync(device, cancellationToken) ?? Task.FromResult<LocalDriverDescriptor?>(null);

    /// <summary>The descriptors of the directory's files in name order; none when it does not exist.</summary>
    internal static IReadOnlyList<DeviceDescriptor> LoadDirectory(string directory) =>
        Directory.Exists(directory)
            ? [.. Directory.GetFiles(directory, "*.json").Order(StringComparer.Ordinal)
                .Select(file => JsonSerializer.Deserialize<DeviceDescriptor>(File.ReadAllText(file), _json)
                    ?? throw new InvalidDataException($"{file} holds no device descriptor."))]
            : [];

    private sealed class CapabilityIdConverter : JsonConverter<CapabilityId>
    {
        public override CapabilityId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            new(reader.GetString()!);

        public override void Write(Utf8JsonWriter writer, CapabilityId value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.Value);
    }
}
