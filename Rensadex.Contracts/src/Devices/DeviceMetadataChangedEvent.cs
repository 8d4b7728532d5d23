/*
 * Immutable event carrying a device's identity, its metadata and the time that metadata changed.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public sealed record DeviceMetadataChangedEvent(
    DeviceId DeviceId,
    DeviceFingerprint Fingerprint,
    DeviceMetadata Metadata,
    DateTimeOffset OccurredAt);
