using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Rensadex.Node.Security.Identity;

namespace Rensadex.Node.Security;

/// <summary>
/// The keys this node trusts: auditors' key-agreement public keys and authorities' authorization
/// (signing) public keys, each an EC SubjectPublicKeyInfo in base64 under an id of the enroller's
/// choosing. Kept in rensadex-trusted-nodes.json in the working directory; every enrolment and
/// revocation goes to the audit log.
/// </summary>
public sealed class TrustedNodesRegistry
{
    private const string _fileName = "rensadex-trusted-nodes.json";
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly AuditLogger _audit;
    private readonly NodeIdentity _identity;
    private readonly ConcurrentDictionary<string, string> _auditorKeys;
    private readonly ConcurrentDictionary<string, AuthorizationKeyDetails> _authorizationKeys;

    private sealed record TrustedKeys(Dictionary<string, string> AuditorKeys, Dictionary<string, AuthorizationKeyDetails> AuthorizationKeys);

    public TrustedNodesRegistry(AuditLogger audit, NodeIdentity identity)
    {
        _audit = audit;
        _identity = identity;
        var stored = File.Exists(_fileName) ? JsonSerializer.Deserialize<TrustedKeys>(File.ReadAllText(_fileName), _json) : null;
        _auditorKeys = new(stored?.AuditorKeys ?? []);
        _authorizationKeys = new(stored?.AuthorizationKeys ?? []);
    }

    /// <summary>False when the key is not an EC public key in base64.</summary>
    public bool EnrollAuditorKey(string auditorId, string publicKeyB64)
    {
        if (Fingerprint(publicKeyB64, key => { using var ecdh = ECDiffieHellman.Create(); ecdh.ImportSubjectPublicKeyInfo(key, out _); }) is not { } fingerprint)
            return false;
        _auditorKeys[auditorId] = publicKeyB64;
        Save("auditor-key.enrolled", auditorId, new { publicKeyFingerprint = fingerprint });
        return true;
    }

    public string? GetAuditorKey(string auditorId) => _auditorKeys.GetValueOrDefault(auditorId);

    public bool RevokeAuditorKey(string auditorId)
    {
        if (!_auditorKeys.TryRemove(auditorId, out _)) return false;
        Save("auditor-key.revoked", auditorId, null);
        return true;
    }

    /// <summary>
    /// The key authorizes for this node (RuntimeId is the node id) from now on, without end; null
    /// when the key is not an EC public key in base64.
    /// </summary>
    public AuthorizationKeyDetails? EnrollAuthorizationKey(string authorizationKeyId, string publicKeyB64)
    {
        if (Fingerprint(publicKeyB64, key => { using var ecdsa = ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(key, out _); }) is not { } fingerprint)
            return null;
        var details = new AuthorizationKeyDetails(authorizationKeyId, publicKeyB64, _identity.NodeId.ToString(), null, null,
            "authorization-key", DateTimeOffset.UtcNow, null, fingerprint);
        _authorizationKeys[authorizationKeyId] = details;
        Save("authorization-key.enrolled", authorizationKeyId, new { publicKeyFingerprint = fingerprint });
        return details;
    }

    public AuthorizationKeyDetails? GetAuthorizationKeyDetails(string authorizationKeyId) =>
        _authorizationKeys.GetValueOrDefault(authorizationKeyId);

    public bool RevokeAuthorizationKey(string authorizationKeyId)
    {
        if (!_authorizationKeys.TryRemove(authorizationKeyId, out _)) return false;
        Save("authorization-key.revoked", authorizationKeyId, null);
        return true;
    }

    /// <summary>SHA-256 of the key bytes as lowercase hex, or null when the bytes do not import.</summary>
    private static string? Fingerprint(string publicKeyB64, Action<byte[]> import)
    {
        try
        {
            var key = Convert.FromBase64String(publicKeyB64);
            import(key);
            return Convert.ToHexStringLower(SHA256.HashData(key));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    private void Save(string action, string subject, object? details)
    {
        lock (_json)
            File.WriteAllText(_fileName, JsonSerializer.Serialize(new TrustedKeys(new(_auditorKeys), new(_authorizationKeys)), _json));
        _audit.Write(action, subject, details);
    }
}
