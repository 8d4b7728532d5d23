namespace Rensadex.DeviceRegistry;

/// <summary>
/// Tells observers when a device scan has finished, so they can act on what it found.
/// </summary>
public interface IScanProgress
{
    /// <summary>
    /// Raised after every completed scan, with the scan's cancellation token; the scan waits for
    /// the handlers.
    /// </summary>
    event Func<object, CancellationToken, Task>? ScanCompleted;
}
