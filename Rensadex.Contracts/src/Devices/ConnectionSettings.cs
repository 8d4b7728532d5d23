namespace Rensadex.Contracts.Devices;

/// <summary>The values a driver factory needs to connect to a device, by <see cref="ConnectionSettingKeys"/> name.</summary>
public readonly record struct ConnectionSettings(IReadOnlyDictionary<string, string> Values)
{
    public string? TargetEndpoint => Values.GetValueOrDefault(ConnectionSettingKeys.TargetEndpoint);
}
