using Rensadex.ExternalApiGateway;

namespace Rensadex.Node.Core.Auth;

/// <summary>
/// The node's sign-in state with its control plane, as claiming it left it in
/// rensadex-runtime.json: runtime id, organization and team token.
/// </summary>
public sealed class LocalAuthStateStore
{
    /// <summary>Null when the node has no runtime configuration yet or it cannot be read.</summary>
    public RuntimeConfig? TryLoad() => RuntimeConfig.TryLoad();
}
