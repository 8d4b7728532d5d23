using Rensadex.Contracts.Primitives;
using Rensadex.Node.Security.Credentials;

namespace Rensadex.Node.Security.Gate;

/// <summary>
/// Identity, then the consumer's credential, then authorization; the first that refuses throws
/// <see cref="IdentityGateException"/>.
/// </summary>
public sealed class SecurityPipeline(IdentityGate identityGate, AuthorizationGate authorizationGate, TypedCredentialValidator credentialValidator)
{
    public async Task<RensadexPrincipal> AuthenticateAsync(ConsumerId consumerId, LeaseId leaseId, CancellationToken cancellationToken = default)
    {
        var principal = await identityGate.AuthenticateAsync(consumerId, leaseId, cancellationToken);
        var credential = credentialValidator.Validate(consumerId.Value);
        if (!credential.IsValid)
            throw new IdentityGateException(credential.Error, credential.Message);
        authorizationGate.Authorize(principal);
        return principal;
    }
}
