using Rensadex.Contracts.Core;
using Rensadex.Contracts.Primitives;

namespace Rensadex.ConflictManager;

/// <summary>
/// The strategy by which <see cref="InMemoryConflictManager"/> settles a live lock, built over
/// the capability registry: a human takes a lock over from a non-human, as in
/// <see cref="HumanFirstConflictManager"/>.
/// </summary>
public sealed class HybridConflictStrategy : IConflictStrategy
{
    private readonly ICapabilityRegistry _capabilityRegistry;

    public HybridConflictStrategy(ICapabilityRegistry capabilityRegistry) => _capabilityRegistry = capabilityRegistry;

    public bool CanTakeOver(ConsumerId consumerId, string resourceTarget, OperatorKind holderKind, OperatorKind requesterKind) =>
        requesterKind == OperatorKind.Human && holderKind != OperatorKind.Human;
}
