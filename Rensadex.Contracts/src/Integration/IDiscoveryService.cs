/*
 * Streams consumer ids asynchronously until the sequence ends or is cancelled.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Integration;

public interface IDiscoveryService
{
    IAsyncEnumerable<ConsumerId> DiscoverAsync(CancellationToken cancellationToken);
}
