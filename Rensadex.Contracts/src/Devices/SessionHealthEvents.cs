/*
 * Sealed records, one per session health state, all deriving from SessionHealthEvent, each
 * carrying its own details. Degraded, unreachable and terminated events must be given a Reason
 * when created.
 */
namespace Rensadex.Contracts.Devices;

public sealed record SessionBecameHealthy : SessionHealthEvent;

public sealed record SessionBecameDegraded : SessionHealthEvent
{
    public required string Reason { get; init; }
    /// <summary>
    /// Null when no latency was measured.
    /// </summary>
    public double? LatencyMs { get; init; }
}

public sealed record SessionBecameUnreachable : SessionHealthEvent
{
    public required string Reason { get; init; }
    /// <summary>
    /// Stays 0 unless the creator sets it.
    /// </summary>
    public int ConsecutiveFailures { get; init; }
}

public sealed record SessionReconnected : SessionHealthEvent
{
    public int ReconnectAttempts { get; init; }
    public double? LatencyMs { get; init; }
}

public sealed record SessionTerminated : SessionHealthEvent
{
    public required string Reason { get; init; }
}
