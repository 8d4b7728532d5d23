/*
 * Driver lifecycle from Registered, the zero value, through health states to Stopped.
 */
namespace Rensadex.Contracts.Drivers;

public enum DriverState
{
    Registered,
    Initializing,
    Healthy,
    Degraded,
    Unavailable,
    Stopping,
    Stopped
}
