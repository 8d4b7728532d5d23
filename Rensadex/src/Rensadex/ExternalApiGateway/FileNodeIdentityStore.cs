using System.Text.Json;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Keeps the gateway's identity in <c>node-identity.json</c> in a data directory, creating it on
/// first run; a stored identity wins over the values passed in.
/// </summary>
public sealed class FileNodeIdentityStore(string dataDirectory)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _filePath = Path.Combine(dataDirectory, "node-identity.json");

    public FileNodeIdentity LoadOrCreate(string id, string role, string environment)
    {
        try
        {
            if (File.Exists(_filePath) && JsonSerializer.Deserialize<FileNodeIdentity>(File.ReadAllText(_filePath), Json) is { Id.Length: > 0 } existing)
                return existing;
        }
        catch (JsonException)
        {
            // A corrupt file counts as none: the identity is created again.
        }

        var identity = new FileNodeIdentity(id, role, environment, DateTimeOffset.UtcNow);
        try
        {
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(identity, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Kept in memory for this run when the directory cannot be written.
        }
        return identity;
    }
}
