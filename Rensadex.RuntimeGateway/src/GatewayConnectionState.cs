/*
 * Gateway link states; Connected and Disconnected are aliases of Online and Offline.
 */
namespace Rensadex.RuntimeGateway;

public enum GatewayConnectionState
{
    Registered,
    Connecting,
    Online,
    Offline,
    Revoked,
    Connected = Online,
    Disconnected = Offline
}
