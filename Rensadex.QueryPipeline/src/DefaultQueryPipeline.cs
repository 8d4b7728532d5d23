using Rensadex.Contracts.Core;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Services;

namespace Rensadex.QueryPipeline;

/// <summary>
/// Stateless apart from its two injected services; each call validates the envelope, optionally
/// rebuilds, then reads.
/// </summary>
public sealed class DefaultQueryPipeline : IQueryPipeline
{
    /// <summary>
    /// Public so callers and registrations can refer to the same projection this pipeline rebuilds.
    /// </summary>
    public const string DigitalTwinProjectionName = "digital-twin";

    private const string _sessionIdParameterKey = "sessionId";

    private readonly IDigitalTwin _digitalTwin;
    private readonly IProjectionEngine _projectionEngine;
    private readonly ICapabilityRegistry? _capabilityRegistry;

    public DefaultQueryPipeline(IDigitalTwin digitalTwin, IProjectionEngine projectionEngine, ICapabilityRegistry? capabilityRegistry = null)
    {
        ArgumentNullException.ThrowIfNull(digitalTwin);
        ArgumentNullException.ThrowIfNull(projectionEngine);

        _digitalTwin = digitalTwin;
        _projectionEngine = projectionEngine;
        _capabilityRegistry = capabilityRegistry;
    }

    /// <summary>
    /// Answers with the capability's definition from the capability catalog, versioned by the
    /// definition's version; a capability the catalog lacks (or no catalog) is not found.
    /// </summary>
    public async Task<CapabilityQueryResult> ExecuteQueryAsync(CapabilityQuery query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        var definition = _capabilityRegistry is null
            ? null
            : await _capabilityRegistry.GetDefinitionAsync(query.Capability, cancellationToken).ConfigureAwait(false);
        return definition is null
            ? new CapabilityQueryResult(false, null, null, QueryFailureKind.NotFound, $"Capability '{query.Capability}' is not in the capability catalog.")
            : new CapabilityQueryResult(true, definition, definition.Version, QueryFailureKind.None, null);
    }

    public async Task<Object> ProcessAsync(QueryEnvelope query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Every query addresses a firm external resource of a known consumer —
        // there is no whole-firm query shape.
        if (query.ConsumerId is null || query.ResourceTarget is null)
        {
            throw new ArgumentException(
                $"Query '{query.QueryType}' must specify both a Consumer and a resource target.", nameof(query));
        }

        // A HISTORICAL query rebuilds the digital-twin projection from the
        // stream's recorded history before reading, so past state is a
        // projection-of-history rather than whatever mutable in-memory twin
        // instance happens to be referenced at read time.
        if (query.Consistency == ConsistencyLevel.HISTORICAL)
        {
            // The value must be present and already typed as SessionId; a session id passed as a
            // string or Guid fails here just like a missing key.
            if (!query.Parameters.TryGetValue(_sessionIdParameterKey, out Object? sessionValue)
                || sessionValue is not SessionId sessionId)
            {
                throw new ArgumentException(
                    $"Historical query '{query.QueryType}' must carry a '{_sessionIdParameterKey}' parameter to rebuild its projection from.",
                    nameof(query));
            }

            // Rebuild must finish before the read below, otherwise the twin would still hold its
            // pre-rebuild state.
            await _projectionEngine.RebuildAsync(DigitalTwinProjectionName, sessionId, cancellationToken)
                .ConfigureAwait(false);
        }

        return await _digitalTwin
            .GetResourceStateAsync(query.ConsumerId.Value, query.ResourceTarget, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the resource through <see cref="ProcessAsync"/> at eventual consistency. A resource the
    /// twin has never seen (version zero) is a NotFound failure.
    /// </summary>
    public async Task<QueryReceipt> QueryResourceAsync(ConsumerId consumerId, string resourceTarget, CancellationToken cancellationToken)
    {
        var query = new QueryEnvelope
        {
            CorrelationId = CorrelationId.NewId(),
            Timestamp = DateTimeOffset.UtcNow,
            ProducerId = new OperatorId("query-pipeline"),
            QueryType = "GetResourceState",
            ConsumerId = consumerId,
            ResourceTarget = resourceTarget,
            Parameters = new Dictionary<string, object>(),
            Consistency = ConsistencyLevel.Eventual
        };
        var value = await ProcessAsync(query, cancellationToken).ConfigureAwait(false);
        var version = await _digitalTwin.GetResourceVersionAsync(consumerId, resourceTarget, cancellationToken).ConfigureAwait(false);
        return version == 0
            ? new QueryReceipt(query.CorrelationId.Value, false, null, 0, "NotFound", $"The twin holds no state for '{resourceTarget}' on consumer '{consumerId}'.")
            : new QueryReceipt(query.CorrelationId.Value, true, value, version, null, null);
    }
}
