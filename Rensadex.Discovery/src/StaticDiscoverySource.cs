/*
 * Discovery source that replays a fixed, caller-supplied collection of consumer ids in its
 * enumeration order, checking for cancellation before each one.
 */
using System.Runtime.CompilerServices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Discovery;

public sealed class StaticDiscoverySource(IReadOnlyCollection<ConsumerId> consumerIds) : IDiscoverySource
{
    private readonly IReadOnlyCollection<ConsumerId> _consumerIds = consumerIds ?? throw new ArgumentNullException(nameof(consumerIds));

    public async IAsyncEnumerable<ConsumerId> DiscoverAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var consumerId in _consumerIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return consumerId;
            // Makes the rest of the loop resume asynchronously, so enumerating a long list never
            // runs entirely synchronously.
            await Task.Yield();
        }
    }
}
