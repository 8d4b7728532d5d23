using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Event payload emitted when a device has been resolved to a concrete driver.
/// </summary>
public sealed record DeviceDriverResolvedEvent(
    DeviceId DeviceId,
    DeviceFingerprint Fingerprint,
    DriverId ResolvedDriverId,
    DateTimeOffset OccurredAt);
