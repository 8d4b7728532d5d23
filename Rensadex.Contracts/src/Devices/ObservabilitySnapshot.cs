/*
 * Holds a point-in-time view of sessions, latest telemetry keyed by device id string, active
 * alerts and status counts, with helpers to look up one device's data.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Read-only snapshot of observability data at a point in time.
/// </summary>
public sealed record ObservabilitySnapshot(
    DateTimeOffset TakenAt,
    IReadOnlyList<SessionHealthSummary> Sessions,
    IReadOnlyDictionary<string, IReadOnlyList<TelemetryPoint>> LatestTelemetry,
    IReadOnlyList<ActiveAlert> ActiveAlerts,
    int OperationalCount,
    int WarningCount,
    int OfflineCount,
    int TotalSessionCount)
{
    /// <summary>
    /// Because this is an expression-bodied property, each access builds a new instance stamped
    /// with the current UTC time.
    /// </summary>
    public static ObservabilitySnapshot Empty => new(
        DateTimeOffset.UtcNow,
        Array.Empty<SessionHealthSummary>(),
        new Dictionary<string, IReadOnlyList<TelemetryPoint>>(),
        Array.Empty<ActiveAlert>(),
        0, 0, 0, 0);

    /// <summary>
    /// Looks up by deviceId.Value and returns an empty array, not null, when the device has no
    /// entry.
    /// </summary>
    public IReadOnlyList<TelemetryPoint> GetTelemetry(DeviceId deviceId) =>
        LatestTelemetry.TryGetValue(deviceId.Value, out var pts) ? pts : Array.Empty<TelemetryPoint>();

    /// <summary>
    /// Keeps only alerts for this device whose IsActive is true, building a new list on every call.
    /// </summary>
    public IReadOnlyList<ActiveAlert> GetAlerts(DeviceId deviceId) =>
        ActiveAlerts.Where(a => a.DeviceId == deviceId && a.IsActive).ToList();
}
