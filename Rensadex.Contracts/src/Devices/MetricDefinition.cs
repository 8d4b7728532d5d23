/*
 * Describes a metric by its key, label, unit, category and description, and publishes the standard
 * metrics as shared static instances. Because this is a record, two definitions with equal fields
 * compare equal even when they are not the same instance.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>Stable identifiers for standard metrics recorded by the platform.</summary>
public sealed record MetricDefinition(
    string Key,
    string Label,
    string Unit,
    MetricCategory Category,
    string Description)
{
    /// <summary>
    /// Key values are lowercase snake_case with the unit as a suffix where one applies, such as
    /// "_ms" or "_pct". Treat them as stable identifiers and avoid renaming them.
    /// </summary>
    public static readonly MetricDefinition LatencyMs =
        new("latency_ms", "Latency", "ms", MetricCategory.Performance,
            "Round-trip probe latency to the device in milliseconds.");

    /// <summary>
    /// The unit is "%", not a fraction, so by its description a 90 percent success rate is stored
    /// as 90.
    /// </summary>
    public static readonly MetricDefinition AvailabilityPct =
        new("availability_pct", "Availability", "%", MetricCategory.Availability,
            "Percentage of heartbeat cycles that succeeded since session start.");

    /// <summary>
    /// The successful and failed heartbeat counts are separate metrics in the Health category, and
    /// both count from session start.
    /// </summary>
    public static readonly MetricDefinition HeartbeatCount =
        new("heartbeat_count", "Heartbeat Count", "count", MetricCategory.Health,
            "Total number of successful probe cycles since session start.");

    public static readonly MetricDefinition FailedHeartbeatCount =
        new("failed_heartbeat_count", "Failed Heartbeats", "count", MetricCategory.Health,
            "Total number of probe cycles that failed since session start.");

    public static readonly MetricDefinition ReconnectCount =
        new("reconnect_count", "Reconnections", "count", MetricCategory.Availability,
            "Number of reconnection attempts since session start.");

    /// <summary>
    /// Both command counters use the "count" unit but sit in different categories, Throughput and
    /// Error.
    /// </summary>
    public static readonly MetricDefinition CommandsDispatched =
        new("commands_dispatched", "Commands Dispatched", "count", MetricCategory.Throughput,
            "Total commands dispatched to this device during the session.");

    public static readonly MetricDefinition CommandsFailed =
        new("commands_failed", "Commands Failed", "count", MetricCategory.Error,
            "Commands that failed after dispatch.");

    /// <summary>
    /// Shares the "ms" unit and the Performance category with LatencyMs, but its description says
    /// it is an average, not a single probe's round trip.
    /// </summary>
    public static readonly MetricDefinition CommandLatencyMs =
        new("command_latency_ms", "Command Latency", "ms", MetricCategory.Performance,
            "Average time from dispatch to acknowledgement.");
}
