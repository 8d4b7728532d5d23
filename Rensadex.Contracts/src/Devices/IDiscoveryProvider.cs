/*
 * A named source that lists its connection types and streams discovered devices asynchronously.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public interface IDiscoveryProvider
{
    string ProviderName { get; }

    IReadOnlyList<ConnectionType> SupportedConnectionTypes { get; }

    IAsyncEnumerable<DiscoveredDevice> ScanAsync(CancellationToken cancellationToken);
}
