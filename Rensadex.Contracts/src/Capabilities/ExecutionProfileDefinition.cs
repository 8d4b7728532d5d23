using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Capabilities;

/// <summary>
/// A named execution profile for a device: the capabilities its driver must, may and must not
/// offer.
/// </summary>
public sealed record ExecutionProfileDefinition(string ProfileId, string DisplayName, string Description)
{
    public IReadOnlyList<CapabilityId> RequiredCapabilities { get; init; } = [];
    public IReadOnlyList<CapabilityId> OptionalCapabilities { get; init; } = [];
    public IReadOnlyList<CapabilityId> ForbiddenCapabilities { get; init; } = [];
}
