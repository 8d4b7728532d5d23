using Rensadex.ConflictManager.Classification;

namespace Rensadex.ConflictManager;

/// <summary>
/// A producer's claim on a resource: "read" claims share it, any other claim type holds it alone, and an
/// "ownership" claim holds it against reads too.
/// </summary>
public sealed record ClaimSpec
{
    public required string ProducerId { get; init; }

    public required string ResourceId { get; init; }

    public required string ClaimType { get; init; }

    public PriorityClass PriorityClass { get; init; } = PriorityClass.Normal;

    public bool IsRead => string.Equals(ClaimType, "read", StringComparison.OrdinalIgnoreCase);

    public bool IsOwnership => string.Equals(ClaimType, "ownership", StringComparison.OrdinalIgnoreCase);
}
