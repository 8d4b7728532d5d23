/*
 * Keeps the allowed from-to state pairs in a set and throws NodeInvalidTransitionException for any
 * other pair; it checks only and never changes state. Stopped has no outgoing pair, and Stopping
 * leads only to Stopped, so both end the lifecycle. Paused and Updating can be entered only from
 * Operational. Stopping can be reached from Operational, Paused, Recovering or Error.
 */
namespace Rensadex.Node.Core.Lifecycle;

internal static class NodeTransitionGuard
{
    private static readonly HashSet<(NodeState From, NodeState To)> _valid =
    [
        // Startup
        (NodeState.Starting,     NodeState.Connecting),
        (NodeState.Starting,     NodeState.Error),
        // Connection
        (NodeState.Connecting,   NodeState.Connected),
        (NodeState.Connecting,   NodeState.Error),
        (NodeState.Connected,    NodeState.Operational),
        (NodeState.Connected,    NodeState.Connecting),
        (NodeState.Connected,    NodeState.Error),
        // Operational
        (NodeState.Operational,  NodeState.Paused),
        (NodeState.Operational,  NodeState.Recovering),
        (NodeState.Operational,  NodeState.Updating),
        (NodeState.Operational,  NodeState.Stopping),
        (NodeState.Operational,  NodeState.Connecting),
        // Pause / Resume
        (NodeState.Paused,       NodeState.Operational),
        (NodeState.Paused,       NodeState.Stopping),
        // Recovery
        (NodeState.Recovering,   NodeState.Operational),
        (NodeState.Recovering,   NodeState.Error),
        (NodeState.Recovering,   NodeState.Stopping),
        // Update
        (NodeState.Updating,     NodeState.Operational),
        (NodeState.Updating,     NodeState.Error),
        // Shutdown
        (NodeState.Stopping,     NodeState.Stopped),
        // Error recovery
        (NodeState.Error,        NodeState.Recovering),
        (NodeState.Error,        NodeState.Stopping),
    ];

    /// <summary>
    /// The tuple lookup matches both fields: (Operational, Paused) passes, while (Paused, Paused)
    /// throws, so a second pause is refused.
    /// </summary>
    public static void Validate(NodeState from, NodeState to)
    {
        if (!_valid.Contains((from, to)))
            throw new NodeInvalidTransitionException(from, to);
    }
}
