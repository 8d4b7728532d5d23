/*
 * Immutable records for three device events (ignored, unignored and profile changed), each
 * carrying the device id, fingerprint and occurrence time.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public sealed record DeviceIgnoredEvent(
    DeviceId DeviceId,
    DeviceFingerprint Fingerprint,
    DateTimeOffset OccurredAt);

public sealed record DeviceUnignoredEvent(
    DeviceId DeviceId,
    DeviceFingerprint Fingerprint,
    DateTimeOffset OccurredAt);

/// <summary>
/// Also carries the profile value after the change.
/// </summary>
public sealed record DeviceProfileChangedEvent(
    DeviceId DeviceId,
    DeviceFingerprint Fingerprint,
    DeviceProfile NewProfile,
    DateTimeOffset OccurredAt);
