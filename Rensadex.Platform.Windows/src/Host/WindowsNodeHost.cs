/*
 * Implements the node host by handing start, stop and status to the injected service manager.
 * Restart does not use the manager. It schedules the process to exit with code 1 after half a
 * second and returns immediately.
 */
using Rensadex.Node.Core.Platform;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Rensadex.Platform.Windows.Host;

public sealed class WindowsNodeHost : INodeHost
{
    private readonly IServiceManager _serviceManager;

    public WindowsNodeHost(IServiceManager serviceManager)
    {
        _serviceManager = serviceManager;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        return _serviceManager.StartServiceAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        return _serviceManager.StopServiceAsync(cancellationToken);
    }

    public Task RestartAsync(CancellationToken cancellationToken = default)
    {
        // Runs detached with CancellationToken.None and ignores the caller's token, so a requested
        // restart cannot be cancelled and the returned task completes before the exit happens.
        _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            Environment.Exit(1);
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    public NodeHostStatus GetStatus()
    {
        return _serviceManager.IsRunning()
            ? NodeHostStatus.Running
            : NodeHostStatus.Stopped;
    }
}
