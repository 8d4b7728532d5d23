/*
 * Assembles a diagnostic snapshot on demand from the driver runtime, driver loader configuration,
 * failure tracker, device registry, discovery providers and connectivity tracker.
 * BuildSnapshotAsync is the entry point: it gathers driver diagnostics, the equipment summary and
 * connectivity first, because the health evaluator needs all three. It then reads runtime and
 * resource figures from the current process. The only state carried from one call to the next is
 * when health first left Healthy, and that is fed back into the next evaluation.
 * CollectDiagnosticsAscii only formats a snapshot that has already been built and queries nothing
 * itself.
 */
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Drivers;
using Rensadex.DriverRuntime;
using System.Diagnostics;

namespace Rensadex.ExternalApiGateway.Diagnostics;

/// <summary>
/// Builds a DiagnosticSnapshot by querying all live subsystems.
/// Each call produces a fresh snapshot — no caching.
/// </summary>
public sealed class DiagnosticsAggregator
{
    private LocalDriverRuntime _driverRuntime;
    private DriverLoader _driverLoader;
    private DriverInitializationTracker _driverFailures;
    private IDeviceRegistry _deviceRegistry;
    private IEnumerable<IDiscoveryProvider> _discoveryProviders;
    private ConnectivityTracker _connectivityTracker;
    private HealthEvaluator _healthEvaluator;
    private GatewayConfigHolder _configHolder;
    /// <summary>
    /// Invoked once per snapshot, so each snapshot reflects the connection state at that moment.
    /// </summary>
    private Func<Rensadex.RuntimeGateway.GatewayConnectionState> _connectionStateAccessor;
    /// <summary>
    /// Base for uptime: each runtime info reports the current UTC time minus this value.
    /// </summary>
    private DateTimeOffset _startedAt;
    /// <summary>
    /// Mutable across snapshots: null while healthy, otherwise the UTC time of the first snapshot
    /// in the current non-healthy run.
    /// </summary>
    private DateTimeOffset? _degradedSince;

    /// <summary>
    /// Only stores its dependencies; none of them is queried until a snapshot is built.
    /// </summary>
    public DiagnosticsAggregator(
        LocalDriverRuntime driverRuntime,
        DriverLoader driverLoader,
        DriverInitializationTracker driverFailures,
        IDeviceRegistry deviceRegistry,
        IEnumerable<IDiscoveryProvider> discoveryProviders,
        ConnectivityTracker connectivityTracker,
        HealthEvaluator healthEvaluator,
        GatewayConfigHolder configHolder,
        Func<Rensadex.RuntimeGateway.GatewayConnectionState> connectionStateAccessor,
        DateTimeOffset startedAt)
    {
        _driverRuntime = driverRuntime;
        _driverLoader = driverLoader;
        _driverFailures = driverFailures;
        _deviceRegistry = deviceRegistry;
        _discoveryProviders = discoveryProviders;
        _connectivityTracker = connectivityTracker;
        _healthEvaluator = healthEvaluator;
        _configHolder = configHolder;
        _connectionStateAccessor = connectionStateAccessor;
        _startedAt = startedAt;
    }

    /// <summary>
    /// The snapshot as plain ASCII text, one fact per line, for pasting where JSON does not fit;
    /// characters outside ASCII become '?'.
    /// </summary>
    public string CollectDiagnosticsAscii(DiagnosticSnapshot snapshot)
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine($"status: {snapshot.Health.Status} (ready: {snapshot.Health.Ready}, live: {snapshot.Health.Live})");
        // The "c" format prints uptime as [d.]hh:mm:ss[.fffffff], so one day and two hours appears
        // as 1.02:00:00.
        text.AppendLine($"runtime: {snapshot.Runtime.Version} on {snapshot.Runtime.OperatingSystem}, process {snapshot.Runtime.ProcessId}, up {snapshot.Runtime.Uptime:c}");
        text.AppendLine($"resources: {snapshot.Resources.CpuPercent:F1}% cpu, {snapshot.Resources.MemoryWorkingSetMb} MB, {snapshot.Resources.ThreadCount} threads");
        text.AppendLine($"gateway: {snapshot.Connectivity.GatewayConnection} ({snapshot.Connectivity.Quality})");
        foreach (var component in snapshot.Health.Components)
            text.AppendLine($"component {component.Name}: {component.Status} {component.Detail}");
        foreach (var driver in snapshot.Drivers)
            text.AppendLine($"driver {driver.DriverId}: {driver.State} {string.Join("; ", driver.InitializationErrors)}");
        text.AppendLine($"equipment: {snapshot.Equipment.ConnectedCount} connected, {snapshot.Equipment.DiscoveredCount} discovered, {snapshot.Equipment.OfflineCount} offline");
        foreach (var reason in snapshot.Health.FailureReasons)
            text.AppendLine($"failure {reason.Component}/{reason.Code} [{reason.Severity}]: {reason.Message}");
        text.AppendLine($"generated: {snapshot.GeneratedAt:O}");
        // The filter works on UTF-16 chars, so "é" becomes "?" and a character stored as a
        // surrogate pair becomes "??".
        return new string(text.ToString().Select(c => c < 128 ? c : '?').ToArray());
    }

    public async Task<DiagnosticSnapshot> BuildSnapshotAsync(CancellationToken cancellationToken)
    {
        // Drivers, equipment and connectivity are built before health because the evaluator
        // consumes all three as signals.
        var driversDiag = await BuildDriverDiagnosticsAsync(cancellationToken).ConfigureAwait(false);
        var equipment = BuildEquipmentSummary();
        var connectivity = _connectivityTracker.Build(_connectionStateAccessor());
        // The evaluator receives the degraded start time as it stood before this snapshot, so on
        // the first unhealthy snapshot it sees null.
        var health = _healthEvaluator.Evaluate(new DiagnosticSignals(driversDiag, equipment, connectivity), _degradedSince);
        // Keeps the earliest timestamp while status stays non-Healthy and resets to null once
        // Healthy returns. Example: unhealthy at T1 stores T1, unhealthy again at T2 keeps T1,
        // healthy at T3 clears it.
        _degradedSince = health.Status != HealthStatus.Healthy ? (_degradedSince ?? DateTimeOffset.UtcNow) : null;

        return new DiagnosticSnapshot(
            SchemaVersion: 1,
            Runtime: BuildRuntimeInfo(),
            Health: health,
            Resources: BuildResourceUsage(),
            Connectivity: connectivity,
            Drivers: driversDiag,
            Equipment: equipment,
            GeneratedAt: DateTimeOffset.UtcNow);
    }

    // ── Private builders ────────────────────────────────────────────────────

    private RuntimeInfo BuildRuntimeInfo()
    {
        // The process handle is disposed when the method returns; only its Id is read.
        using var process = Process.GetCurrentProcess();
        var cfg = _configHolder.Config;
        // Version and BuildId both come from the entry assembly version and fall back to "0.0.0"
        // when it has none; a null config yields an empty control plane URL.
        return new RuntimeInfo(
            Version: typeof(global::Program).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            BuildId: typeof(global::Program).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            StartedAt: _startedAt,
            Uptime: DateTimeOffset.UtcNow - _startedAt,
            ProcessId: process.Id,
            OperatingSystem: Environment.OSVersion.ToString(),
            Configuration: new ConfigurationSummary(
                ControlPlaneUrl: cfg?.ControlPlaneUrl ?? string.Empty,
                ConfiguredDriverCount: _driverLoader.Config.Drivers.Count,
                EnabledDriverCount: _driverLoader.Config.Drivers.Count(d => d.Enabled)));
    }

    private static ResourceUsage BuildResourceUsage()
    {
        using var process = Process.GetCurrentProcess();
        process.Refresh();

        var cpu = 0.0; // CPU sampling requires real-time; 0 at snapshot time (non-blocking)
        // Integer division truncates, so 157,286,399 bytes reports 149 MB, not 150.
        var memoryMB = process.WorkingSet64 / (1024L * 1024L);
        var threads = process.Threads.Count;
        // The handle count is reported only on Windows and is null on every other OS.
        var handles = OperatingSystem.IsWindows() ? (int?)process.HandleCount : null;

        return new ResourceUsage(
            CpuPercent: cpu,
            MemoryWorkingSetMb: memoryMB,
            ThreadCount: threads,
            HandleCount: handles,
            Storage: new StorageUsage(UsedMb: 0L, TotalMb: null),
            Network: new NetworkStatus(Reachable: true, Detail: string.Empty));
    }

    /// <summary>
    /// Loaded drivers come first, each with its runtime health state and any recorded error. After
    /// them come enabled configured drivers that never loaded but have recorded errors, reported as
    /// Degraded. An enabled driver that neither loaded nor recorded an error does not appear.
    /// </summary>
    private async Task<IReadOnlyList<DriverDiagnostic>> BuildDriverDiagnosticsAsync(CancellationToken cancellationToken)
    {
        var result = new List<DriverDiagnostic>();

        // Health is queried one driver at a time; cancellation stops the loop at the pending
        // await.
        foreach (var driverId in _driverRuntime.LoadedDriverIds)
        {
            var health = await _driverRuntime.GetHealthAsync(driverId, cancellationToken).ConfigureAwait(false);
            // The tracker keeps only the latest failure, so each list has zero or one message; a
            // loaded driver still shows one until it is cleared.
            var errors = _driverFailures.GetErrors(driverId.Value);
            result.Add(new DriverDiagnostic(
                DriverId: driverId.Value,
                State: health.ToString(),
                InitializationErrors: errors));
        }

        // Also surface drivers that failed to load (never registered in LocalDriverRuntime)
        foreach (var entry in _driverLoader.Config.Drivers.Where(e => e.Enabled))
        {
            // A driver already listed from the runtime is skipped, so no id appears twice.
            if (result.Any(d => d.DriverId == entry.Id)) continue;
            var errors = _driverFailures.GetErrors(entry.Id);
            // Drivers without recorded errors are omitted, so no Degraded entry is created without
            // an error to explain it.
            if (errors.Count > 0)
                result.Add(new DriverDiagnostic(entry.Id, DriverState.Degraded.ToString(), errors));
        }

        return result;
    }

    private EquipmentSummary BuildEquipmentSummary()
    {
        var all = _deviceRegistry.GetAll();
        // Devices in any other lifecycle state fall into none of these counts.
        var connected    = all.Count(d => d.State.Lifecycle is DeviceLifecycle.Running or DeviceLifecycle.Synchronized);
        var offline      = all.Count(d => d.State.Lifecycle is DeviceLifecycle.Offline);
        var discovered   = all.Count(d => d.State.Lifecycle is DeviceLifecycle.Discovered);

        // Takes up to 10 devices with a non-empty LastError, newest LastSeenAt first. Each is
        // formatted as "name: error" and redacted, so "Pump: password=abc" becomes "Pump:
        // password=***REDACTED***".
        var recentErrors = all
            .Where(d => !string.IsNullOrEmpty(d.State.LastError))
            .OrderByDescending(d => d.State.LastSeenAt)
            .Take(10)
            .Select(d => DiagnosticRedactor.Redact($"{d.DisplayName}: {d.State.LastError}"))
            .ToList();

        // Builds one protocol entry per discovery provider, with its connection types converted to
        // strings.
        var protocols = _discoveryProviders
            .Select(p => new ProtocolStatus(
                ProviderName: p.ProviderName,
                ConnectionTypes: p.SupportedConnectionTypes.Select(c => c.ToString()).ToList()))
            .ToList();

        return new EquipmentSummary(
            ConnectedCount: connected,
            DiscoveredCount: discovered,
            OfflineCount: offline,
            Protocols: protocols,
            RecentCommunicationErrors: recentErrors);
    }
}
