using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DriverPlatformSDK.Models;

/// <summary>
/// A search for drivers: by id, platform, transport, route, required capabilities and category.
/// Null and empty criteria match every driver.
/// </summary>
public sealed record DriverQuery(
    DriverId? DriverId,
    PlatformType? Platform,
    IReadOnlyList<RuntimeTransport> Transports,
    IReadOnlyList<RouteType> Routes,
    DriverCapabilityRequirementCollection Requirements,
    DriverCategory? Category);
