using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

// NOTE: Driver implementations themselves (Behaviors) are deliberately declared in SDK code,
// not here. Contracts only describe the *metadata and manifest* of a driver because the registry
// and resolver need to load many drivers without instantiating them. This file covers the
// manifest, match rules, and resolution policy.

/// <summary>
/// Describes a driver: identity, version, and the rules that map a discovered device
/// to this driver.
/// </summary>
public sealed record DriverManifest(
    DriverId DriverId,
    string Version,
    string? MinimumRuntimeVersion,
    int Priority,
    DriverCategory Category,
    IReadOnlyList<DriverMatchRule> VendorRules,
    IReadOnlyList<DriverMatchRule> ModelRules,
    IReadOnlyList<DriverMatchRule> ProtocolRules,
    IReadOnlyList<ConnectionType> ConnectionTypes,
    bool RequiresConfiguration,
    IReadOnlyList<string> Capabilities)
{
    /// <summary>The package the driver ships in, when its manifest names one.</summary>
    public string? PackageId { get; init; }

    /// <summary>Whether the manifest claims any devices by vendor, model or protocol.</summary>
    public bool HasClaims => VendorRules.Count + ModelRules.Count + ProtocolRules.Count > 0;

    /// <summary>
    /// Every vendor, model and protocol string becomes an Exact rule. Prefix, Contains or Wildcard
    /// rules need the full constructor. A null capabilities list becomes an empty array.
    /// </summary>
    public static DriverManifest Simple(
        DriverId driverId,
        string version,
        DriverCategory category,
        IReadOnlyList<string> vendors,
        IReadOnlyList<string> models,
        IReadOnlyList<string> protocols,
        IReadOnlyList<ConnectionType> connectionTypes,
        bool requiresConfiguration = true,
        int priority = 0,
        IReadOnlyList<string>? capabilities = null,
        string? minimumRuntimeVersion = null)
        => new(
            DriverId: driverId,
            Version: version,
            MinimumRuntimeVersion: minimumRuntimeVersion,
            Priority: priority,
            Category: category,
            VendorRules: vendors.Select(v => DriverMatchRule.Exact(v)).ToList(),
            ModelRules: models.Select(m => DriverMatchRule.Exact(m)).ToList(),
            ProtocolRules: protocols.Select(p => DriverMatchRule.Exact(p)).ToList(),
            ConnectionTypes: connectionTypes,
            RequiresConfiguration: requiresConfiguration,
            Capabilities: capabilities ?? Array.Empty<string>());
}

/// <summary>
/// Pattern is ignored for Wildcard rules, which match every candidate, null included.
/// </summary>
public sealed record DriverMatchRule(DriverMatchKind Kind, string Pattern)
{
    public static DriverMatchRule Exact(string pattern) => new(DriverMatchKind.Exact, pattern);
    public static DriverMatchRule Prefix(string pattern) => new(DriverMatchKind.Prefix, pattern);
    public static DriverMatchRule Contains(string pattern) => new(DriverMatchKind.Contains, pattern);
    public static DriverMatchRule Wildcard() => new(DriverMatchKind.Wildcard, "*");

    public bool IsMatch(string? candidate)
    {
        // A null candidate matches only a Wildcard rule, so a token missing a field can still
        // reach drivers that accept anything.
        if (candidate is null)
            return Kind == DriverMatchKind.Wildcard;

        // All comparisons ignore case with ordinal rules, so the result does not depend on the
        // current culture. An unknown Kind never matches.
        return Kind switch
        {
            DriverMatchKind.Exact => string.Equals(Pattern, candidate, StringComparison.OrdinalIgnoreCase),
            DriverMatchKind.Prefix => candidate.StartsWith(Pattern, StringComparison.OrdinalIgnoreCase),
            DriverMatchKind.Contains => candidate.Contains(Pattern, StringComparison.OrdinalIgnoreCase),
            DriverMatchKind.Wildcard => true,
            _ => false
        };
    }
}

/// <summary>
/// Tunable policy for the DriverResolver. Lives here (not in the SDK) so that product
/// configuration can persist and version it without depending on the resolver implementation.
/// </summary>
public sealed record DriverResolutionPolicy
{
    /// <summary>
    /// The four weights sum to 1.0, so a driver that matches on vendor, model, protocol and
    /// connection type scores 1.0. For example, vendor plus model alone gives 0.40 + 0.35 = 0.75.
    /// </summary>
    public double VendorMatchWeight { get; init; } = 0.40;
    public double ModelMatchWeight { get; init; } = 0.35;
    public double ProtocolMatchWeight { get; init; } = 0.15;
    public double ConnectionTypeMatchWeight { get; init; } = 0.10;

    /// Drivers scoring below this threshold are never considered, even as a fallback.
    public double MinimumConfidence { get; init; } = 0.50;

    /// When two drivers tie within this delta, the higher Priority wins, otherwise DriverId lexicographic order.
    public double TiebreakerThreshold { get; init; } = 0.05;

    /// Hard switch for drivers that want to opt out of being chosen via the generic fallback rules.
    public bool AllowNegativePriorityFallback { get; init; } = false;

    /// <summary>
    /// Each access returns a new instance. Records are immutable, so callers can use 'with' to
    /// adjust a copy.
    /// </summary>
    public static DriverResolutionPolicy Default => new();
    /// <summary>
    /// Identical to Default except that negative-priority fallback is allowed.
    /// </summary>
    public static DriverResolutionPolicy Development => new() { AllowNegativePriorityFallback = true };
}
