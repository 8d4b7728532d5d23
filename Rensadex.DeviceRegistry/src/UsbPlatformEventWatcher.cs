using System.Management;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Listens for real OS WMI/Win32 USB device insertion and removal events (Windows only).
/// When a USB device connects or disconnects, it triggers an immediate DeviceScanEngine
/// pass rather than waiting for the next periodic timer.
/// </summary>
public sealed class UsbPlatformEventWatcher : IAsyncDisposable
{
    private readonly DeviceScanEngine _scanEngine;
    private ManagementEventWatcher? _insertWatcher;
    private ManagementEventWatcher? _removeWatcher;
    /// <summary>
    /// Set to 1 while a scan is queued or running, 0 otherwise; changed only by Interlocked
    /// operations.
    /// </summary>
    private long _pendingScan;

    public UsbPlatformEventWatcher(DeviceScanEngine scanEngine)
    {
        _scanEngine = scanEngine;
    }

    public void Start()
    {
        try
        {
            // Local machine namespace where Win32_PnPEntity lives.
            var scope = new ManagementScope(@"\\.\root\CIMV2");

            _insertWatcher = new ManagementEventWatcher(scope, new WqlEventQuery(
                "SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'"));
            _insertWatcher.EventArrived += OnDeviceConnected;
            _insertWatcher.Start();

            _removeWatcher = new ManagementEventWatcher(scope, new WqlEventQuery(
                "SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'"));
            _removeWatcher.EventArrived += OnDeviceDisconnected;
            _removeWatcher.Start();

            Console.WriteLine("[UsbPlatformEventWatcher] Listening for USB device events.");
        }
        catch (Exception ex)
        {
            // WMI may not be available in all environments (e.g. macOS, Linux, restricted containers)
            Console.Error.WriteLine($"[UsbPlatformEventWatcher] Could not start WMI watchers: {ex.Message}. Falling back to periodic polling.");
        }
    }

    private void OnDeviceConnected(object sender, EventArrivedEventArgs e)
    {
        ScheduleImmediateScan();
    }

    private void OnDeviceDisconnected(object sender, EventArrivedEventArgs e)
    {
        ScheduleImmediateScan();
    }

    private void ScheduleImmediateScan()
    {
        // Debounce: if a single hardware insertion triggers multiple WMI events,
        // collapse them into one scan after a short debounce delay.
        if (Interlocked.Exchange(ref _pendingScan, 1) != 0)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                // Waits 600 ms so a burst of events from one plug-in is covered by a single scan.
                await Task.Delay(600).ConfigureAwait(false);
                await _scanEngine.TriggerImmediateScanAsync(default).ConfigureAwait(false);
            }
            finally
            {
                // Reset in finally so a failed scan does not block all later USB-triggered scans.
                Interlocked.Exchange(ref _pendingScan, 0);
            }
        });
    }

    public ValueTask DisposeAsync()
    {
        // Stop can throw if a watcher never started; that is ignored so Dispose still runs.
        try
        {
            _insertWatcher?.Stop();
            _removeWatcher?.Stop();
        }
        catch { }

        _insertWatcher?.Dispose();
        _removeWatcher?.Dispose();
        return ValueTask.CompletedTask;
    }
}
