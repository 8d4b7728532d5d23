/*
 * Publishes event envelopes and registers async handlers; each Subscribe call returns an
 * IDisposable for that subscription.
 */
using Rensadex.Contracts.Messaging;

namespace Rensadex.Contracts.Events;

public interface IEventBus
{
    ValueTask PublishAsync(EventEnvelope domainEvent, CancellationToken cancellationToken);

    IDisposable Subscribe(Func<EventEnvelope, CancellationToken, Task> handler);
}
