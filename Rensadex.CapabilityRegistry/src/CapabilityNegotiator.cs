using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Primitives;

namespace Rensadex.CapabilityRegistry;

/// <summary>
/// Negotiates capability agreements between Drivers and Providers.
/// A supported version is compatible when it satisfies the requested version.
/// </summary>
public sealed class CapabilityNegotiator
{
    /// <summary>
    /// Both strings must parse; a malformed version throws rather than returning false.
    /// </summary>
    public bool IsCompatible(string requestedVersion, string supportedVersion)
    {
        var requested  = CapabilityVersion.Parse(requestedVersion);
        var supported  = CapabilityVersion.Parse(supportedVersion);
        // Direction matters: the supported version is checked against the requested one, not the
        // reverse.
        return supported.Satisfies(requested);
    }
}
