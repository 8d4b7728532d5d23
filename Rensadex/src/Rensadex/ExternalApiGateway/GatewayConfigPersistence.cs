using System.Text.Json;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// A saved copy of the runtime configuration, apart from the live one, to revert to: kept in
/// rensadex-runtime.saved.json in the working directory.
/// </summary>
public static class GatewayConfigPersistence
{
    private const string _fileName = "rensadex-runtime.saved.json";
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    /// <summary>Saves the configuration; saving none removes the saved copy.</summary>
    public static void Save(RuntimeConfig? config)
    {
        if (config is null)
            File.Delete(_fileName);
        else
            File.WriteAllText(_fileName, JsonSerializer.Serialize(config, _json));
    }

    /// <summary>The saved configuration; null when none was saved or the file cannot be read.</summary>
    public static RuntimeConfig? Load()
    {
        try
        {
            return File.Exists(_fileName) ? JsonSerializer.Deserialize<RuntimeConfig>(File.ReadAllText(_fileName), _json) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
