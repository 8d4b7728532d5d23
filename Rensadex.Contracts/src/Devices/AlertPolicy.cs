using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Defines a rule that raises an <see cref="ActiveAlert"/> when telemetry data
/// meets a condition. Evaluated over a window of recent telemetry points.
/// </summary>
public abstract record AlertPolicy
{
    /// <summary>Stable unique identifier for this policy.</summary>
    public required string PolicyId { get; init; }

    /// <summary>Human-readable name shown in the alert feed.</summary>
    public required string Label { get; init; }

    /// <summary>Severity to use when firing this policy's alert.</summary>
    public required AlertSeverity Severity { get; init; }

    /// <summary>
    /// Returns true when the policy condition is met given the supplied
    /// recent telemetry points (all belonging to the same device session).
    /// </summary>
    public abstract bool Evaluate(
        DeviceId deviceId,
        IReadOnlyList<TelemetryPoint> recentPoints,
        out string message);
}


/// <summary>
/// Fires when a single reading of the specified metric exceeds (or drops below)
/// a threshold value. Does not require sustained duration.
/// </summary>
public sealed record ThresholdAlertPolicy : AlertPolicy
{
    public required MetricDefinition Metric { get; init; }
    /// <summary>Value that triggers the alert.</summary>
    public required double Threshold { get; init; }
    public required ThresholdDirection Direction { get; init; }

    public override bool Evaluate(
        DeviceId deviceId,
        IReadOnlyList<TelemetryPoint> recentPoints,
        out string message)
    {
        // Ties on timestamp leave the chosen point up to MaxBy; an empty match yields null.
        TelemetryPoint? latest = recentPoints
            .Where(p => p.DeviceId == deviceId && p.Metric.Key == Metric.Key)
            .MaxBy(p => p.Timestamp);

        // A missing latest point or a non-numeric latest reading never fires, even if earlier
        // readings were beyond the limit.
        if (latest?.NumericValue is not { } value)
        {
            message = string.Empty;
            return false;
        }

        // Comparison is strict, so a value equal to the threshold does not fire.
        bool triggered = Direction == ThresholdDirection.Above
            ? value > Threshold
            : value < Threshold;

        message = triggered
            ? $"{Metric.Label} is {value:G4} {Metric.Unit} ({Direction.ToString().ToLower()} threshold of {Threshold} {Metric.Unit})."
            : string.Empty;

        return triggered;
    }
}


/// <summary>
/// Fires when a metric has been beyond a threshold for at least
/// <see cref="ConsecutiveReadings"/> consecutive data points.
/// </summary>
public sealed record SustainedAlertPolicy : AlertPolicy
{
    public required MetricDefinition Metric { get; init; }
    public required double Threshold { get; init; }
    public required ThresholdDirection Direction { get; init; }
    /// <summary>Number of consecutive readings that must all exceed the threshold.</summary>
    public required int ConsecutiveReadings { get; init; }

    public override bool Evaluate(
        DeviceId deviceId,
        IReadOnlyList<TelemetryPoint> recentPoints,
        out string message)
    {
        // Take the most-recent N points for this metric.
        IReadOnlyList<TelemetryPoint> window = recentPoints
            .Where(p => p.DeviceId == deviceId && p.Metric.Key == Metric.Key)
            .OrderByDescending(p => p.Timestamp)
            .Take(ConsecutiveReadings)
            .ToList();

        // Too few matching readings means no verdict; with ConsecutiveReadings of zero or less the
        // window is empty and the check passes vacuously.
        if (window.Count < ConsecutiveReadings)
        {
            message = string.Empty;
            return false;
        }

        bool allTriggered = window.All(p =>
        {
            // One non-numeric reading in the window breaks the run and keeps the alert from
            // firing.
            if (p.NumericValue is not { } v) return false;
            return Direction == ThresholdDirection.Above ? v > Threshold : v < Threshold;
        });

        message = allTriggered
            ? $"{Metric.Label} has been {Direction.ToString().ToLower()} {Threshold} {Metric.Unit} for {ConsecutiveReadings} consecutive readings."
            : string.Empty;

        return allTriggered;
    }
}


/// <summary>
/// Fires when the most recent session availability reading drops below a minimum percentage.
/// </summary>
public sealed record AvailabilityDropAlertPolicy : AlertPolicy
{
    /// <summary>Minimum acceptable session availability percentage (0–100).</summary>
    public required double MinimumPercent { get; init; }

    /// <summary>Number of availability readings required before the policy is evaluated.</summary>
    public int MinimumReadings { get; init; } = 3;

    public override bool Evaluate(
        DeviceId deviceId,
        IReadOnlyList<TelemetryPoint> recentPoints,
        out string message)
    {
        // Availability readings are found by the shared metric key, not by a configurable metric.
        IReadOnlyList<TelemetryPoint> window = recentPoints
            .Where(p => p.DeviceId == deviceId && p.Metric.Key == MetricDefinition.AvailabilityPct.Key)
            .OrderByDescending(p => p.Timestamp)
            .ToList();

        // With the default of 3, two availability readings never fire even if both are far below
        // the minimum.
        if (window.Count < MinimumReadings)
        {
            message = string.Empty;
            return false;
        }

        // Use the most-recent availability reading.
        TelemetryPoint latest = window[0];
        // Only the newest reading decides; for example readings of 40, 95, 97 with a minimum of 90
        // fire on the 40, while 95, 40, 40 do not.
        if (latest?.NumericValue is not { } avail)
        {
            message = string.Empty;
            return false;
        }

        // Strictly below, so a reading exactly at MinimumPercent does not fire.
        bool triggered = avail < MinimumPercent;
        message = triggered
            ? $"Session availability is {avail:F1}% — below the minimum threshold of {MinimumPercent:F1}%."
            : string.Empty;

        return triggered;
    }
}
