using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Core;

/// <summary>Time-limited locks on a consumer's resource, so that concurrent writers do not collide.</summary>
public interface IConflictManager
{
    Task<bool> TryAcquireLockAsync(ConsumerId consumerId, string resourceTarget, OperatorId operatorId, OperatorKind operatorKind, TimeSpan timeToLive, CancellationToken cancellationToken);

    /// <summary>Releases the lock while the operator still holds it; a lock another operator has taken since stays.</summary>
    Task ReleaseLockAsync(ConsumerId consumerId, string resourceTarget, OperatorId operatorId, CancellationToken cancellationToken);

    /// <summary>The locks held now, expired ones left out.</summary>
    IReadOnlyList<ConflictLockStatus> GetStatus();
}
