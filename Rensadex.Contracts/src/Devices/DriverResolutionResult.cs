using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Result of attempting to resolve a device to a driver.
/// Explainable: the trace shows WHY this driver was chosen.
/// </summary>
public sealed record DriverResolutionResult(
    DeviceId DeviceId,
    bool Resolved,
    DriverId? DriverId,
    double Confidence,
    string? ResolutionReason,
    bool RequiresConfiguration,
    IReadOnlyList<DriverResolutionCandidate> Trace,
    DateTimeOffset ResolvedAt);

/// <summary>
/// A candidate evaluated during resolution, with score and elimination reason.
/// </summary>
public sealed record DriverResolutionCandidate(
    DriverId DriverId,
    double Score,
    bool VendorMatch,
    bool ModelMatch,
    bool ProtocolMatch,
    bool ConnectionTypeMatch,
    string? MatchedVendorRule,
    string? MatchedModelRule,
    bool Eliminated,
    string? EliminationReason);
