/*
 * Holds the current node state behind a lock, starting at Starting, and changes it only after the
 * transition guard accepts the pair. Transition moves from whatever the state is now, while
 * TryTransition moves only if the state still equals the expected value and returns false
 * otherwise. Both throw when the pair is not allowed. Both raise StateChanged after leaving the
 * lock, so handlers may read State without blocking on it.
 */
namespace Rensadex.Node.Core.Lifecycle;

public sealed class NodeInvalidTransitionException(NodeState from, NodeState to)
    : InvalidOperationException($"Invalid Node state transition: {from} → {to}");

public sealed class NodeStateMachine
{
    private readonly Lock _lock = new();
    private NodeState _state = NodeState.Starting;

    public NodeState State
    {
        get { using var _ = _lock.EnterScope(); return _state; }
    }

    public event EventHandler<NodeStateChangedEventArgs>? StateChanged;

    public void Transition(NodeState to)
    {
        NodeState from;
        using (_lock.EnterScope())
        {
            from = _state;
            NodeTransitionGuard.Validate(from, to);
            _state = to;
        }
        StateChanged?.Invoke(this, new NodeStateChangedEventArgs(from, to));
    }

    /// <summary>
    /// Attempts the transition only if the current state matches <paramref name="expected"/>.
    /// Returns false without throwing if the state changed between check and transition (race-safe).
    /// </summary>
    public bool TryTransition(NodeState expected, NodeState to)
    {
        NodeState from;
        using (_lock.EnterScope())
        {
            // A mismatch returns false before validation, so the guard throws only when the state
            // matched but the pair is not allowed.
            if (_state != expected) return false;
            NodeTransitionGuard.Validate(_state, to);
            from = _state;
            _state = to;
        }
        StateChanged?.Invoke(this, new NodeStateChangedEventArgs(from, to));
        return true;
    }
}

public sealed class NodeStateChangedEventArgs(NodeState from, NodeState to) : EventArgs
{
    public NodeState From { get; } = from;
    public NodeState To { get; } = to;
}
