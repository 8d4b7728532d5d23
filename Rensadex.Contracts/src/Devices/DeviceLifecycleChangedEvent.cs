/*
 * Immutable event pairing a device's identity with its previous and new lifecycle states and the
 * time of change.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public sealed record DeviceLifecycleChangedEvent(
    DeviceId DeviceId,
    DeviceFingerprint Fingerprint,
    DeviceLifecycle PreviousLifecycle,
    DeviceLifecycle NewLifecycle,
    DateTimeOffset OccurredAt);
