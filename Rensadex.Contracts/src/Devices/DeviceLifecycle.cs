namespace Rensadex.Contracts.Devices;

/// <summary>
/// A device's journey from discovery to operation, and the states it can fall into on the way.
/// </summary>
public enum DeviceLifecycle
{
    Discovered,
    Identified,
    Registered,
    Validating,
    Configuring,
    Provisioning,
    Managed,
    Connecting,
    Connected,
    Synchronized,
    Ready,
    Running,
    Operational,
    Warning,
    Degraded,
    Reconnecting,
    Disconnected,
    Offline,
    Unreachable,
    Lost,
    Errored,
    Failed,
    RecoveryRequired,
    Quarantined,
    Disabled,
    Ignored,
    Removed
}
