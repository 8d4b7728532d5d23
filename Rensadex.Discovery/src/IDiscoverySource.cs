/*
 * Contract for a source that streams consumer ids asynchronously, with cancellation.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Discovery;

public interface IDiscoverySource
{
    IAsyncEnumerable<ConsumerId> DiscoverAsync(CancellationToken cancellationToken);
}
