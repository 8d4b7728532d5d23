using System.ServiceProcess;

namespace Rensadex.Tray;

/// <summary>
/// Each call opens a fresh controller, so status is read live and never cached.
/// </summary>
static class ServiceControlClient
{
    static readonly TimeSpan _startTimeout = TimeSpan.FromSeconds(20);
    const string ServiceName = "RensadexRuntime";

    static internal bool IsRunning()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch { return false; }
    }

    static internal bool IsStopped()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status == ServiceControllerStatus.Stopped;
        }
        catch { return false; }
    }

    static internal Task<bool> StartAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                // Only a Stopped service is started; a service already Running counts as success,
                // and a pending state counts as failure.
                if (sc.Status != ServiceControllerStatus.Stopped) return sc.Status == ServiceControllerStatus.Running;
                sc.Start();
                // Throws if Running is not reached within 20 seconds, which the catch turns into
                // false.
                sc.WaitForStatus(ServiceControllerStatus.Running, _startTimeout);
                return true;
            }
            catch { return false; }
        }, cancellationToken);
    }
}
