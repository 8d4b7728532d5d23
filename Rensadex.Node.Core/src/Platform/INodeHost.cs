/*
 * Abstracts starting, stopping and restarting the process that hosts the node, and reports whether
 * it runs.
 */
namespace Rensadex.Node.Core.Platform;

public interface INodeHost
{
    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    Task RestartAsync(CancellationToken cancellationToken = default);

    NodeHostStatus GetStatus();
}

public enum NodeHostStatus { Running, Stopped, Unknown }
