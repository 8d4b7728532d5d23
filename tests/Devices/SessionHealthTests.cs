using Rensadex.Contracts.Devices;
using Rensadex.DeviceRegistry;

namespace Rensadex.Tests.Devices;

public class SessionHealthTests
{
    /// <summary>
    /// Upper bound for every wait, so a missing event fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Row 1: one reconnect failure with 3 attempts allowed succeeds on attempt 2, Operational. Row
    /// 2: 9 failures with 2 attempts allowed is exhausted, Lost.
    /// </summary>
    [Theory]
    [InlineData(1, 3, "Reconnect succeeded after 2 attempt(s)", DeviceLifecycle.Operational)]
    [InlineData(9, 2, "Reconnect exhausted after 2 attempt(s)", DeviceLifecycle.Lost)]
    public async Task Failed_heartbeats_lead_to_reconnect_attempts_by_the_policy(
        int reconnectFailures, int maxAttempts, string logged, DeviceLifecycle lifecycle)
    {
        using var f = new DeviceFixture();
        var id = f.Add();
        // The heartbeat probe fails three times at a 10 ms interval, which starts the reconnect.
        var heartbeat = new HeartbeatScheduler(f.Sessions, f.Profiles, [new ScriptedProbe(3)], TimeSpan.FromMilliseconds(10));
        var policy = ReconnectPolicy.Default with { MaxAttempts = maxAttempts, InitialDelay = TimeSpan.FromMilliseconds(5) };
        var reconnect = new ReconnectEngine(f.Sessions, f.Profiles, [new ScriptedProbe(reconnectFailures)], policy);
        var log = new SessionEventLog();
        var runtime = new RuntimeOperationEngine(f.Sessions, heartbeat, new HealthMonitor(), reconnect,
            new MetricsCollector(f.Sessions), new SessionCoordinator(f.Registry, reconnect, log));
        // The lifecycle is read as the outcome is reported, after the coordinator has applied it.
        var outcome = new TaskCompletionSource<(ReconnectResultEventArgs, DeviceLifecycle)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult: the first outcome wins and any later one is ignored.
        reconnect.ReconnectSucceeded += (_, e) => outcome.TrySetResult((e, f.Registry.TryGet(id)!.State.Lifecycle));
        reconnect.ReconnectExhausted += (_, e) => outcome.TrySetResult((e, f.Registry.TryGet(id)!.State.Lifecycle));
        f.Sessions.OpenSession(id, DeviceFixture.Driver);

        await runtime.StartAsync(default);
        var (result, lifecycleAtOutcome) = await outcome.Task.WaitAsync(Wait);
        await runtime.StopAsync(default);

        Assert.Equal(id, result.DeviceId);
        Assert.Equal(lifecycle, lifecycleAtOutcome);
        Assert.Contains(log.GetEntries(id), e => e.Message.StartsWith(logged));
    }

    [Fact]
    public async Task Latency_alert_fires_after_the_configured_consecutive_readings_and_clears()
    {
        using var f = new DeviceFixture();
        var id = f.Add();
        var session = f.Sessions.OpenSession(id, DeviceFixture.Driver);
        var telemetry = new InMemoryTelemetryStore();
        var alerts = new AlertEngine([new SustainedAlertPolicy
        {
            PolicyId = "latency-high", Label = "High Latency", Severity = AlertSeverity.Warning,
            Metric = MetricDefinition.LatencyMs, Threshold = 300, Direction = ThresholdDirection.Above, ConsecutiveReadings = 3
        }]);
        var hub = new RuntimeEventStreamHub();
        // A 5 ms interval makes many metric passes see each heartbeat reading.
        var metrics = new MetricsCollector(f.Sessions, TimeSpan.FromMilliseconds(5));
        var observability = new ObservabilityEngine(metrics, telemetry, alerts, new ObservabilitySnapshotBuilder(telemetry, alerts), hub);
        // Subscribed before the engines start, so no snapshot is missed.
        var stream = hub.Subscribe();
        await observability.StartAsync(default);
        await metrics.StartAsync(default);

        // One heartbeat per reading; each is seen by many metric passes but counts once.
        var activeAfterEachReading = new List<int>();
        foreach (var latency in new[] { 400.0, 450, 500, 100 })
        {
            session.RecordProbeResult(HealthProbeResult.Healthy(ProbeType.Synthetic, latency));
            ObservabilitySnapshot snapshot;
            // Earlier snapshots may still show the previous reading; skip to the first one
            // carrying this latency.
            do snapshot = await stream.ReadAsync().AsTask().WaitAsync(Wait);
            while (!snapshot.GetTelemetry(id).Any(p => p.Metric == MetricDefinition.LatencyMs && p.NumericValue == latency));
            activeAfterEachReading.Add(snapshot.GetAlerts(id).Count);
        }
        await metrics.StopAsync(default);

        // Threshold 300 above for 3 readings: 400 and 450 build up, 500 raises the alert, 100
        // clears it.
        Assert.Equal([0, 0, 1, 0], activeAfterEachReading);
        var alert = Assert.Single(alerts.GetAllAlerts(id));
        // A cleared alert is kept but marked inactive.
        Assert.False(alert.IsActive);
    }
}
