using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// A previously lost device has been re-detected and reconnected.
/// </summary>
public sealed record DeviceReconnectedEvent(
    DeviceId DeviceId,
    DeviceFingerprint Fingerprint,
    DateTimeOffset OccurredAt);
