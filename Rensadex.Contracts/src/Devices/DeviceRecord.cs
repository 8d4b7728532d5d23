using Rensadex.Contracts.Primitives;
using System;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Represents a stable view of a registered device on this node.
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

    /// <summary>The driver type of the resolved driver id "type-provider", e.g. "x32" of "x32-osc".</summary>
    public string? SuggestedDriverType => ResolvedDriverId?.Value.Split('-', 2)[0];

    /// <summary>The provider of the resolved driver id "type-provider", e.g. "osc" of "x32-osc".</summary>
    public string? SuggestedProvider => ResolvedDriverId?.Value.Split('-', 2) is [_, var provider] ? provider : null;

    /// <summary>The connection type discovery reported, when it names a known one.</summary>
    public IReadOnlyList<ConnectionCandidate> ConnectionCandidates =>
        Enum.TryParse<ConnectionType>(Discovery.Metadata.Get(DeviceMetadata.Keys.ConnectionType), true, out var type)
            ? [new ConnectionCandidate(type)]
            : [];

    /// <summary>The endpoint discovery found the device at ("ip:port"), for a driver factory; null without an address.</summary>
    public ConnectionSettings? SuggestedFactoryConnectionSettings =>
        Discovery.Metadata.Get(DeviceMetadata.Keys.IpAddress) is { Length: > 0 } ip
            ? new ConnectionSettings(new Dictionary<string, string>
            {
                [ConnectionSettingKeys.TargetEndpoint] = Discovery.Metadata.Get(DeviceMetadata.Keys.Port) is { Length: > 0 } port ? $"{ip}:{port}" : ip
            })
            : null;
}
