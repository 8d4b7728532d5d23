using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rensadex.ExternalApiGateway;

public sealed class DriverConfig
{
    private const string _fileName = "rensadex-drivers.json";

    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    { WriteIndented = true };

    public static DriverConfig Load()
    {
        if (!File.Exists(_fileName))
            return new DriverConfig();

        try
        {
            return JsonSerializer.Deserialize<DriverConfig>(File.ReadAllText(_fileName), _json) ?? new DriverConfig();
        }
        catch
        {
            return new DriverConfig();
        }
    }

    public void Save() => File.WriteAllText(_fileName, JsonSerializer.Serialize(this, _json));

    public List<DriverEntry> Drivers { get; init; } = [];

    /// <summary>
    /// For one driver asked for by type and provider (the driver "type-provider"): how it loads
    /// and where it connects. Left out of the drivers file when unset.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? DriverType { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Provider { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? LoadType { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ConnectionTarget { get; init; }

    /// <summary>Counts the updates made through <see cref="DriverLoader.UpdateConfig"/>.</summary>
    public long Revision { get; set; }

    /// <summary>The organization of the claimed runtime these drivers run for.</summary>
    public string? OrganizationId { get; set; }

    /// <summary>SHA-256 of the driver list as JSON, as lowercase hex.</summary>
    public string Checksum => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Drivers, _json))));
}

public sealed class DriverEntry
{
    public string Id       { get; init; } = string.Empty;
    public string Consumer { get; init; } = string.Empty;
    public bool   Enabled  { get; init; } = true;
    public string Endpoint { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;

    /// <summary>The device this driver serves, when the entry names one (devices.json).</summary>
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? DisplayName { get; init; }
}
