using Rensadex.Contracts.Primitives;

namespace Rensadex.Managed.PolicyAuthority.Engine;

/// <summary>A consumer the policy authority knows: its manifest, heartbeat and session limit.</summary>
public sealed record ConsumerDefinition(ConsumerId Id, CapabilityManifestId ManifestRef, int HeartbeatIntervalMs, int HeartbeatTimeoutMs, int MaxConcurrentSessions)
{
    /// <summary>The heartbeat timeout must exceed the interval, and a consumer needs at least one session.</summary>
    public static ConsumerDefinition Create(ConsumerId id, CapabilityManifestId manifestRef, int heartbeatIntervalMs, int heartbeatTimeoutMs, int maxConcurrentSessions)
    {
        if (heartbeatIntervalMs <= 0 || heartbeatTimeoutMs <= heartbeatIntervalMs)
            throw new ArgumentOutOfRangeException(nameof(heartbeatTimeoutMs), "The heartbeat timeout must exceed a positive interval.");
        if (maxConcurrentSessions <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxConcurrentSessions), "A consumer needs at least one session.");
        return new(id, manifestRef, heartbeatIntervalMs, heartbeatTimeoutMs, maxConcurrentSessions);
    }
}
