using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Rensadex.Node.Security.Identity;

/// <summary>
/// The immutable identifier of a generated node. One node = one identity, for
/// its whole life — it survives restarts, upgrades and re-enrollment.
/// It carries the node's two key pairs (P-256): one for key agreement, one for signing; only
/// their public halves are handed out.
/// </summary>
public sealed record NodeIdentity(Guid NodeId, DateTimeOffset CreatedAt, string Version)
{
    /// <summary>
    /// Draws a fresh random id and stamps the current UTC time, so every call yields a new
    /// identity; callers wanting continuity must go through the store.
    /// </summary>
    public static NodeIdentity Create(string version)
        => new NodeIdentity(Guid.NewGuid(), DateTimeOffset.UtcNow, version).WithNewKeys();

    /// <summary>Key-agreement public key (SubjectPublicKeyInfo, base64).</summary>
    public string? PublicKeyB64 { get; init; }

    /// <summary>
    /// PKCS#8, base64; kept in the identity file like a host key, and internal so that neither
    /// ToString nor an API answer shows it.
    /// </summary>
    [JsonInclude]
    internal string? PrivateKeyB64 { get; init; }

    /// <summary>Signing public key (SubjectPublicKeyInfo, base64).</summary>
    public string? SigningPublicKeyB64 { get; init; }

    [JsonInclude]
    internal string? SigningPrivateKeyB64 { get; init; }

    public string NodeName => Environment.MachineName;

    public string NodeDisplayName => $"Rensadex node {NodeName}";

    public string NodeCategory => "runtime";

    /// <summary>Version of the node-to-node discovery handshake (GET /node-status).</summary>
    public string ProtocolVersion => "1";

    public NodeIdentityCapabilities Capabilities => NodeIdentityCapabilities.Default;

    /// <summary>The same identity with two new key pairs.</summary>
    public NodeIdentity WithNewKeys()
    {
        using var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return this with
        {
            PublicKeyB64 = Convert.ToBase64String(agreement.ExportSubjectPublicKeyInfo()),
            PrivateKeyB64 = Convert.ToBase64String(agreement.ExportPkcs8PrivateKey()),
            SigningPublicKeyB64 = Convert.ToBase64String(signing.ExportSubjectPublicKeyInfo()),
            SigningPrivateKeyB64 = Convert.ToBase64String(signing.ExportPkcs8PrivateKey())
        };
    }

    /// <summary>SHA-256 of the node id and its key-agreement public key, as lowercase hex.</summary>
    public string GetFingerprint() =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{NodeId:N}:{PublicKeyB64}")));

    /// <summary>SHA-256 of the signing public key's bytes, as lowercase hex.</summary>
    public string GetSigningKeyFingerprint() =>
        Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(SigningPublicKeyB64 ?? string.Empty)));


    /// <summary>The node's security id: its NodeId in the hyphenated form.</summary>
    public override string ToString() => NodeId.ToString("D");

    /// <summary>The security id as 32 lower-case hex digits, for comparing ids from headers and files.</summary>
    public string ToNormalizedString() => NodeId.ToString("N");
}
