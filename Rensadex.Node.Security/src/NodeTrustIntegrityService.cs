namespace Rensadex.Node.Security;

/// <summary>
/// The trust-integrity checks over the keys in <see cref="TrustedNodesRegistry"/>; the local API
/// registers it and calls none of them.
/// </summary>
public sealed class NodeTrustIntegrityService;
