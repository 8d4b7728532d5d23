using System.Collections.Concurrent;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;

namespace Rensadex.EventBus;

/// <summary>
/// Delivers each published event to every current subscriber, in subscription order, before
/// PublishAsync completes. A handler that throws does not keep the others from the event.
/// </summary>
public sealed class InProcessEventBus(ILogger<InProcessEventBus>? logger = null) : IEventBus
{
    private readonly ConcurrentDictionary<long, Func<EventEnvelope, CancellationToken, Task>> _handlers = new();
    private long _nextId;

    public async ValueTask PublishAsync(EventEnvelope domainEvent, CancellationToken cancellationToken)
    {
        foreach (var handler in _handlers.OrderBy(h => h.Key).Select(h => h.Value))
        {
            try
            {
                await handler(domainEvent, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Event handler failed for {EventType}", domainEvent.EventType);
            }
        }
    }

    public IDisposable Subscribe(Func<EventEnvelope, CancellationToken, Task> handler)
    {
        var id = Interlocked.Increment(ref _nextId);
        _handlers[id] = handler;
        return new Subscription(() => _handlers.TryRemove(id, out _));
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
