using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Messaging;

/// <summary>
/// Represents a read-only request for system state or capability status.
/// </summary>
public sealed record QueryEnvelope : BaseMessage
{
    /// <summary>The type of state or capability information requested.</summary>
    public required string QueryType { get; init; }

    /// <summary>The consumer issuing the query.</summary>
    public ConsumerId? ConsumerId { get; init; }

    /// <summary>Optional: The specific resource target.</summary>
    public string? ResourceTarget { get; init; }

    /// <summary>Query-specific parameters or filters.</summary>
    public required IReadOnlyDictionary<string, object> Parameters { get; init; }

    /// <summary>The desired consistency level for the query result.</summary>
    public required ConsistencyLevel Consistency { get; init; }
}
