/*
 * Grants expiring locks per consumer and resource to operators, lets a human operator take a lock
 * held by a non-human one, and announces each outcome on the event bus. All state is one
 * concurrent dictionary. Acquisition decides inside AddOrUpdate, then publishes LockAcquired or
 * LockConflict, removing a fresh grant if publishing throws. Release drops only the releaser's own
 * lock, and GetStatus lists unexpired entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.ConflictManager;

public sealed class HumanFirstConflictManager : IConflictManager
{
	private readonly IEventBus _eventBus;
	/// <summary>
	/// Lapsed entries stay until they are replaced, released or rolled back, which is why GetStatus
	/// filters by time.
	/// </summary>
	private readonly ConcurrentDictionary<(ConsumerId ConsumerId, string ResourceTarget), LockEntry> _locks = new();

	public HumanFirstConflictManager(IEventBus eventBus)
	{
		_eventBus = eventBus;
	}

	public async System.Threading.Tasks.Task<bool> TryAcquireLockAsync(ConsumerId consumerId, string resourceTarget, OperatorId operatorId, OperatorKind operatorKind, TimeSpan timeToLive, System.Threading.CancellationToken cancellationToken)
	{
		var key = (consumerId, resourceTarget);
		var now = DateTimeOffset.UtcNow;
		var requested = new LockEntry(operatorId, operatorKind, now + timeToLive);
		var acquired = false;

		// Under contention AddOrUpdate may run a delegate more than once, so each branch sets
		// acquired and the last run matches what was stored.
		_locks.AddOrUpdate(
			key,
			_ =>
			{
				acquired = true;
				return requested;
			},
			(_, existing) =>
			{
				if (CanAcquire(existing, requested, now))
				{
					acquired = true;
					return requested;
				}

				acquired = false;
				return existing;
			});

		try
		{
			await PublishAsync(acquired ? "LockAcquired" : "LockConflict", consumerId, resourceTarget, operatorId, cancellationToken).ConfigureAwait(false);
		}
		catch when (acquired)
		{
			// The caller never learns of this lock, so it would block others until it expired.
			_locks.TryRemove(KeyValuePair.Create(key, requested));
			throw;
		}
		return acquired;
	}

	public async System.Threading.Tasks.Task ReleaseLockAsync(ConsumerId consumerId, string resourceTarget, OperatorId operatorId, System.Threading.CancellationToken cancellationToken)
	{
		// Removes the lock only while the releasing operator holds it: one that lapsed and was taken
		// over stays with its new holder. The release event is published even when no lock existed.
		var key = (consumerId, resourceTarget);
		// The pair overload removes only an unchanged entry, so a lock taken over after the lookup
		// survives.
		if (_locks.TryGetValue(key, out var held) && held.OperatorId == operatorId)
			_locks.TryRemove(KeyValuePair.Create(key, held));
		await PublishAsync("LockReleased", consumerId, resourceTarget, operatorId, cancellationToken).ConfigureAwait(false);
	}

	public IReadOnlyList<ConflictLockStatus> GetStatus()
	{
		var now = DateTimeOffset.UtcNow;
		return [.. _locks.Where(l => l.Value.ExpiresAt > now)
			.Select(l => new ConflictLockStatus(l.Key.ConsumerId, l.Key.ResourceTarget, l.Value.OperatorId, l.Value.OperatorKind, l.Value.ExpiresAt))];
	}

	/// <summary>
	/// A lapsed lock or the same operator (a renewal that moves ExpiresAt) always succeeds.
	/// Otherwise a human replaces a non-human, while human against human or non-human against human
	/// is a conflict.
	/// </summary>
	private static bool CanAcquire(LockEntry existing, LockEntry requested, DateTimeOffset now)
	{
		if (existing.ExpiresAt <= now || existing.OperatorId == requested.OperatorId)
		{
			return true;
		}

		return requested.OperatorKind == OperatorKind.Human && existing.OperatorKind != OperatorKind.Human;
	}

	private async System.Threading.Tasks.Task PublishAsync(string eventType, ConsumerId consumerId, string resourceTarget, OperatorId operatorId, System.Threading.CancellationToken cancellationToken)
	{
		// Each event gets a new correlation id. The operator is the producer, and the payload
		// holds only the consumer and the resource.
		var eventEnvelope = new EventEnvelope
		{
			EventId = EventId.NewId(),
			CorrelationId = CorrelationId.NewId(),
			Timestamp = DateTimeOffset.UtcNow,
			ProducerId = operatorId,
			EventType = eventType,
			Payload = new Dictionary<string, object?>
			{
				["consumerId"] = consumerId,
				["resourceTarget"] = resourceTarget
			}
		};

		await _eventBus.PublishAsync(eventEnvelope, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Value equality lets the pair-based TryRemove calls match only this exact entry.
	/// </summary>
	private readonly record struct LockEntry(OperatorId OperatorId, OperatorKind OperatorKind, DateTimeOffset ExpiresAt);
}
