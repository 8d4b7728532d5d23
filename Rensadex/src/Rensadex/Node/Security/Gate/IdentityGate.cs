using Rensadex.Contracts.Primitives;
using Rensadex.Node.Security.Identity;

namespace Rensadex.Node.Security.Gate;

/// <summary>
/// Authenticates a consumer's lease by the token it connects with. The authentication adapter,
/// when there is one, hands over the token a remote consumer obtained; without one the node
/// authenticates nobody remotely, so the connection's token is the node's own local one (HTTP
/// requests reach the gate only past the local access-token check). The validator decides.
/// </summary>
public sealed class IdentityGate(
    Func<ConnectionToken, CustodyResult> connectionTokenValidator,
    Func<ConsumerId, LeaseId, CancellationToken, Task<ConnectionToken?>>? authenticationAdapter)
{
    public async Task<RensadexPrincipal> AuthenticateAsync(ConsumerId consumerId, LeaseId leaseId, CancellationToken cancellationToken = default)
    {
        var token = authenticationAdapter is null
            ? new ConnectionToken(consumerId, leaseId, IsLocalToken: true)
            : await authenticationAdapter(consumerId, leaseId, cancellationToken)
              ?? throw new IdentityGateException(CustodyValidationError.TokenMissing, $"No connection token for '{consumerId}'.");
        var result = connectionTokenValidator(token);
        if (!result.IsValid)
            throw new IdentityGateException(result.Error, result.Message);
        return new RensadexPrincipal(consumerId, leaseId, token.IsLocalToken);
    }
}
