using System.Text;
using System.Text.Json;

using Rensadex.Node.Security.Crypto;

namespace Rensadex.Node.Security.Credentials;

/// <summary>
/// AES-GCM encrypted-file credential store — the fallback for environments
/// without an OS keychain. The vault file holds ciphertext only; the
/// symmetric key lives in a separate file that should be protected by
/// platform file permissions.
/// </summary>
public sealed class FileFallbackCredentialStore : ICredentialStore
{
    private const int KeySizeBytes = 32;
    private readonly ICryptoProvider _crypto;
    private readonly string _keyPath;

    /// <summary>
    /// One permit serializes every load-modify-save cycle within this instance; separate instances
    /// on the same path are not coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _vaultPath;

    public FileFallbackCredentialStore(
        string vaultPath = "rensadex-credentials.vault",
        string? keyPath = null,
        ICryptoProvider? crypto = null)
    {
        _vaultPath = vaultPath;
        _keyPath = keyPath ?? $"{vaultPath}.key";
        _crypto = crypto ?? new DefaultCryptoProvider();
    }

    public async Task SetAsync(string key, string secret, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var vault = await LoadVaultAsync(cancellationToken);
            // Each secret is encrypted separately with a fresh nonce, so the same secret stored
            // twice gives different vault entries.
            vault[key] = Encrypt(secret, GetOrCreateKey());
            await SaveVaultAsync(vault, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var vault = await LoadVaultAsync(cancellationToken);
            return vault.TryGetValue(key, out var encrypted)
                ? Decrypt(encrypted, GetOrCreateKey())
                : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var vault = await LoadVaultAsync(cancellationToken);
            // Saves only when something was removed, so deleting a missing key leaves the file
            // untouched.
            if (vault.Remove(key))
                await SaveVaultAsync(vault, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var vault = await LoadVaultAsync(cancellationToken);
            return vault.ContainsKey(key);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<Dictionary<string, string>> LoadVaultAsync(CancellationToken ct)
    {
        if (!File.Exists(_vaultPath))
            return new Dictionary<string, string>();

        try
        {
            await using var stream = File.OpenRead(_vaultPath);
            // The vault is a JSON object mapping key to base64 of nonce, tag and ciphertext.
            return await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream, cancellationToken: ct)
                ?? new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            // A corrupt vault is treated as empty rather than crashing the
            // node — the caller just won't find the expected key. A vault that cannot be read
            // now (locked, an I/O error) fails the call, so no save replaces it with an empty one.
            return new Dictionary<string, string>();
        }
    }

    private async Task SaveVaultAsync(Dictionary<string, string> vault, CancellationToken ct)
    {
        // File.Create truncates before writing, so a failure mid-write can leave a partial vault
        // that later loads as empty.
        await using var stream = File.Create(_vaultPath);
        await JsonSerializer.SerializeAsync(stream, vault, cancellationToken: ct);
        TryRestrictPermissions(_vaultPath);
    }

    // The key file is created lazily the first time a key is needed.
    private byte[] GetOrCreateKey()
    {
        // An existing key file is reused as is; replacing it makes every stored entry fail to
        // decrypt.
        if (File.Exists(_keyPath))
            return Convert.FromBase64String(File.ReadAllText(_keyPath));

        var key = _crypto.GenerateRandomBytes(KeySizeBytes);
        // Written before permissions are narrowed, so the key briefly carries default file mode.
        File.WriteAllText(_keyPath, Convert.ToBase64String(key));
        TryRestrictPermissions(_keyPath);
        return key;
    }

    private static void TryRestrictPermissions(string path)
    {
        if (OperatingSystem.IsWindows())
            return; // ACLs would need a different API; leave OS defaults.

        try
        {
            // Owner read and write only (0600).
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // Best-effort hardening only.
        }
    }

    private string Encrypt(string plaintext, byte[] key) =>
        Convert.ToBase64String(_crypto.EncryptAesGcm(key, Encoding.UTF8.GetBytes(plaintext)));

    private string Decrypt(string encoded, byte[] key) =>
        Encoding.UTF8.GetString(_crypto.DecryptAesGcm(key, Convert.FromBase64String(encoded)));
}
