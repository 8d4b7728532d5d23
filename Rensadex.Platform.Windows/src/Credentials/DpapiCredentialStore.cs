/*
 * Stores secrets encrypted with Windows DPAPI for the current user, keeping each key's base64
 * ciphertext in one JSON file. Set and delete load the whole file, change one entry and rewrite it
 * while holding a single-slot semaphore. Reads take no lock and load the file again on each call.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Rensadex.Node.Security.Credentials;

namespace Rensadex.Platform.Windows.Credentials;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiCredentialStore : ICredentialStore
{
    private readonly string _indexPath;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Belongs to this instance only, so it orders the read-modify-write of calls on this object
    /// and nothing else that touches the same file.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// A relative path such as the default resolves against the process's current directory when
    /// the file is accessed.
    /// </summary>
    public DpapiCredentialStore(string indexPath = "rensadex-credentials.dpapi.json")
    {
        _indexPath = indexPath;
    }

    public async Task SetAsync(string key, string secret, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var index = LoadIndex();
            // The entropy is null and the scope is CurrentUser, so only the same Windows user
            // account can decrypt the stored value.
            var ciphertext = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(secret),
                null,
                DataProtectionScope.CurrentUser);

            // Assigning through the indexer overwrites any existing secret for the key instead of
            // throwing on a duplicate.
            index[key] = Convert.ToBase64String(ciphertext);
            SaveIndex(index);
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        var index = LoadIndex();
        if (!index.TryGetValue(key, out var b64)) return Task.FromResult<string?>(null);

        // A stored value that is not valid base64 throws FormatException here, and Unprotect
        // throws if the data was protected by another user or is damaged.
        var ciphertext = Convert.FromBase64String(b64);
        var secretBytes = ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.CurrentUser);
        return Task.FromResult<string?>(Encoding.UTF8.GetString(secretBytes));
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var index = LoadIndex();
            // The file is rewritten only when the key existed, so deleting an absent key leaves it
            // untouched.
            if (index.Remove(key)) SaveIndex(index);
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(LoadIndex().ContainsKey(key));
    }

    private Dictionary<string, string> LoadIndex()
    {
        if (!File.Exists(_indexPath)) return new Dictionary<string, string>();
        // An invalid file, or JSON null, yields an empty index, so the next save replaces the
        // file's contents; a file that cannot be read now fails the call instead.
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_indexPath), Json)
                   ?? new Dictionary<string, string>();
        }
        catch (JsonException) { return new Dictionary<string, string>(); }
    }

    private void SaveIndex(Dictionary<string, string> index)
    {
        // The whole file is replaced with the serialized index on every save.
        File.WriteAllText(_indexPath, JsonSerializer.Serialize(index, Json));
    }
}
