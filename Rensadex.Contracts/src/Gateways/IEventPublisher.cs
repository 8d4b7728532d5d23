/*
 * Publishes an event envelope outward, asynchronously and cancellably.
 */
using Rensadex.Contracts.Messaging;

namespace Rensadex.Contracts.Gateways;

public interface IEventPublisher
{
    Task PublishExternalAsync(EventEnvelope domainEvent, CancellationToken cancellationToken);
}
