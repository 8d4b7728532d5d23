/*
 * Immutable sealed records that carry diagnostics data for the gateway: health and failure
 * reports, runtime and configuration details, storage use and network reachability.
 */
namespace Rensadex.ExternalApiGateway.Diagnostics;

public sealed record FailureReason(string Component, string Code, Severity Severity, string Message, DateTimeOffset ObservedAt);

/// <summary>
/// Readiness and liveness are separate flags beside the overall status, and DegradedSince may be
/// null.
/// </summary>
public sealed record HealthReport(HealthStatus Status, bool Ready, bool Live, DateTimeOffset? DegradedSince, IReadOnlyList<HealthComponent> Components, IReadOnlyList<FailureReason> FailureReasons);

public sealed record ConfigurationSummary(string ControlPlaneUrl, int ConfiguredDriverCount, int EnabledDriverCount);

public sealed record RuntimeInfo(string Version, string BuildId, DateTimeOffset StartedAt, TimeSpan Uptime, int ProcessId, string OperatingSystem, ConfigurationSummary Configuration);

/// <summary>
/// TotalMb is nullable, so usage can be reported without a total.
/// </summary>
public sealed record StorageUsage(long UsedMb, long? TotalMb);

public sealed record NetworkStatus(bool Reachable, string Detail);
