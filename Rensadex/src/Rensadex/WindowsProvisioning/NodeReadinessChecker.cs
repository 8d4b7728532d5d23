using Rensadex.Node.Core.Platform;
using Rensadex.Node.Security.Identity;

namespace Rensadex.WindowsProvisioning;

/// <summary>
/// Whether the node is provisioned to run unattended on Windows: it has its identity and is
/// installed as a Windows service. Whether the service runs and the node starts with the user's
/// session are reported beside. On other systems the Windows checks fail.
/// </summary>
public sealed class NodeReadinessChecker(NodeIdentity identity, IServiceManager serviceManager, IAutoStartProvider autoStart)
{
    public NodeReadinessReport Evaluate()
    {
        var windows = OperatingSystem.IsWindows();
        var checks = new Dictionary<string, bool>
        {
            ["identity"] = identity.NodeId != Guid.Empty,
            ["windows"] = windows,
            ["serviceInstalled"] = windows && serviceManager.IsInstalled(),
            ["serviceRunning"] = windows && serviceManager.IsRunning(),
            ["autoStart"] = windows && autoStart.IsEnabled()
        };
        return new NodeReadinessReport(checks["identity"] && checks["serviceInstalled"], checks);
    }
}

/// <summary>The outcome of <see cref="NodeReadinessChecker.Evaluate"/>, with every check by name.</summary>
public sealed record NodeReadinessReport(bool Ready, IReadOnlyDictionary<string, bool> Checks);
