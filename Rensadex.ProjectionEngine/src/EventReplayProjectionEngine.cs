using Rensadex.Contracts.Core;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Services;
using Rensadex.DigitalTwin;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Rensadex.ProjectionEngine;

/// <summary>
/// Projection engine — replays the entire event history for a session through a chosen
/// projection.
///
/// OWNERSHIP:        Rensadex.ProjectionEngine. Reads the event log via <see cref="IEventStore.ReadBySessionAsync"/>;
///                   writes into <see cref="IDigitalTwinWriter"/> when the projection name is <see cref="DigitalTwinProjectionName"/>.
/// INPUTS:           A projection name + session id. For the digital-twin projection, every event
///                   in the session's log is filter-mapped through
///                   <see cref="CommandExecutedEvent.TryParse"/>.
/// OUTPUTS:          Mutates <see cref="IDigitalTwinWriter"/> for the supplied consumer.
/// ALLOWED:          Reading from <see cref="IEventStore"/>; calling <see cref="IDigitalTwinWriter.ApplyUpdate"/>.
/// FORBIDDEN:        Replaying through projections other than the digital-twin; bypassing
///                   the event envelope shape; mutating Kernel state.
/// DETERMINISM:      Deterministic — given the same session log, the rebuild yields the same twin state.
///                   Sequence numbers are not used to skip events.
/// REPLAY SAFETY:    Re-running the rebuild applies the same updates again. Callers that need to
///                   guarantee a pristine start should ensure a fresh <see cref="IDigitalTwinWriter"/>.
/// TIME:             No wall-clock reads. Replays events without honoring their original envelope
///                   timestamps.
/// CONCURRENCY:      One async iteration. Each event applies a single ApplyUpdate. Cancellation is
///                   observed by the event-store enumeration.
/// FAILURE:          Unknown projection name → <see cref="System.NotSupportedException"/>. An event that
///                   does not parse as command.executed is skipped (filter-not-throw).
/// REPLAY_SOURCE:    Per <c>PROJECTION_MODEL.md</c>: the event log is the single source of truth.
/// PROJECTION_SCOPE: One event type (command.executed). Other event types in the log
///                   are passed over silently.
/// </summary>
public sealed class EventReplayProjectionEngine : IProjectionEngine
{
    /// <summary>The only supported projection name.</summary>
    public const string DigitalTwinProjectionName = "digital-twin";

    private readonly IEventStore _eventStore;
    private readonly IDigitalTwinWriter _digitalTwinWriter;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _consumerStates = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _capabilityStates = new();
    private long _revision;
    private bool _rebuilt;

    /// <summary>
    /// Composes the engine from the two capabilities it needs.
    /// </summary>
    /// <param name="eventStore">Source of truth for session-scoped history. Read in append order.</param>
    /// <param name="digitalTwinWriter">Target for the digital-twin replay.</param>
    public EventReplayProjectionEngine(IEventStore eventStore, IDigitalTwinWriter digitalTwinWriter)
    {
        // Neither dependency is null-checked here, so a null one only fails later when the rebuild
        // runs.
        _eventStore = eventStore;
        _digitalTwinWriter = digitalTwinWriter;
    }

    /// <inheritdoc />
    public async Task RebuildAsync(string projectionName, SessionId sessionId, CancellationToken cancellationToken)
    {
        // The name check happens before the store is read, so an unsupported name fails without
        // touching the log or the writer. The comparison is ordinal and case-sensitive, and null
        // is refused too.
        if (projectionName != DigitalTwinProjectionName)
        {
            throw new NotSupportedException(
                $"Projection '{projectionName}' is not supported. Only '{DigitalTwinProjectionName}' is implemented.");
        }

        // Events are applied in the order the store yields them, so the final model depends on
        // that order. The sequence number is never used to skip an event, so running this again on
        // a writer that already holds state applies every update a second time.
        await foreach (var envelope in _eventStore.ReadBySessionAsync(sessionId, cancellationToken).ConfigureAwait(false))
        {
            // Anything that does not parse as a command-executed event, whether another type or a
            // malformed envelope, is passed over without throwing. One bad event never aborts the
            // rest of the replay.
            if (CommandExecutedEvent.TryParse(envelope, out var consumer, out var command, out var result))
            {
                // Each parsed event makes exactly one call, with no batching and no reset, so
                // whatever the writer held before the rebuild stays underneath.
                _digitalTwinWriter.ApplyUpdate(consumer, command, result);
                _consumerStates[consumer.Value] = result.Status.ToString();
                _capabilityStates[command.CapabilityId.Value] = result.Status.ToString();
                Interlocked.Increment(ref _revision);
            }
        }

        _rebuilt = true;
    }

    /// <summary>
    /// Stale until a rebuild has run; the outcomes are those of the replayed commands, per
    /// consumer and per capability.
    /// </summary>
    public ProjectionSnapshot GetSnapshot() => new(
        Interlocked.Read(ref _revision),
        !_rebuilt,
        new Dictionary<string, string>(_consumerStates),
        new Dictionary<string, string>(_capabilityStates));
}
