using System.Reflection;

namespace Rensadex.ExternalApiGateway;

/// <summary>The version of the running node, as its assembly carries it.</summary>
public static class NodeVersion
{
    public static string AppVersion { get; } =
        typeof(NodeVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(NodeVersion).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";
}
