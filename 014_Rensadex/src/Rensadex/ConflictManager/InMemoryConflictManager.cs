using Rensadex.Contracts.Commands;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Primitives;

namespace Rensadex.ConflictManager;

/// <summary>
/// In-memory resource locks: the human-first rule of <see cref="HumanFirstConflictManager"/>, with
/// each refused lock logged. Smallest form for Program.4's call.
/// </summary>
public sealed class InMemoryConflictManager : IConflictManager
{
    private readonly HumanFirstConflictManager _locks;
    private readonly HybridConflictStrategy _strategy;
    private readonly ICommandCatalog _catalog;
    private readonly ILogger<InMemoryConflictManager> _logger;

    public InMemoryConflictManager(IEventBus eventBus, HybridConflictStrategy strategy, ICommandCatalog catalog, ILogger<InMemoryConflictManager> logger)
    {
        _locks = new HumanFirstConflictManager(eventBus);
        _strategy = strategy;
        _catalog = catalog;
        _logger = logger;
    }

    public async Task<bool> TryAcquireLockAsync(ConsumerId consumerId, string resourceTarget, OperatorId operatorId, OperatorKind operatorKind, TimeSpan timeToLive, CancellationToken cancellationToken)
    {
        var acquired = await _locks.TryAcquireLockAsync(consumerId, resourceTarget, operatorId, operatorKind, timeToLive, cancellationToken);
        if (!acquired)
            _logger.LogInformation("Lock on {Consumer}/{Resource} refused to {Operator}", consumerId.Value, resourceTarget, operatorId.Value);
        return acquired;
    }

    public Task ReleaseLockAsync(ConsumerId consumerId, string resourceTarget, CancellationToken cancellationToken) =>
        _locks.ReleaseLockAsync(consumerId, resourceTarget, cancellationToken);

    public IReadOnlyList<ConflictLockStatus> GetStatus() => _locks.GetStatus();
}
