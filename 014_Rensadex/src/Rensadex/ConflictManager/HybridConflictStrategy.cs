using Rensadex.Contracts.Core;

namespace Rensadex.ConflictManager;

/// <summary>
/// The strategy by which <see cref="InMemoryConflictManager"/> settles conflicts, over the
/// capability registry. Smallest form for Program.4's call; the human-first rule of
/// <see cref="HumanFirstConflictManager"/> is what settles them.
/// </summary>
public sealed class HybridConflictStrategy
{
    private readonly ICapabilityRegistry _capabilityRegistry;

    public HybridConflictStrategy(ICapabilityRegistry capabilityRegistry) => _capabilityRegistry = capabilityRegistry;
}
