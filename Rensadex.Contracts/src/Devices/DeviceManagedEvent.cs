using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// A device has been successfully connected and is now under Rensadex management.
/// </summary>
public sealed record DeviceManagedEvent(
    DeviceId DeviceId,
    DeviceFingerprint Fingerprint,
    DeviceProfile Profile,
    DateTimeOffset OccurredAt);
