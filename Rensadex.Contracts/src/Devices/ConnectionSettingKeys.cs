namespace Rensadex.Contracts.Devices;

/// <summary>The names of the values in <see cref="ConnectionSettings"/>.</summary>
public static class ConnectionSettingKeys
{
    /// <summary>Where the driver connects: "host:port", or a URL.</summary>
    public const string TargetEndpoint = "targetEndpoint";
}
