namespace Rensadex.Node.Security.Identity;

/// <summary>
/// A node's public identity, as other nodes read it in the discovery handshake.
/// </summary>
public sealed record NodeInfo(
    Guid NodeId,
    string NodeName,
    string NodeDisplayName,
    string NodeCategory,
    string? PublicKeyB64,
    string? SigningPublicKeyB64,
    string[] Capabilities,
    string ProtocolVersion);
