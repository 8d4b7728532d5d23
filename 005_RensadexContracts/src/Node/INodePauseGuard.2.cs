namespace Rensadex.Contracts.Node;

/// <summary>
/// Lets operations check whether the node is paused.
/// </summary>
public interface INodePauseGuard
{
    bool IsPaused { get; }

    /// <summary>
    /// The operation name identifies which call was refused while paused.
    /// </summary>
    void ThrowIfPaused(string operation);
}
