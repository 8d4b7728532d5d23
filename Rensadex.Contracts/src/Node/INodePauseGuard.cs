namespace Rensadex.Contracts.Node;

/// <summary>
///     Exception thrown when an operation is attempted while the node is paused.
/// </summary>
public sealed class NodePausedException(string message) : InvalidOperationException(message);

/// <summary>
///     Provides read-only access to the node's pause state and a guard method to prevent operations during pause.
///     Lets operations check whether the node is paused.
/// </summary>
/// <remarks>
///     This interface is intended to be ACL-friendly and may be implemented by OS-owned services.
///     Consumers should not attempt to pause/resume via this interface; use SignalR RPC instead.
/// </remarks>
public interface INodePauseGuard
{
    /// <summary>Gets a value indicating whether the node is currently paused.</summary>
    bool IsPaused { get; }

    /// <summary>
    ///     Throws <see cref="NodePausedException"/> if the node is paused.
    /// </summary>
    /// <param name="operation">The name of the operation being attempted, for diagnostics.</param>
    /// <remarks>The operation name identifies which call was refused while paused.</remarks>
    void ThrowIfPaused(string operation);
}

/// <summary>
///     Default instance that allows all operations (node is never paused).
/// </summary>
public sealed class NullNodePauseGuard : INodePauseGuard
{
    /// <summary>
    /// The guard holds no state, so a single shared instance can be reused by every caller.
    /// </summary>
    public static readonly NullNodePauseGuard Instance = new();
    /// <summary>
    /// This is always false, so code that depends on the guard never observes a paused node.
    /// </summary>
    public bool IsPaused => false;

    /// <summary>
    /// The method is intentionally empty and never throws, so guarded operations always proceed
    /// regardless of the operation name.
    /// </summary>
    public void ThrowIfPaused(string operation)
    {
    }
}
