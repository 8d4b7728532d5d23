/*
 * Carries the outcome of a reconnect run for one device: how many attempts were made, a failure
 * reason, and an optional latency that the success handler copies into the device state.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Event args for reconnect outcome events.
/// </summary>
public sealed class ReconnectResultEventArgs : EventArgs
{
    public ReconnectResultEventArgs(DeviceId DeviceId, int Attempts, string FailureReason, double? LatencyMs = null)
    {
        this.DeviceId = DeviceId;
        this.Attempts = Attempts;
        this.FailureReason = FailureReason;
        this.LatencyMs = LatencyMs;
    }

    public DeviceId DeviceId { get; }
    public int Attempts { get; }
    public string FailureReason { get; }
    public double? LatencyMs { get; }
}
