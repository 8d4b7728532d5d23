using Rensadex.Node.Security.Identity;

namespace Rensadex.Node.Security.Manifest;

public sealed class NodeManifestBuilder
{
    /// <summary>
    /// Any OS other than Windows, macOS or Linux is reported as "unknown".
    /// </summary>
    public static string CurrentPlatform =>
        OperatingSystem.IsWindows() ? "windows" :
        OperatingSystem.IsMacOS() ? "macos" :
        OperatingSystem.IsLinux() ? "linux" : "unknown";

    /// <summary>
    /// Builds the registration manifest from the node identity, the current platform and the
    /// given drivers, capabilities, protocols and discovery providers.
    /// </summary>
    public NodeManifest Build(
        NodeIdentity identity,
        IReadOnlyList<string> drivers,
        IReadOnlyList<string> capabilities,
        IReadOnlyList<string> protocols,
        IReadOnlyList<string> discoveryProviders,
        bool execution = true,
        bool telemetry = false) =>
        new(
            NodeId: identity.NodeId,
            Platform: CurrentPlatform,
            Version: identity.Version,
            Drivers: drivers,
            Capabilities: capabilities,
            Protocols: protocols,
            DiscoveryProviders: discoveryProviders,
            Execution: execution,
            Telemetry: telemetry);
}
