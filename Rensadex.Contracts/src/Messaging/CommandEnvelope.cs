using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Messaging;

/// <summary>
/// Represents a request from a consumer to perform an action on a capability.
/// </summary>
public sealed record CommandEnvelope : BaseMessage
{
    /// <summary>Unique identifier for this command.</summary>
    public required CommandId CommandId { get; init; }

    /// <summary>The capability to target.</summary>
    public required CapabilityId CapabilityId { get; init; }

    /// <summary>The version of the capability requirement (SemVer).</summary>
    public required string CapabilityVersion { get; init; }

    /// <summary>The consumer issuing the command.</summary>
    public required ConsumerId ConsumerId { get; init; }

    /// <summary>The specific resource target (e.g. project logic name).</summary>
    public required string ResourceTarget { get; init; }

    /// <summary>Action-specific parameters.</summary>
    public required IReadOnlyDictionary<string, object> Parameters { get; init; }

    /// <summary>The criticality of this command.</summary>
    public required Criticality Criticality { get; init; }

    /// <summary>Key to ensure exactly-once execution semantics.</summary>
    public required string IdempotencyKey { get; init; }

    /// <summary>If true, simulates execution without side effects.</summary>
    public bool IsDryRun { get; init; }

    /// <summary>Associated session identifier, if applicable.</summary>
    public SessionId? SessionId { get; init; }
}
