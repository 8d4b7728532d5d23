using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Services;

/// <summary>A read of what the node knows about one capability.</summary>
public sealed record CapabilityQuery
{
    public required CapabilityId Capability { get; init; }

    public IReadOnlyDictionary<PayloadKey, PayloadValue> Payload { get; init; } = EmptyPayload.Instance;

    public string? CorrelationId { get; init; }
}

/// <summary>Why a capability query found nothing.</summary>
public enum QueryFailureKind
{
    None,
    NotFound
}

/// <summary>
/// The answer to a <see cref="CapabilityQuery"/>: the capability's projection and its version, or
/// why there is none.
/// </summary>
public sealed record CapabilityQueryResult(bool IsSuccess, object? Projection, CapabilityVersion? Revision, QueryFailureKind Kind, string? FailureDetail);
