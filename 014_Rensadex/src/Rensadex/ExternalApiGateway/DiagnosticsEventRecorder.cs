using System.Collections.Concurrent;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;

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
            var snapshot = _recent.ToArray();
            return [.. snapshot];
        }
    }

    /// <summary>
    /// Returns recorded events whose <see cref="EventEnvelope.EventType"/> matches,
    /// in arrival order (oldest first).
    /// </summary>
    public IReadOnlyList<EventEnvelope> RecentEventsOfType(string eventType)
    {
        var matching = new List<EventEnvelope>();
        matching.AddRange(_recent.Where(e => e.EventType == eventType));
        return [.. matching];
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
