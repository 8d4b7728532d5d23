/*
 * Holds the runtime's identity and control plane settings, and reads or writes them as web-style
 * JSON in a file resolved against the current working directory.
 */
using System.Text.Json;

namespace Rensadex.ExternalApiGateway;

public sealed class RuntimeConfig
{
    private const string _fileName = "rensadex-runtime.json";
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    public Guid RuntimeId { get; init; }
    public string ControlPlaneUrl { get; init; } = "http://localhost:5180";
    public string RuntimeName { get; init; } = "My Runtime";
    public string OrganizationId { get; init; } = string.Empty;
    public string? TeamToken { get; init; }

    /// <summary>A copy without the team token, safe to keep in memory or show.</summary>
    public RuntimeConfig ToSnapshot() => new()
    {
        RuntimeId = RuntimeId, ControlPlaneUrl = ControlPlaneUrl, RuntimeName = RuntimeName, OrganizationId = OrganizationId
    };

    public static RuntimeConfig? TryLoad()
    {
        // A missing file, or any failure to read or parse it, returns null instead of throwing.
        if (!File.Exists(_fileName)) return null;
        try
        {
            return JsonSerializer.Deserialize<RuntimeConfig>(File.ReadAllText(_fileName), _json);
        }
        catch
        {
            return null;
        }
    }

    public void Save()
    {
        // Serializes every public property, including the team token, and overwrites the whole
        // file.
        File.WriteAllText(_fileName, JsonSerializer.Serialize(this, _json));
    }
}
