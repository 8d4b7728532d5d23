using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Primitives;

namespace Rensadex.CapabilityRegistry;

/// <summary>
/// A consumer's implementation declarations for one capability.
/// Returned by <see cref="InMemoryCapabilityRegistry.Snapshot"/>.
/// </summary>
public sealed record CapabilityRegistration(
    ConsumerId ConsumerId,
    CapabilityId CapabilityId,
    IReadOnlyCollection<ImplementationSpec> Implementations);
