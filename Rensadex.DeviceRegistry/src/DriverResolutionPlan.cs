using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>The outcome of resolving a registered device: the chosen driver and every candidate weighed.</summary>
public sealed record DriverResolutionPlan(
    DriverId SelectedDriverId,
    string? SelectedPackageId,
    double Score,
    double Confidence,
    IReadOnlyList<DriverPlanCandidate> Candidates);

/// <summary>One driver weighed for a device: its raw score, its confidence relative to the best, and why it lost.</summary>
public sealed record DriverPlanCandidate(
    DriverId DriverId,
    string? PackageId,
    double Score,
    double Confidence,
    bool IsSelected,
    string? RejectionReason);
