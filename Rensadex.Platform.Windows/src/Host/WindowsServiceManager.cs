/*
 * Controls one named Windows service, creating and disposing a ServiceController on every call.
 * Start and stop run synchronously despite returning a Task. Each blocks for up to 30 seconds
 * waiting for the target status and ignores the cancellation token.
 */
using System.ServiceProcess;
using Rensadex.Node.Core.Platform;

namespace Rensadex.Platform.Windows.Host;

public sealed class WindowsServiceManager : IServiceManager
{
    private readonly string _serviceName;

    public WindowsServiceManager(string serviceName)
    {
        _serviceName = serviceName;
    }

    public bool IsInstalled()
    {
        try
        {
            using var controller = new ServiceController(_serviceName);
            // Reading Status makes the lookup happen, and a missing service raises
            // InvalidOperationException, which maps to false.
            _ = controller.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public bool IsRunning()
    {
        try
        {
            using var controller = new ServiceController(_serviceName);
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            // Any failure, including access errors, is reported as not running.
            return false;
        }
    }

    public Task StartServiceAsync(CancellationToken cancellationToken = default)
    {
        using var controller = new ServiceController(_serviceName);
        // Any status other than Running, including pending or paused states, leads to a Start
        // call.
        if (controller.Status != ServiceControllerStatus.Running)
        {
            controller.Start();
            // If the status is not reached within 30 seconds, a timeout exception propagates to
            // the caller.
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        }

        return Task.CompletedTask;
    }

    public Task StopServiceAsync(CancellationToken cancellationToken = default)
    {
        using var controller = new ServiceController(_serviceName);
        // Only a Running service is stopped; other states return without action.
        if (controller.Status == ServiceControllerStatus.Running)
        {
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }

        return Task.CompletedTask;
    }
}
