/*
 * Lifecycle states of ManagedTransport; only disposal sets Closed.
 */
namespace Rensadex.TransportFramework;

public enum TransportConnectionState
{
    Disconnected = 0,
    Connecting   = 1,
    Connected    = 2,
    Reconnecting = 3,
    Closed       = 4
}
