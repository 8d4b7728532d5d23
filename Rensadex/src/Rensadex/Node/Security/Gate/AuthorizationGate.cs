using Rensadex.Managed.PolicyAuthority.Engine;
using Rensadex.Node.Security.Authorization;
using Rensadex.Node.Security.Identity;

namespace Rensadex.Node.Security.Gate;

/// <summary>
/// Lets an authenticated consumer through when it is registered, its heartbeat has not timed out
/// and the policy authority grants it this node; refuses with <see cref="IdentityGateException"/>.
/// </summary>
public sealed class AuthorizationGate(PolicyAuthorityAdapter authority, InMemoryConsumerRegistry consumerRegistry, StatusEngine statusEngine)
{
    public void Authorize(RensadexPrincipal principal)
    {
        var consumer = consumerRegistry.Find(principal.ConsumerId)
            ?? throw new IdentityGateException(CustodyValidationError.ConsumerUnknown, $"Consumer '{principal.ConsumerId}' is not registered.");
        if (!statusEngine.IsAlive(consumer.Id.Value))
            throw new IdentityGateException(CustodyValidationError.HeartbeatTimedOut, $"Consumer '{consumer.Id}' missed its heartbeat.");
        if (!authority.IsAuthorized(consumer, consumerRegistry.FindManifest(consumer.ManifestRef)))
            throw new IdentityGateException(CustodyValidationError.NotAuthorized, $"Consumer '{consumer.Id}' is not authorized on this node.");
    }
}
