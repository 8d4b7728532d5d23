using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// A previously detected device is no longer reachable and is considered lost.
/// </summary>
public sealed record DeviceLostEvent(
    DeviceId DeviceId,
    DeviceFingerprint Fingerprint,
    DeviceLifecycle PreviousLifecycle,
    DateTimeOffset OccurredAt);
