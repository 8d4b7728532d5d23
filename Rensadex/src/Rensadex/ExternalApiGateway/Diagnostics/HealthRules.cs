/*
 * Defines the health signal types and three rules, each turning one slice of DiagnosticSignals
 * into a HealthRuleResult with a component name, a status and, for the more serious findings, a
 * FailureReason. A reason's message is either redacted error text or a generated sentence. Enum
 * members run from best to worst, so statuses can be compared numerically. Each rule checks its
 * most severe condition first and returns on the first match, and every rule stamps its reasons
 * with the current UTC time.
 */
namespace Rensadex.ExternalApiGateway.Diagnostics;

/// <summary>
/// Declaration order is the severity order, because results are compared with greater-than and
/// less-or-equal; inserting a member shifts those comparisons.
/// </summary>
public enum HealthStatus { Healthy, Warning, Degraded, Unhealthy }

public enum ConnectionQuality { Good, Degraded, Poor }

public enum Severity { Info, Warning, Error, Critical }

public sealed record DiagnosticSignals(
    IReadOnlyList<DriverDiagnostic> Drivers,
    EquipmentSummary Equipment,
    ConnectivityStatus Connectivity);

public sealed record HealthRuleResult(
    string ComponentName,
    HealthStatus Status,
    string? Detail,
    FailureReason? Reason);

public interface IHealthRule
{
    HealthRuleResult Evaluate(DiagnosticSignals signals);
}

/// <summary>Healthy if no driver failed to initialize.</summary>
public sealed class DriverHealthRule : IHealthRule
{
    public HealthRuleResult Evaluate(DiagnosticSignals signals)
    {
        // Only the first failed driver and its first error become the reason, while the detail
        // counts all failed drivers; for example, three failing drivers give "3 driver(s) failed
        // to initialize".
        var failed = signals.Drivers.Where(d => d.InitializationErrors.Count > 0).ToList();
        if (failed.Count == 0)
        {
            return new HealthRuleResult("Drivers", HealthStatus.Healthy, null, null);
        }

        var first = failed[0];
        var reason = new FailureReason("Driver:" + first.DriverId, "driver-initialization-failed",
            Severity.Error, DiagnosticRedactor.Redact(first.InitializationErrors[0]), DateTimeOffset.UtcNow);
        return new HealthRuleResult("Drivers", HealthStatus.Degraded, $"{failed.Count} driver(s) failed to initialize", reason);
    }
}

/// <summary>Healthy if equipment diagnostics report no recent communication failures.</summary>
public sealed class EquipmentHealthRule : IHealthRule
{
    public HealthRuleResult Evaluate(DiagnosticSignals signals)
    {
        // Communication errors outrank offline devices, so when both are present the result is
        // Degraded and the offline count is not reported.
        if (signals.Equipment.RecentCommunicationErrors.Count > 0)
        {
            var reason = new FailureReason("Equipment", "equipment-communication-error", Severity.Warning,
                DiagnosticRedactor.Redact(signals.Equipment.RecentCommunicationErrors[0]), DateTimeOffset.UtcNow);
            return new HealthRuleResult("Equipment", HealthStatus.Degraded,
                $"{signals.Equipment.RecentCommunicationErrors.Count} communication error(s)", reason);
        }
        if (signals.Equipment.OfflineCount > 0)
        {
            return new HealthRuleResult("Equipment", HealthStatus.Warning, $"{signals.Equipment.OfflineCount} device(s) offline", null);
        }
        return new HealthRuleResult("Equipment", HealthStatus.Healthy, null, null);
    }
}

/// <summary>Healthy if the gateway is online and connection quality is neither degraded nor poor.</summary>
public sealed class ConnectivityHealthRule : IHealthRule
{
    public HealthRuleResult Evaluate(DiagnosticSignals signals)
    {
        // Any state other than Online yields Degraded regardless of Quality, so quality is only
        // examined while online.
        if (signals.Connectivity.GatewayConnection != Rensadex.RuntimeGateway.GatewayConnectionState.Online)
        {
            var reason = new FailureReason("Connectivity:Gateway", "gateway-not-connected", Severity.Error,
                $"Gateway connection state is {signals.Connectivity.GatewayConnection}, not Online", DateTimeOffset.UtcNow);
            return new HealthRuleResult("Connectivity", HealthStatus.Degraded,
                $"Gateway connection is {signals.Connectivity.GatewayConnection}", reason);
        }

        // Good falls to the discard arm as Healthy, and only Poor carries a reason, which quotes
        // the reconnect count for the last hour.
        return signals.Connectivity.Quality switch
        {
            ConnectionQuality.Degraded => new HealthRuleResult("Connectivity", HealthStatus.Warning,
                "Connection quality is degraded", null),
            ConnectionQuality.Poor => new HealthRuleResult("Connectivity", HealthStatus.Degraded, "Connection quality is poor",
                new FailureReason("Connectivity:Gateway", "connection-quality-poor", Severity.Warning,
                    $"{signals.Connectivity.ReconnectCountLast1h} reconnect(s) in the last hour", DateTimeOffset.UtcNow)),
            _ => new HealthRuleResult("Connectivity", HealthStatus.Healthy, null, null),
        };
    }
}
