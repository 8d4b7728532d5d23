using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Core;

/// <summary>A lock held on a consumer's resource: by whom, and until when.</summary>
public sealed record ConflictLockStatus(
    ConsumerId ConsumerId,
    string ResourceTarget,
    OperatorId OperatorId,
    OperatorKind OperatorKind,
    DateTimeOffset ExpiresAt);
