using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Confirmation that a command was physically received by the device.
/// Received != Executed.
/// </summary>
public sealed record ExecutionAck(
    string ExecutionId,
    DeviceId DeviceId,
    bool Received,
    string? DeviceResponse,
    DateTimeOffset AcknowledgedAt)
{
    /// <summary>
    /// Age of this ack from now.
    /// </summary>
    public TimeSpan Age => DateTimeOffset.UtcNow - AcknowledgedAt;
}
