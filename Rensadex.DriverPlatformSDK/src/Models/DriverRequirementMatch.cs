using Rensadex.Contracts.Primitives;
using Rensadex.SolutionSDK;

namespace Rensadex.DriverPlatformSDK.Models;

/// <summary>
/// Whether one driver a solution requires fits a device: by identity (vendor or model rule) and by
/// version (the solution meets the driver's minimum runtime version).
/// </summary>
public sealed record DriverRequirementMatch(
    RequirementId RequirementId,
    DriverId DriverId,
    DeviceId CanonicalDeviceId,
    SolutionId SolutionId,
    bool IdentityMatch,
    bool VersionMatch,
    bool Valid,
    string Reason);
