using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Core;

/// <summary>Which drivers implement which capabilities, per consumer, over a catalog of definitions.</summary>
public interface ICapabilityRegistry
{
    Task RegisterAsync(ConsumerId consumerId, IReadOnlyCollection<CapabilityOffering> capabilities, CancellationToken cancellationToken);

    Task<IReadOnlyCollection<ImplementationSpec>> GetImplementationsAsync(CapabilityId capabilityId, ConsumerId consumerId, CancellationToken cancellationToken);

    /// <summary>Null when the catalog has no such capability.</summary>
    Task<CapabilityDefinition?> GetDefinitionAsync(CapabilityId capabilityId, CancellationToken cancellationToken);
}
