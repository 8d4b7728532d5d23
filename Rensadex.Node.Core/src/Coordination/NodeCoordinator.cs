using Rensadex.Contracts.Node;
using Rensadex.Node.Core.Lifecycle;
using Rensadex.Node.Core.Platform;

namespace Rensadex.Node.Core.Coordination;

/// <summary>
/// The single orchestration point for Node Core-wide operational decisions.
/// </summary>
public sealed class NodeCoordinator
{
    private readonly NodeStateMachine _stateMachine;
    private readonly NodePauseGuard _pauseGuard;
    private readonly INodeHost _nodeHost;

    /// <summary>
    /// UTC time of the last pause through this class; null after a resume or before any pause.
    /// </summary>
    public DateTimeOffset? PausedSince { get; private set; }
    public string? PauseReason { get; private set; }

    public NodeCoordinator(NodeStateMachine stateMachine, NodePauseGuard pauseGuard, INodeHost nodeHost)
    {
        _stateMachine = stateMachine;
        _pauseGuard = pauseGuard;
        _nodeHost = nodeHost;
    }

    /// <summary>
    /// Called after the first successful heartbeat response — Node has fully connected to the Control Plane.
    /// </summary>
    public void MarkOperational()
    {
        // From Starting or Connecting the node passes through the states the transition guard
        // wants on the way; from any other state nothing changes.
        foreach (var (from, to) in new[] { (NodeState.Starting, NodeState.Connecting), (NodeState.Connecting, NodeState.Connected), (NodeState.Connected, NodeState.Operational) })
            _stateMachine.TryTransition(from, to);
    }

    /// <summary>
    /// Called when the heartbeat loop begins connecting (initial startup or after disconnect).
    /// </summary>
    public void MarkConnecting()
    {
        // Best-effort: from a state the guard does not leave for Connecting (already Connecting,
        // Paused, Error) nothing changes.
        try { _stateMachine.TryTransition(_stateMachine.State, NodeState.Connecting); }
        catch (NodeInvalidTransitionException) { }
    }

    /// <summary>
    /// Called when the heartbeat loop has established its first successful connection.
    /// </summary>
    public void MarkConnected()
    {
        // Best-effort, as MarkConnecting: a paused node stays paused.
        try { _stateMachine.TryTransition(_stateMachine.State, NodeState.Connected); }
        catch (NodeInvalidTransitionException) { }
    }

    /// <summary>
    /// Called when a recovery attempt is in progress (e.g. after sustained connection failures).
    /// </summary>
    public void MarkRecovering()
    {
        // Only from Error. From any other state this returns false and nothing changes.
        _stateMachine.TryTransition(NodeState.Error, NodeState.Recovering);
    }

    /// <summary>
    /// Records an unrecoverable error. Best-effort — may fail transition guard if state changed concurrently.
    /// </summary>
    public void MarkError()
    {
        // The guard allows Error only from Starting, Connecting, Connected, Recovering and
        // Updating. From Operational or Paused the move is refused and ignored.
        try { _stateMachine.Transition(NodeState.Error); }
        catch (NodeInvalidTransitionException) { }
    }

    /// <summary>
    /// Pauses Node operations.
    /// </summary>
    public Task PauseAsync(string? reason = null)
    {
        // The state moves first, so a refused pause throws before the pause guard is set. Guard
        // and state then never disagree.
        _stateMachine.Transition(NodeState.Paused);
        _pauseGuard.Pause();
        PausedSince = DateTimeOffset.UtcNow;
        PauseReason = reason;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resumes a paused Node back to operational.
    /// </summary>
    public Task ResumeAsync()
    {
        // The state moves first, so a refused resume leaves the guard still paused.
        _stateMachine.Transition(NodeState.Operational);
        _pauseGuard.Resume();
        PausedSince = null;
        PauseReason = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Transitions to Stopping and delegates restart to the hosting platform.
    /// </summary>
    public async Task RestartAsync(CancellationToken cancellationToken = default)
    {
        // This throws before the host is touched when the current state may not move to Stopping.
        _stateMachine.Transition(NodeState.Stopping);
        // Unlike ShutdownAsync, no move to Stopped follows, so the state stays Stopping.
        await _nodeHost.RestartAsync(cancellationToken);
    }

    /// <summary>
    /// Graceful shutdown: transitions to Stopping, stops the host, transitions to Stopped.
    /// </summary>
    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        _stateMachine.Transition(NodeState.Stopping);
        await _nodeHost.StopAsync(cancellationToken);
        // This runs only once StopAsync completes. If it throws, the state stays Stopping.
        _stateMachine.Transition(NodeState.Stopped);
    }
}
