/*
 * Merges consumer ids from several discovery sources into one async stream, draining each source
 * in collection order before starting the next. Repeated ids are dropped. When a bus is given,
 * each first-seen id is published as an event before it is yielded.
 */
using System.Runtime.CompilerServices;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Integration;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Discovery;

public sealed class CompositeDiscoveryService(
    IReadOnlyCollection<IDiscoverySource> sources,
    IEventBus? eventBus = null,
    OperatorId? producerId = null) : IDiscoveryService
{
    private readonly IReadOnlyCollection<IDiscoverySource> _sources = sources ?? throw new ArgumentNullException(nameof(sources));
    private readonly IEventBus? _eventBus = eventBus;
    private readonly OperatorId _producerId = producerId ?? new OperatorId("rensadex.discovery");

    public async IAsyncEnumerable<ConsumerId> DiscoverAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Created fresh for each enumeration, so enumerating again yields and publishes the same
        // ids a second time.
        var seen = new HashSet<ConsumerId>();
        // Shared by every event published during this one enumeration.
        var correlationId = CorrelationId.NewId();

        foreach (var source in _sources)
        {
            await foreach (var consumerId in source.DiscoverAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!seen.Add(consumerId))
                {
                    continue;
                }

                if (_eventBus is not null)
                {
                    await _eventBus.PublishAsync(
                        ConsumerDiscoveredEvent.Create(consumerId, _producerId, correlationId),
                        cancellationToken).ConfigureAwait(false);
                }

                yield return consumerId;
            }
        }
    }
}
