/*
 * Holds node settings as init-only properties, so they are fixed once the object is built;
 * identity strings default to empty, and the API port defaults to 5000.
 */
namespace Rensadex.Node.Core.Configuration;

public sealed class NodeConfiguration
{
    public string NodeId { get; init; } = string.Empty;

    public string NodeName { get; init; } = string.Empty;

    /// <summary>
    /// OrganizationId and SolutionId have no default and stay null unless set.
    /// </summary>
    public string? OrganizationId { get; init; }

    public string Version { get; init; } = "0.0.0";
    public string Environment { get; init; } = "Production";

    public string PortalUrl { get; init; } = "https://app.portal.example";
    public string ControlPlaneUrl { get; init; } = "https://api.portal.example";

    public int ApiPort { get; init; } = 5000;

    public NodeRole NodeRole { get; init; } = NodeRole.Controller;

    public OperatingMode OperatingMode { get; init; } = OperatingMode.Prod;

    public string? SolutionId { get; init; }
}
