/*
 * Session states. The last four names are aliases that share values with earlier members, so
 * Created equals Starting and Closed equals Terminated.
 */
namespace Rensadex.Contracts.Devices;

public enum SessionState
{
    Starting,
    Synchronizing,
    Active,
    Degraded,
    Disconnected,
    Terminated,
    Reconnecting,
    Draining,
    Faulted,
    Created = Starting,
    Online = Active,
    Operational = Active,
    Closed = Terminated
}
