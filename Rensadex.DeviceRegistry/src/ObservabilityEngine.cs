using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// On every periodic metrics snapshot: turns each session's new heartbeat results into telemetry,
/// evaluates the alert policies on the recent telemetry, and publishes a fresh
/// <see cref="ObservabilitySnapshot"/> to the event stream.
/// </summary>
public sealed class ObservabilityEngine : IRuntimeSubsystem
{
    /// <summary>Recent points per device and metric handed to the alert policies.</summary>
    private const int AlertWindow = 20;

    private readonly MetricsCollector _metricsCollector;
    private readonly InMemoryTelemetryStore _telemetryStore;
    private readonly AlertEngine _alertEngine;
    private readonly ObservabilitySnapshotBuilder _snapshotBuilder;
    private readonly RuntimeEventStreamHub _streamHub;
    private volatile ObservabilitySnapshot? _latest;

    public ObservabilityEngine(
        MetricsCollector metricsCollector,
        InMemoryTelemetryStore telemetryStore,
        AlertEngine alertEngine,
        ObservabilitySnapshotBuilder snapshotBuilder,
        RuntimeEventStreamHub streamHub)
    {
        _metricsCollector = metricsCollector;
        _telemetryStore = telemetryStore;
        _alertEngine = alertEngine;
        _snapshotBuilder = snapshotBuilder;
        _streamHub = streamHub;
    }

    public string SubsystemId => "observability-engine";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _metricsCollector.SnapshotCollected += OnSnapshotCollected;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _metricsCollector.SnapshotCollected -= OnSnapshotCollected;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The snapshot of the last periodic pass; before the first pass one is built on the spot.
    /// </summary>
    public ObservabilitySnapshot GetLatestSnapshot() =>
        _latest ?? _snapshotBuilder.Build(_metricsCollector.CollectNow());

    /// <summary>The latest snapshot narrowed to one device: its session, telemetry and alerts.</summary>
    public Task<ObservabilitySnapshot> GetDeviceObservabilityAsync(string deviceId)
    {
        var latest = GetLatestSnapshot();
        var sessions = latest.Sessions.Where(s => s.DeviceId.Value == deviceId).ToList();
        return Task.FromResult(_snapshotBuilder.Build(new MetricsSnapshot(latest.TakenAt, sessions)) with
        {
            ActiveAlerts = latest.GetAlerts(new Rensadex.Contracts.Primitives.DeviceId(deviceId))
        });
    }

    private void OnSnapshotCollected(object? sender, MetricsSnapshot metrics)
    {
        foreach (var session in metrics.Sessions)
            RecordTelemetry(session, metrics.TakenAt);

        var recent = metrics.Sessions
            .SelectMany(s => _telemetryStore.GetLatestAll(s.DeviceId).Keys
                .SelectMany(key => _telemetryStore.GetSeries(s.DeviceId, key, limit: AlertWindow)))
            .ToList();
        _alertEngine.Evaluate(recent);

        var snapshot = _snapshotBuilder.Build(metrics);
        _latest = snapshot;
        _streamHub.Publish(snapshot);
    }

    /// <summary>
    /// Writes one reading per metric only when the session's heartbeat counters moved since the
    /// last reading, so one probe result is never counted as several consecutive readings.
    /// Latency is written only when a probe succeeded since then.
    /// </summary>
    private void RecordTelemetry(SessionHealthSummary session, DateTimeOffset at)
    {
        var m = session.Metrics;
        var latest = _telemetryStore.GetLatestAll(session.DeviceId);
        double? Last(MetricDefinition metric) => latest.TryGetValue(metric.Key, out var p) ? p.NumericValue : null;

        var newSuccess = Last(MetricDefinition.HeartbeatCount) != m.HeartbeatCount;
        var newFailure = Last(MetricDefinition.FailedHeartbeatCount) != m.FailedHeartbeatCount;
        if (m.LastProbeAt is null || (!newSuccess && !newFailure))
            return;

        void Write(MetricDefinition metric, double value) =>
            _telemetryStore.Record(session.DeviceId, metric, TelemetryValue.Of(value), at);

        if (newSuccess && m.LastLatencyMs is { } latency)
            Write(MetricDefinition.LatencyMs, latency);
        Write(MetricDefinition.AvailabilityPct, m.AvailabilityPercent);
        Write(MetricDefinition.HeartbeatCount, m.HeartbeatCount);
        Write(MetricDefinition.FailedHeartbeatCount, m.FailedHeartbeatCount);
        Write(MetricDefinition.ReconnectCount, m.ReconnectCount);
        Write(MetricDefinition.CommandsDispatched, m.CommandsDispatched);
        Write(MetricDefinition.CommandsFailed, m.CommandsFailed);
        if (m.AverageCommandLatencyMs is { } commandLatency)
            Write(MetricDefinition.CommandLatencyMs, commandLatency);
    }
}
