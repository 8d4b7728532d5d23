namespace Rensadex.Contracts.Devices;

/// <summary>Result of a connectivity health probe against a device endpoint.</summary>
public sealed record HealthProbeResult(
    bool IsReachable,
    HealthStatus Status,
    ProbeType ProbeType,
    double? LatencyMs,
    string DiagnosticMessage,
    IReadOnlyList<string> Warnings,
    DateTimeOffset ProbedAt)
{
    /// <summary>Creates a healthy probe result.</summary>
    public static HealthProbeResult Healthy(ProbeType probeType, double latencyMs, string? message = null) =>
        new(true, HealthStatus.Healthy, probeType, latencyMs, message ?? string.Empty, [], DateTimeOffset.UtcNow);

    /// <summary>Creates a degraded probe result.</summary>
    public static HealthProbeResult Degraded(ProbeType probeType, double latencyMs, string reason, IReadOnlyList<string>? warnings = null) =>
        new(true, HealthStatus.Degraded, probeType, latencyMs, reason, warnings ?? [], DateTimeOffset.UtcNow);

    /// <summary>Creates an unreachable probe result.</summary>
    public static HealthProbeResult Unreachable(ProbeType probeType, string reason) =>
        new(false, HealthStatus.Unreachable, probeType, null, reason, [], DateTimeOffset.UtcNow);
}
