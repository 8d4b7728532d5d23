using System.Runtime.CompilerServices;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.IntentPort;

/// <summary>
/// Keeps appended events in memory, in append order, for the life of the process; events
/// without a session are kept but never read back by session.
/// </summary>
public sealed class SimpleInMemoryEventStore : IEventStore
{
    private readonly List<EventEnvelope> _events = [];
    private readonly Lock _lock = new();

    public Task AppendAsync(EventEnvelope domainEvent, CancellationToken cancellationToken)
    {
        using (_lock.EnterScope())
            _events.Add(domainEvent);
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<EventEnvelope> ReadBySessionAsync(SessionId sessionId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        EventEnvelope[] matching;
        using (_lock.EnterScope())
            matching = _events.Where(e => e.SessionId == sessionId).ToArray();

        foreach (var domainEvent in matching)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return domainEvent;
        }

        await Task.CompletedTask;
    }
}
