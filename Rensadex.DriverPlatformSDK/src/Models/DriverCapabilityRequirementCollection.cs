using Rensadex.Contracts.Primitives;

namespace Rensadex.DriverPlatformSDK.Models;

/// <summary>
/// Capabilities a driver must offer. A requirement is met by the capability itself or by any
/// capability of its family ("mixer" is met by "mixer.channel.fader").
/// </summary>
public sealed record DriverCapabilityRequirementCollection(IReadOnlyList<CapabilityId> Capabilities)
{
    /// <summary>How many of the requirements the offered capabilities meet.</summary>
    public int CountMetBy(IReadOnlyList<string> offered) =>
        Capabilities.Count(required => offered.Any(capability =>
            capability.Equals(required.Value, StringComparison.OrdinalIgnoreCase)
            || capability.StartsWith(required.Value + ".", StringComparison.OrdinalIgnoreCase)));
}
