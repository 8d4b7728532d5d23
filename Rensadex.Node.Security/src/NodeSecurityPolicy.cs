namespace Rensadex.Node.Security;

/// <summary>
/// The paths of the local API that answer without a token: the health check, the node-to-node
/// discovery handshake and the token endpoint itself. Other public paths of the node join the set.
/// </summary>
public sealed class NodeSecurityPolicy
{
    public ISet<string> PublicPaths { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "/health",
        "/node-status",
        "/auth/token"
    };

    /// <summary>Another check's rule for paths it serves without a token, which this policy honours too.</summary>
    public Func<string, bool>? AlsoPublic { get; set; }

    public bool IsPublic(string path) => PublicPaths.Contains(path) || AlsoPublic?.Invoke(path) == true;
}
