namespace Rensadex.Contracts.Devices;

/// <summary>
/// Execution hints for a device provider.
/// Providers use these to select the right behaviour, retry count, and timeout.
/// </summary>
public sealed record DeviceExecutionHints(
    /// <summary>Timeout for awaiting a device command acknowledgement.</summary>
    int DefaultTimeoutMs = 5000,
    /// <summary>Whether the device supports async command execution.</summary>
    bool SupportsAsyncExecution = true,
    /// <summary>Whether the device sends acknowledgements for write commands.</summary>
    bool RequiresAcknowledgement = false,
    /// <summary>Number of retries on command failure.</summary>
    int RetryCount = 1,
    /// <summary>Delay between retries in milliseconds.</summary>
    int RetryDelayMs = 500)
{
    /// <summary>Default execution hints for a general device.</summary>
    public static readonly DeviceExecutionHints Default = new();

    /// <summary>Default execution hints for a UDP/OSC device (fire and forget, shorter timeout).</summary>
    public static readonly DeviceExecutionHints Udp = new(
        DefaultTimeoutMs: 1000,
        SupportsAsyncExecution: true,
        RequiresAcknowledgement: false,
        RetryCount: 0);

    /// <summary>Default execution hints for a WebSocket device (reliable, ack required).</summary>
    public static readonly DeviceExecutionHints WebSocket = new(
        DefaultTimeoutMs: 8000,
        SupportsAsyncExecution: false,
        RequiresAcknowledgement: true,
        RetryCount: 2,
        RetryDelayMs: 1000);
}
