using Rensadex.Managed.PolicyAuthority.Engine;

namespace Rensadex.Node.Security.Authorization;

/// <summary>Asks the policy authority about consumers on behalf of one node.</summary>
public sealed class PolicyAuthorityAdapter(PolicyAuthorityEngine engine, string nodeId)
{
    public bool IsAuthorized(ConsumerDefinition consumer, CapabilityManifest? manifest) => engine.Evaluate(nodeId, consumer, manifest);
}
