namespace Rensadex.Node.Core.Platform;

/// <summary>Abstraction over the platform's native service manager (e.g. Windows SCM).</summary>
public interface IServiceManager
{
    bool IsInstalled();

    bool IsRunning();

    /// <summary>
    /// This returns a Task, so callers await the start through the platform service manager.
    /// </summary>
    Task StartServiceAsync(CancellationToken cancellationToken = default);

    Task StopServiceAsync(CancellationToken cancellationToken = default);
}
