using System.Collections.Concurrent;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Subscribes to <see cref="IEventBus"/> at startup and retains the most recent envelopes
/// in memory for the diagnostics API. The queue is bounded so it cannot grow without limit
/// in a long-running process.
/// </summary>
public sealed class DiagnosticsEventRecorder : IDisposable
{
    // Bounded so a long-running node can't unbounded-grow this list via the bus.
    private const int _capacity = 200;

    private readonly IDisposable                        _subscription;
    private readonly ConcurrentQueue<EventEnvelope> _recent       = new();

    public DiagnosticsEventRecorder(IEventBus eventBus)
    {
        ArgumentNullException.ThrowIfNull(eventBus);
        _subscription = eventBus.Subscribe(RecordAsync);
    }

    /// <summary>
    /// Returns a snapshot of the recorded events in arrival order (oldest first)
    /// so callers, including JSON serialization, do not race with ongoing enqueues.
    /// </summary>
    public IReadOnlyList<EventEnvelope> RecentEvents
    {
        get
        {
            return _recent.ToArray();
        }
    }

    /// <summary>
    /// Returns recorded events whose <see cref="EventEnvelope.EventType"/> matches,
    /// in arrival order (oldest first).
    /// </summary>
    public IReadOnlyList<EventEnvelope> RecentEventsOfType(string eventType)
    {
        return [.. _recent.Where(e => e.EventType == eventType)];
    }

    /// <summary>The most recent <paramref name="count"/> events, oldest first.</summary>
    public IReadOnlyList<EventEnvelope> GetRecentEvents(int count) => [.. RecentEvents.TakeLast(count)];

    /// <summary>Records a diagnostic event of the node itself (not from the bus), with its detail as payload.</summary>
    public void Record(string eventType, object detail) =>
        RecordAsync(new EventEnvelope
        {
            EventId = Rensadex.Contracts.Primitives.EventId.NewId(),
            CorrelationId = CorrelationId.NewId(),
            Timestamp = DateTimeOffset.UtcNow,
            ProducerId = new OperatorId("diagnostics"),
            EventType = eventType,
            Payload = new Dictionary<string, object> { ["detail"] = detail }
        }, CancellationToken.None);

    /// <summary>
    /// The most recent event with the correlation id, or null. A command's event names its
    /// pipeline trace by the same id, given as the record's domain.
    /// </summary>
    public DiagnosticEventRecord? GetRecord(string correlationId)
    {
        var found = RecentEvents.LastOrDefault(e => string.Equals(e.CorrelationId.ToString(), correlationId, StringComparison.OrdinalIgnoreCase));
        return found is null ? null
            : new DiagnosticEventRecord(found, found.EventType == Rensadex.DigitalTwin.CommandExecutedEvent.EventType ? found.CorrelationId.ToString() : null);
    }

    private Task RecordAsync(EventEnvelope domainEvent, CancellationToken cancellationToken)
    {
        _recent.Enqueue(domainEvent);
        // Lossy under contention (an arrival may linger a beat past _capacity until the next
        // enqueue) — acceptable for bounded diagnostic history.
        while (_recent.Count > _capacity && _recent.TryDequeue(out _))
        {
        }

        return Task.CompletedTask;
    }

    public void Dispose() => _subscription.Dispose();
}

/// <summary>A recorded event, with the pipeline trace id it belongs to (its domain) when it is a command's.</summary>
public sealed record DiagnosticEventRecord(EventEnvelope Event, string? Domain);
