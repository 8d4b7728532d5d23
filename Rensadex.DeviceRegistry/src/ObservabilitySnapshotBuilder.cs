using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Joins session metrics, latest telemetry and active alerts into one <see cref="ObservabilitySnapshot"/>.
/// </summary>
public sealed class ObservabilitySnapshotBuilder
{
    private readonly InMemoryTelemetryStore _telemetryStore;
    private readonly AlertEngine _alertEngine;

    public ObservabilitySnapshotBuilder(InMemoryTelemetryStore telemetryStore, AlertEngine alertEngine)
    {
        _telemetryStore = telemetryStore;
        _alertEngine = alertEngine;
    }

    /// <summary>
    /// A session counts as offline when disconnected, reconnecting, faulted or critical; as a
    /// warning when degraded; as operational when active. Sessions still starting count only in
    /// the total.
    /// </summary>
    public ObservabilitySnapshot Build(MetricsSnapshot metrics)
    {
        var sessions = metrics.Sessions;
        var offline = sessions.Count(s =>
            s.State is SessionState.Disconnected or SessionState.Reconnecting or SessionState.Faulted or SessionState.Terminated
            || s.Health.Status == SessionHealthStatus.Critical);
        var warning = sessions.Count(s =>
            s.Health.Status != SessionHealthStatus.Critical
            && (s.State == SessionState.Degraded || s.Health.Status == SessionHealthStatus.Degraded));
        var operational = sessions.Count(s => s.State == SessionState.Active && s.Health.Status
            is SessionHealthStatus.Healthy or SessionHealthStatus.Unknown);

        var telemetry = sessions
            .GroupBy(s => s.DeviceId.Value)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<TelemetryPoint>)_telemetryStore.GetLatestAll(g.First().DeviceId).Values.ToList());

        return new ObservabilitySnapshot(
            metrics.TakenAt,
            sessions,
            telemetry,
            _alertEngine.GetActiveAlerts(),
            operational,
            warning,
            offline,
            sessions.Count);
    }
}
