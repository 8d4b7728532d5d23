using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// The limits of the standard alert policies: sustained high latency, low availability and
/// critical latency. <see cref="Policies"/> gives the policies for <see cref="AlertEngine"/>.
/// </summary>
public sealed record AlertThresholdSet(
    double HighLatencyMs,
    int HighLatencyReadings,
    double MinimumAvailabilityPercent,
    double CriticalLatencyMs)
{
    /// <summary>The production limits: 300 ms for 3 readings, 80 % availability, 1000 ms.</summary>
    public static AlertThresholdSet Default => new(300, 3, 80.0, 1000);

    /// <summary>Wider limits for development, where devices are often simulated or remote.</summary>
    public static AlertThresholdSet LooseThresholds => new(1000, 5, 50.0, 3000);

    public IReadOnlyList<AlertPolicy> Policies =>
    [
        new SustainedAlertPolicy
        {
            PolicyId            = "latency-high",
            Label               = "High Latency",
            Severity            = AlertSeverity.Warning,
            Metric              = MetricDefinition.LatencyMs,
            Threshold           = HighLatencyMs,
            Direction           = ThresholdDirection.Above,
            ConsecutiveReadings = HighLatencyReadings
        },
        new AvailabilityDropAlertPolicy
        {
            PolicyId       = "low-availability",
            Label          = "Low Availability",
            Severity       = AlertSeverity.Error,
            MinimumPercent = MinimumAvailabilityPercent
        },
        new ThresholdAlertPolicy
        {
            PolicyId  = "latency-critical",
            Label     = "Critical Latency",
            Severity  = AlertSeverity.Error,
            Metric    = MetricDefinition.LatencyMs,
            Threshold = CriticalLatencyMs,
            Direction = ThresholdDirection.Above
        }
    ];
}
