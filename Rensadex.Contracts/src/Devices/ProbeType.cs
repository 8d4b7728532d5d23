/*
 * Names the mechanism a probe uses, from pings and connects to synthetic checks.
 */
namespace Rensadex.Contracts.Devices;

public enum ProbeType
{
    WebSocketPing,
    UdpQuery,
    TcpConnect,
    HttpPing,
    Synthetic,
    WinMm
}
