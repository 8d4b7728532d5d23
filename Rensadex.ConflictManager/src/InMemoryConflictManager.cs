using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.ConflictManager;

/// <summary>
/// Locks kept in memory, one per consumer resource. An expired lock, or one the same operator
/// holds, is taken at once; a live lock of another operator is taken over only where the
/// <see cref="IConflictStrategy"/> allows it (without one: a human from a non-human). Every
/// decision is published on the event bus as LockAcquired, LockConflict or LockReleased.
/// </summary>
public sealed class InMemoryConflictManager(
    IEventBus eventBus,
    IConflictStrategy? strategy = null,
    ILogger<InMemoryConflictManager>? logger = null) : IConflictManager
{
    private readonly ILogger _logger = logger ?? NullLogger<InMemoryConflictManager>.Instance;
    private readonly ConcurrentDictionary<(ConsumerId ConsumerId, string ResourceTarget), LockEntry> _locks = new();

    public async Task<bool> TryAcquireLockAsync(ConsumerId consumerId, string resourceTarget, OperatorId operatorId, OperatorKind operatorKind, TimeSpan timeToLive, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var requested = new LockEntry(operatorId, operatorKind, now + timeToLive);
        var acquired = false;
        var held = _locks.AddOrUpdate((consumerId, resourceTarget), requested, (_, existing) =>
        {
            // Set on every run, as AddOrUpdate may call this more than once under contention.
            acquired = existing.ExpiresAt <= now || existing.OperatorId == operatorId
                || (strategy?.CanTakeOver(consumerId, resourceTarget, existing.OperatorKind, operatorKind)
                    ?? (operatorKind == OperatorKind.Human && existing.OperatorKind != OperatorKind.Human));
            return acquired ? requested : existing;
        });
        acquired |= ReferenceEquals(held, requested);

        if (!acquired)
            _logger.LogInformation("Lock on {ConsumerId}/{ResourceTarget} refused to {OperatorId}: {HolderId} holds it", consumerId, resourceTarget, operatorId, held.OperatorId);
        try
        {
            await PublishAsync(acquired ? "LockAcquired" : "LockConflict", consumerId, resourceTarget, operatorId, cancellationToken).ConfigureAwait(false);
        }
        catch when (acquired)
        {
            // The caller never learns of this lock, so it would block others until it expired.
            _locks.TryRemove(KeyValuePair.Create((consumerId, resourceTarget), requested));
            throw;
        }
        return acquired;
    }

    public async Task ReleaseLockAsync(ConsumerId consumerId, string resourceTarget, OperatorId operatorId, CancellationToken cancellationToken)
    {
        // Only the holder's release removes the lock; one taken over since stays with its new holder.
        if (_locks.TryGetValue((consumerId, resourceTarget), out var held) && held.OperatorId == operatorId)
            _locks.TryRemove(KeyValuePair.Create((consumerId, resourceTarget), held));
        await PublishAsync("LockReleased", consumerId, resourceTarget, operatorId, cancellationToken).ConfigureAwait(false);
    }

    public IReadOnlyList<ConflictLockStatus> GetStatus()
    {
        var now = DateTimeOffset.UtcNow;
        return [.. _locks.Where(l => l.Value.ExpiresAt > now)
            .Select(l => new ConflictLockStatus(l.Key.ConsumerId, l.Key.ResourceTarget, l.Value.OperatorId, l.Value.OperatorKind, l.Value.ExpiresAt))];
    }

    private ValueTask PublishAsync(string eventType, ConsumerId consumerId, string resourceTarget, OperatorId producerId, CancellationToken cancellationToken) =>
        eventBus.PublishAsync(new EventEnvelope
        {
            EventId = Rensadex.Contracts.Primitives.EventId.NewId(),
            CorrelationId = CorrelationId.NewId(),
            Timestamp = DateTimeOffset.UtcNow,
            ProducerId = producerId,
            EventType = eventType,
            Payload = new Dictionary<string, object> { ["consumerId"] = consumerId, ["resourceTarget"] = resourceTarget }
        }, cancellationToken);

    private sealed record LockEntry(OperatorId OperatorId, OperatorKind OperatorKind, DateTimeOffset ExpiresAt);
}
