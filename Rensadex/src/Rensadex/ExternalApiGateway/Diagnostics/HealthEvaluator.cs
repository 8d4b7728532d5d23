namespace Rensadex.ExternalApiGateway.Diagnostics;

/// <summary>
/// Aggregates health-rule results into a HealthReport: the worst component status determines the report status.
/// DegradedSince is set on the first transition out of Healthy and cleared when the report is Healthy.
/// </summary>
public sealed class HealthEvaluator
{
    /// <summary>
    /// Enumerated again on every Evaluate call. Rule order sets the order of components and
    /// reasons.
    /// </summary>
    private IEnumerable<IHealthRule> rules;

    public HealthEvaluator(IEnumerable<IHealthRule> rules) => this.rules = rules;

    public HealthReport Evaluate(DiagnosticSignals signals, DateTimeOffset? degradedSince)
    {
        var components = new List<HealthComponent>();
        var reasons = new List<FailureReason>();
        var worst = HealthStatus.Healthy;

        foreach (var rule in this.rules)
        {
            var result = rule.Evaluate(signals);
            // A null result adds no component and does not affect the worst status.
            if (result is null)
            {
                continue;
            }

            components.Add(new HealthComponent(result.ComponentName, result.Status, result.Detail));
            if (result.Reason is not null)
            {
                reasons.Add(result.Reason);
            }
            if (result.Status > worst)
            {
                worst = result.Status;
            }
        }

        var live = true;
        // Warning still counts as ready. Degraded or Unhealthy does not.
        var ready = worst <= HealthStatus.Warning;
        // A Warning also keeps DegradedSince. The caller's value is reused, and the current time
        // is used only when none was passed.
        var newDegradedSince = worst == HealthStatus.Healthy ? (DateTimeOffset?)null : (degradedSince ?? DateTimeOffset.UtcNow);

        return new HealthReport(worst, ready, live, newDegradedSince, components, reasons);
    }
}
