using Rensadex.Node.Core.Lifecycle;

namespace Rensadex.Node.Core.Status;

/// <summary>
/// Immutable snapshot of the current node operational status. Equatable by value.
/// Returned by <c>GET /api/node/status</c>.
/// </summary>
/// <param name="State">Current node state.</param>
/// <param name="NodeId">Configured node identifier.</param>
/// <param name="OrganizationId">Configured organization identifier.</param>
/// <param name="Version">Node application version string.</param>
/// <param name="Environment">Deployment environment (e.g. <c>"production"</c>, <c>"staging"</c>).</param>
/// <param name="MachineName">Host machine name.</param>
/// <param name="Uptime">Elapsed time since the start time supplied to <see cref="NodeStatusProvider"/>.</param>
/// <param name="LastUpdatedAt">UTC timestamp when this snapshot was created.</param>
/// <param name="EquipmentCount">Number of registered equipment devices that are neither offline nor failed.</param>
/// <param name="OperationalEquipment">Count of devices currently in the running lifecycle.</param>
/// <param name="PausedSince">UTC timestamp when the node was paused; <c>null</c> when not paused.</param>
/// <param name="PauseReason">Operator-supplied reason for the current pause; <c>null</c> when not paused.</param>
public sealed record NodeStatus(
    NodeState State,
    string NodeId,
    string? OrganizationId,
    string Version,
    string Environment,
    string MachineName,
    TimeSpan Uptime,
    DateTimeOffset LastUpdatedAt,
    int EquipmentCount,
    int OperationalEquipment,
    DateTimeOffset? PausedSince,
    string? PauseReason)
{
    /// <summary>Creates a minimal <see cref="NodeStatus"/> for use when the provider is unavailable.</summary>
    public static NodeStatus Starting(string nodeId, string version, string environment) =>
        new(
            State: NodeState.Starting,
            NodeId: nodeId,
            OrganizationId: null,
            Version: version,
            Environment: environment,
            MachineName: System.Environment.MachineName,
            Uptime: TimeSpan.Zero,
            LastUpdatedAt: DateTimeOffset.UtcNow,
            EquipmentCount: 0,
            OperationalEquipment: 0,
            PausedSince: null,
            PauseReason: null);
}
