/*
 * Picks one implementation of a capability for a consumer. It asks the registry for the matching
 * implementations and takes the first, or null when the registry returns none.
 */
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Primitives;

namespace Rensadex.ExecutionPlanner;

public sealed class CapabilityResolver
{
    private readonly ICapabilityRegistry _registry;

    public CapabilityResolver(ICapabilityRegistry registry)
    {
        _registry = registry;
    }

    public async Task<ImplementationSpec?> ResolveAsync(ConsumerId consumerId, CapabilityId capabilityId, CancellationToken cancellationToken)
    {
        var implementations = await _registry.GetImplementationsAsync(capabilityId, consumerId, cancellationToken)
            .ConfigureAwait(false);

        // The registry's ordering decides which implementation wins. An empty result yields null,
        // which the planner turns into an exception.
        return implementations.FirstOrDefault();
    }
}
