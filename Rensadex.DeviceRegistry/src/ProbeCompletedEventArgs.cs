using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Raised by <see cref="HeartbeatScheduler"/> after each probe of a session.
/// </summary>
public sealed class ProbeCompletedEventArgs(DriverSession session, HealthProbeResult result) : EventArgs
{
    public DriverSession Session { get; } = session;
    public HealthProbeResult Result { get; } = result;
}
