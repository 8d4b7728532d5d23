namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The hosts the network discovery contributors probe: the "Discovery:Hosts" setting, a
/// comma-separated list, or this machine when it is not set.
/// </summary>
internal static class DiscoveryHosts
{
    public static IReadOnlyList<string> From(IConfiguration configuration) =>
        (configuration["Discovery:Hosts"] ?? "127.0.0.1").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
