using System;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Represents the current health status of a device session.
/// </summary>
public sealed record SessionHealth(
    SessionHealthStatus Status,
    string? Reason,
    DateTimeOffset EvaluatedAt)
{
    /// <summary>
    /// Canonical "unknown" sentinel for when no health event has ever been persisted
    /// for a session.  Must remain distinct from <see cref="Healthy"/> because "no data yet" and
    /// "confirmed healthy" are materially different operator states.
    /// </summary>
    public static SessionHealth Unknown => new(SessionHealthStatus.Unknown, null, DateTimeOffset.UtcNow);

    /// <summary>Creates a healthy status.</summary>
    public static SessionHealth Healthy() =>
        new(SessionHealthStatus.Healthy, null, DateTimeOffset.UtcNow);

    /// <summary>Creates a degraded status with a reason.</summary>
    public static SessionHealth Degraded(string reason) =>
        new(SessionHealthStatus.Degraded, reason, DateTimeOffset.UtcNow);

    /// <summary>Creates a critical status with a reason.</summary>
    public static SessionHealth Critical(string reason) =>
        new(SessionHealthStatus.Critical, reason, DateTimeOffset.UtcNow);
}
