/*
 * Keeps a single volatile pause flag that Pause and Resume set and ThrowIfPaused checks, throwing
 * NodePausedException with the blocked operation's name.
 */
using Rensadex.Contracts.Node;

namespace Rensadex.Node.Core.Coordination;

/// <summary>
/// The single enforcement point for pause state.
/// </summary>
public sealed class NodePauseGuard : INodePauseGuard
{
    private volatile bool _paused;

    public bool IsPaused => _paused;

    public void Pause() => _paused = true;

    public void Resume() => _paused = false;

    public void ThrowIfPaused(string operation)
    {
        if (_paused)
            throw new NodePausedException($"Node is paused — {operation} is blocked. Resume the Node to continue.");
    }
}
