using Rensadex.Contracts.Primitives;
using System;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Represents a stable view of a registered device in the microfluidic ecosystem.
/// </summary>
public sealed record DeviceRecord(
    DeviceId Id,
    DeviceFingerprint Fingerprint,
    DiscoveredDevice Discovery,
    DeviceProfile Profile,
    DeviceState State,
    DriverId? ResolvedDriverId)
{
    /// <summary>
    /// Human-readable name for the device instance: the friendly name followed by the manufacturer and model if a friendly name is set, otherwise the manufacturer and model.
    /// </summary>
    public string DisplayName
    {
        get
        {
            var baseName = $"{Discovery.Manufacturer} {Discovery.Model}".Trim();
            // Trim keeps an empty manufacturer or model from leaving a stray space; a null or
            // empty friendly name falls back to baseName, e.g. "Pump" with "Acme X1" gives "Pump
            // (Acme X1)".
            return Profile?.FriendlyName is { Length: > 0 } name ? $"{name} ({baseName})" : baseName;
        }
    }
}
