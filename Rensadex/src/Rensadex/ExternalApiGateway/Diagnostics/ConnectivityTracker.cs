/*
 * Keeps the times of recent gateway reconnects in a thread-safe queue and turns them into a
 * connectivity snapshot. RecordReconnect appends the current UTC time and trims old entries. Build
 * reads the queue length without changing it and grades that length as a connection quality.
 */
using System.Collections.Concurrent;
using Rensadex.Contracts.Transports;
using Rensadex.RuntimeGateway;

namespace Rensadex.ExternalApiGateway.Diagnostics;

/// <summary>Tracks reconnect frequency over a rolling 1-hour window with quality assessment.</summary>
public sealed class ConnectivityTracker
{
    private readonly ConcurrentQueue<DateTimeOffset> _recentReconnects = new();
    private DateTimeOffset? _lastReconnectAt;

    public void RecordReconnect()
    {
        var now = DateTimeOffset.UtcNow;
        _lastReconnectAt = now;

        _recentReconnects.Enqueue(now);
        // Timestamps enter in time order, so the oldest is at the head, and dequeuing stops at the
        // first entry within one hour of now. Pruning runs only here, measured from this
        // reconnect's time.
        while (_recentReconnects.TryPeek(out var oldest) && now - oldest > TimeSpan.FromHours(1))
        {
            _recentReconnects.TryDequeue(out _);
        }
    }

    public ConnectivityStatus Build(GatewayConnectionState connectionState)
    {
        var reconnectCount = _recentReconnects.Count;
        var isStable = connectionState == GatewayConnectionState.Connected;

        // Example: 0 reconnects gives Good, 2 gives Degraded, and 4 gives Poor.
        var quality = reconnectCount switch
        {
            0 => ConnectionQuality.Good,
            <= 3 => ConnectionQuality.Degraded,
            _ => ConnectionQuality.Poor,
        };

        return new ConnectivityStatus(
            GatewayConnection: connectionState,
            StreamingActive: isStable,
            LastReconnectAt: _lastReconnectAt,
            ReconnectCountLast1h: reconnectCount,
            LastKnownLatency: null,
            Quality: quality);
    }
}
