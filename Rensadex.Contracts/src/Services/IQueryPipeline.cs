using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Services;

/// <summary>
/// Answers a query; the result type is up to the query.
/// </summary>
public interface IQueryPipeline
{
    Task<object> ProcessAsync(QueryEnvelope query, CancellationToken cancellationToken);

    /// <summary>Reads a consumer's resource and reports it on a receipt with its version.</summary>
    Task<QueryReceipt> QueryResourceAsync(ConsumerId consumerId, string resourceTarget, CancellationToken cancellationToken);

    /// <summary>What the node knows about one capability.</summary>
    Task<CapabilityQueryResult> ExecuteQueryAsync(CapabilityQuery query, CancellationToken cancellationToken);
}
