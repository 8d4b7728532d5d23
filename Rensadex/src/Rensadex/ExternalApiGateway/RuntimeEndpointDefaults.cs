namespace Rensadex.ExternalApiGateway;

/// <summary>Where the node's local API listens unless told otherwise.</summary>
public static class RuntimeEndpointDefaults
{
    public const string DefaultBaseUrl = "http://localhost:5000";

    /// <summary>The first address in ASPNETCORE_URLS, or Kestrel's default http://localhost:5000.</summary>
    public static string GetBaseUrl() =>
        Environment.GetEnvironmentVariable("ASPNETCORE_URLS")?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault()
        ?? DefaultBaseUrl;
}
