using System.Collections.Concurrent;

namespace Rensadex.Managed.PolicyAuthority.Engine;

/// <summary>Tracks consumers' heartbeats: a consumer is alive until its timeout passes without one.</summary>
public sealed class StatusEngine
{
    private readonly ConcurrentDictionary<string, (DateTimeOffset LastSeen, TimeSpan Timeout)> _consumers = new();

    /// <summary>Registration counts as the first heartbeat.</summary>
    public void RegisterConsumer(string consumerId, int heartbeatIntervalMs, int heartbeatTimeoutMs) =>
        _consumers[consumerId] = (DateTimeOffset.UtcNow, TimeSpan.FromMilliseconds(heartbeatTimeoutMs));

    public bool IsAlive(string consumerId) =>
        _consumers.TryGetValue(consumerId, out var status) && DateTimeOffset.UtcNow - status.LastSeen <= status.Timeout;
}
