/*
 * Builds one start/stop unit from the runtime subsystems and, in its constructor, connects their
 * events. The coordinator subscribes to heartbeat, health and reconnect events, and each completed
 * heartbeat probe is passed to the health monitor for evaluation. StartAsync starts the five
 * listed subsystems in order and StopAsync stops them in reverse. The coordinator is wired but is
 * not in that list.
 */
using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Composes all runtime subsystems into a single startable unit.
/// </summary>
public sealed class RuntimeOperationEngine
{
    private readonly IRuntimeSubsystem[] _subsystems;
    private bool _started;

    public DriverSessionManager SessionManager { get; }
    public HeartbeatScheduler HeartbeatScheduler { get; }
    public HealthMonitor HealthMonitor { get; }
    public ReconnectEngine ReconnectEngine { get; }
    public MetricsCollector MetricsCollector { get; }
    public SessionCoordinator SessionCoordinator { get; }

    public RuntimeOperationEngine(
        DriverSessionManager sessionManager,
        HeartbeatScheduler heartbeatScheduler,
        HealthMonitor healthMonitor,
        ReconnectEngine reconnectEngine,
        MetricsCollector metricsCollector,
        SessionCoordinator sessionCoordinator)
    {
        SessionManager = sessionManager;
        HeartbeatScheduler = heartbeatScheduler;
        HealthMonitor = healthMonitor;
        ReconnectEngine = reconnectEngine;
        MetricsCollector = metricsCollector;
        SessionCoordinator = sessionCoordinator;

        sessionCoordinator.Wire(heartbeatScheduler, healthMonitor, reconnectEngine);

        // Added after Wire, so the coordinator's own ProbeCompleted handler runs before this
        // evaluation for each probe.
        heartbeatScheduler.ProbeCompleted += (_, e) => healthMonitor.Evaluate(e.Session, e.Result);

        _subsystems = [sessionManager, heartbeatScheduler, healthMonitor, reconnectEngine, metricsCollector];
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Stopping does not reset this flag, so after the first call StartAsync returns at once.
        if (_started) return;
        _started = true;

        foreach (var subsystem in _subsystems)
            await subsystem.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stop in reverse order
        foreach (var subsystem in _subsystems.Reverse())
        {
            // Each failure is swallowed so the remaining subsystems are still stopped.
            try { await subsystem.StopAsync(cancellationToken).ConfigureAwait(false); }
            catch { /* defensive — never throw on shutdown */ }
        }
    }
}
