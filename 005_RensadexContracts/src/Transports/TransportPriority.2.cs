namespace Rensadex.Contracts.Transports;

/// <summary>
/// Transport message priority, from background up to real-time.
/// </summary>
public enum TransportPriority
{
    Background,
    Normal,
    RealTime
}
