using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Whether a device's driver fits an execution profile: the share of the profile's required and
/// optional capabilities it offers (zero when it offers a forbidden one), and what it lacks or
/// must not offer.
/// </summary>
public sealed record ProfileValidation(double CompositeScore, IReadOnlyList<CapabilityId> MissingCapabilities, IReadOnlyList<CapabilityId> ForbiddenCapabilities);

/// <summary>The outcome of selecting an execution profile for a device, and whether its driver is running.</summary>
public sealed record ProfileSelectionResult(bool IsSuccess, ProfileValidation Validation, bool DriverBinaryLoaded);
