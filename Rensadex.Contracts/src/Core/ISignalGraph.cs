using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Core;

/// <summary>Signal routes between a consumer's resources.</summary>
public interface ISignalGraph
{
    void AddRoute(ConsumerId consumerId, string sourceResourceTarget, string destinationResourceTarget);

    /// <summary>Every resource reachable downstream of the source.</summary>
    Task<IReadOnlyCollection<string>> GetDownstreamRoutesAsync(ConsumerId consumerId, string sourceResourceTarget, CancellationToken cancellationToken);
}
