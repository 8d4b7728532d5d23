using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Published when a new device is discovered.
/// </summary>
public sealed record DeviceDiscoveredEvent(
    DeviceId DeviceId,
    DeviceFingerprint Fingerprint,
    string Manufacturer,
    string Model,
    DeviceCategory Category,
    string ProviderName,
    DateTimeOffset OccurredAt);
