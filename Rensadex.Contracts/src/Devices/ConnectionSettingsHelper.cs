namespace Rensadex.Contracts.Devices;

/// <summary>Reads <see cref="ConnectionSettings"/> that may be absent.</summary>
public static class ConnectionSettingsHelper
{
    /// <summary>Null when there are no settings or no value under the key.</summary>
    public static string? GetString(ConnectionSettings? settings, string key) =>
        settings?.Values.GetValueOrDefault(key);
}
