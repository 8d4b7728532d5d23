/*
 * Appends event envelopes and reads them back as an asynchronous stream for one session id.
 */
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Events;

public interface IEventStore
{
    Task AppendAsync(EventEnvelope domainEvent, CancellationToken cancellationToken);

    IAsyncEnumerable<EventEnvelope> ReadBySessionAsync(SessionId sessionId, CancellationToken cancellationToken);
}
