using System.Text.Json;
using System.Text.Json.Nodes;
using Rensadex.Node.Security.Credentials;

namespace Rensadex.Node.Security.Migration;

/// <summary>
/// Walks a JSON document in place and replaces inline secret values (any plain
/// string under a known sensitive key that is not already a credential reference)
/// with a credential reference whose value is written to <see cref="ICredentialStore"/>.
/// The document shape is left untouched - only secret leaves are rewritten.
/// </summary>
public sealed class SecretMigrationService
{
    /// <summary>
    /// Matching is case-insensitive, so "Password" and "APIKEY" are also migrated.
    /// </summary>
    private static readonly HashSet<string> SecretFieldNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "token", "runtimeToken", "apiKey", "api_key", "secret", "refreshToken"
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ICredentialStore _credentialStore;

    public SecretMigrationService(ICredentialStore credentialStore) => _credentialStore = credentialStore;

    /// <summary>
    /// Migrates the secrets in the JSON file at <paramref name="filePath"/>. Returns the number of
    /// secret fields rewritten. A missing file or an unparseable document is treated as "nothing to migrate".
    /// </summary>
    public async Task<int> MigrateFileAsync(string filePath, string scope, CancellationToken cancellationToken = default)
    {
        // Missing, unreadable or unparseable files all count as zero migrated, and the file is
        // left as it is.
        if (!File.Exists(filePath)) return 0;

        JsonNode? root;
        try
        {
            var text = await File.ReadAllTextAsync(filePath, cancellationToken);
            root = JsonNode.Parse(text);
        }
        catch
        {
            return 0;
        }

        if (root is null) return 0;

        var migrated = 0;
        // One counter is shared across the whole document, so repeated field names get distinct
        // keys, e.g. password-0, password-1.
        var counter = 0;
        await WalkAsync(root, scope, cancellationToken, () => counter++, n => migrated += n ? 1 : 0);

        // The file is rewritten only when a secret moved, so files with nothing to migrate keep
        // their original formatting.
        if (migrated > 0)
            await File.WriteAllTextAsync(filePath, root.ToJsonString(Json), cancellationToken);

        return migrated;
    }

    private async Task WalkAsync(
        JsonNode node, string scope, CancellationToken ct, Func<int> nextIndex, Action<bool> onField)
    {
        if (node is JsonObject obj)
        {
            // Keys are copied to a list first because the loop assigns into the object while
            // iterating it.
            foreach (var propertyName in obj.Select(p => p.Key).ToList())
            {
                var child = obj[propertyName];
                // Empty strings and values that already parse as credential references are
                // skipped, so running the migration again changes nothing.
                if (child is JsonValue value
                    && SecretFieldNames.Contains(propertyName)
                    && value.TryGetValue<string>(out var raw)
                    && !string.IsNullOrEmpty(raw)
                    && !CredentialRef.TryParse(raw, out _))
                {
                    // An index already holding a secret (from an earlier run) is passed over, so no
                    // stored secret that a reference points at is overwritten.
                    CredentialRef reference;
                    do reference = CredentialRef.For(scope, $"{propertyName}-{nextIndex()}");
                    while (await _credentialStore.GetAsync(reference.Key, ct) is not null);
                    // The secret is stored before the field is replaced, so the reference written
                    // to the file always has a stored value.
                    await _credentialStore.SetAsync(reference.Key, raw, ct);
                    obj[propertyName] = reference.ToString();
                    onField(true);
                }
                else if (child is not null)
                {
                    // Non-secret values and secret keys holding objects or arrays are searched
                    // further for nested secrets.
                    await WalkAsync(child, scope, ct, nextIndex, onField);
                }
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var child in array)
            {
                if (child is not null)
                    await WalkAsync(child, scope, ct, nextIndex, onField);
            }
        }
    }
}
