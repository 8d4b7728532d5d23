using Rensadex.Contracts.Messaging;

namespace Rensadex.Contracts.Services;

/// <summary>
/// Answers a query; the result type is up to the query.
/// </summary>
public interface IQueryPipeline
{
    Task<object> ProcessAsync(QueryEnvelope query, CancellationToken cancellationToken);

    /// <summary>What the node knows about one capability.</summary>
    Task<CapabilityQueryResult> ExecuteQueryAsync(CapabilityQuery query, CancellationToken cancellationToken);
}
