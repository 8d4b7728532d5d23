using System.Text.Json;

namespace Rensadex.Node.Security.Identity;

/// <summary>
/// Loads the node's identity from disk, creating and persisting it on first
/// run. The file is the source of truth for identity across restarts and
/// upgrades.
/// </summary>
public sealed class NodeIdentityStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private string _filePath;

    public NodeIdentityStore(string filePath = "rensadex-node.json")
    {
        _filePath = filePath;
    }

    /// <summary>
    /// The normalized security id of the node this process runs, from the identity file in the
    /// working directory (created on first use, with the entry assembly's version).
    /// </summary>
    public static string GetSidForCurrentProcess() =>
        new NodeIdentityStore().LoadOrCreate(
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0").ToNormalizedString();

    /// <summary>
    /// The version passed in is only recorded on a newly created identity; an existing file keeps
    /// its stored version unchanged.
    /// </summary>
    public NodeIdentity LoadOrCreate(string currentVersion)
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var existing = JsonSerializer.Deserialize<NodeIdentity>(File.ReadAllText(_filePath), Json);
                // An empty NodeId counts as no identity, so a file that deserializes to the
                // default Guid triggers reissue instead of being returned.
                if (existing is not null && existing.NodeId != Guid.Empty && existing.PublicKeyB64 is not null)
                    return existing;
                // An identity from before the node had keys keeps its id and gets its keys now.
                if (existing is not null && existing.NodeId != Guid.Empty)
                    return Save(existing.WithNewKeys());
            }
        }
        catch (JsonException)
        {
            // A corrupt identity file is treated as missing — identity is
            // reissued rather than the node failing to start. A file that cannot be read now
            // fails the start instead of being replaced by a new identity.
        }

        return Save(NodeIdentity.Create(currentVersion));
    }

    private NodeIdentity Save(NodeIdentity identity)
    {
        try
        {
            // If this write fails, the next start finds no file and issues a different NodeId.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(identity, Json));
        }
        catch
        {
            // Best-effort persistence: identity stays valid in memory for this
            // session even if the file cannot be written.
        }
        return identity;
    }
}
