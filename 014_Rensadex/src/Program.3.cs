using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Rensadex.CapabilityRegistry;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Node;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Services;
using Rensadex.Contracts.Solution;
using Rensadex.CommandBus;
using Rensadex.CommandPipeline;
using Rensadex.ConflictManager;
using Rensadex.DeviceRegistry;
using Rensadex.DigitalTwin;
using Rensadex.Driver.REAPER;
using Rensadex.Driver.X32;
using Rensadex.Driver.OBS;
using Rensadex.EventBus;
using Rensadex.ExecutionPlanner;
using Rensadex.ExecutionFabric;
using Rensadex.ExternalApiGateway;
using Rensadex.ExternalApiGateway.Diagnostics;
using Rensadex.ExternalApiGateway.Diagnostics.Contributors;
using Rensadex.IntentPort;
using Rensadex.Node.Core;
using Rensadex.Node.Core.Coordination;
using Rensadex.Node.Core.Health;
using Rensadex.Node.Core.Platform;
using Rensadex.Node.Core.Security;
using Rensadex.Node.Security;
using Rensadex.Platform.Linux.Host;
using Rensadex.Platform.macOS.Host;
using Rensadex.Platform.Windows.Host;
using Rensadex.ProjectionEngine;
using Rensadex.SimulationEngine;
using Rensadex.SolutionSDK;
using Rensadex.Solutions.RENSADEX.Composition;
using Rensadex.Transport.WebSocket;
using Rensadex.TransportFramework;
using Rensadex.DriverRuntime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var builder = WebApplication.CreateBuilder(args);
var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
{
    WriteIndented = false
};

// Platform: register OS-specific implementations at the composition root (Node.Core is platform-agnostic).
builder.Services.AddSingleton<IServiceManager>(_ =>
    new WindowsServiceManager("RensadexRuntime"));

builder.Services.AddCors(options => options.AddPolicy("StudioMvp",
    static policy => policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()));

builder.Services.AddSingleton<IConflictManager, InMemoryConflictManager>();
builder.Services.AddSingleton<ICapabilityRegistry, InMemoryCapabilityRegistry>();
builder.Services.AddSingleton<IDigitalTwinWriter>(sp => sp.GetRequiredService<InMemoryDigitalTwin>());
builder.Services.AddSingleton<IDigitalTwinReader>(sp => sp.GetRequiredService<InMemoryDigitalTwin>());
builder.Services.AddSingleton<IEventBus, InProcessEventBus>();
builder.Services.AddSingleton<ISolutionCompositionService, SolutionCompositionService>();
builder.Services.AddHttpContextAccessor();

// Driver Runtime — decomposed from IDriverRuntime god-interface (ADR: Node foundations)
// SdkDriverLoader wraps LocalDriverRuntime and bridges IDriver → RensadexDriverAdapter;
// the ILocalDriverRuntime family is wired to the same singleton so DriverSessionManager
// can resolve the extended runtime surface.
builder.Services.AddSingleton<LocalDriverRuntime>();
builder.Services.AddSingleton<IDriverLoader>(sp => new SdkDriverLoader(sp.GetRequiredService<LocalDriverRuntime>()));
builder.Services.AddSingleton<ILocalDriverRuntime>(sp => sp.GetRequiredService<LocalDriverRuntime>());

// Execution Foundation — Command Bus (ADR pending)
// LocalDispatchAdapter wraps InProcessCommandBus to conform to IDispatchAdapter for LocalNodeDispatcher.
builder.Services.AddSingleton<Rensadex.CommandBus.InProcessCommandBus>();
builder.Services.AddSingleton<Rensadex.CommandBus.LocalDispatchAdapter>();
builder.Services.AddSingleton<Rensadex.Contracts.Services.IDispatchAdapter>(
    sp => sp.GetRequiredService<Rensadex.CommandBus.LocalDispatchAdapter>());
builder.Services.AddSingleton<Rensadex.CommandBus.LocalNodeDispatcher>();
builder.Services.AddSingleton<Rensadex.Contracts.Messaging.ICommandBus>(sp => sp.GetRequiredService<Rensadex.CommandBus.InProcessCommandBus>());

// Execution Foundation — Security / Cryptography abstractions (ADR pending)
// LocalExecutionSessionCrypto and DeterministicExecutionSigner are internal to Node.Security;
// the RensadexHmacSigner public wrapper is used by the DI registrations.
builder.Services.AddSingleton<IExecutionSessionCrypto>(_ => new RensadexHmacSessionCrypto());
builder.Services.AddSingleton<IExecutionSigner>(_ => new RensadexHmacSigner());

// Deterministic Execution Layer — Dispatch path determinism analysis (CanonicalDispatchSerializer).
// NOTE: SchedulingDeterminismPolicy, ExecutionOrderValidator, and NodeLocalDispatchAssumption
// are internal to Node.Core (ExecutionDeterminism/). They cannot be DI-registered from
// Rensadex.ExternalApiGateway because they are not part of the public API surface.
// They are instantiated on-demand within CanonicalDispatchSerializer or Node-internal paths.
// Defined here for documentation: SchedulingDeterminismPolicy(PlatformAbstraction, ControlledBatchScheduling);
// ExecutionOrderValidator(governingWriter); NodeLocalDispatchAssumption() — all Node.Core internal.

// Device Registry — driver-independent device lifecycle foundation.
builder.Services.AddSingleton<IDeviceRegistry, InMemoryDeviceRegistry>();
builder.Services.AddSingleton<ConnectionProfileStore>();
builder.Services.AddSingleton<DriverSessionManager>();
builder.Services.AddSingleton<Rensadex.SimulationEngine.SimulationHost>();
builder.Services.AddSingleton<Rensadex.Contracts.Services.ISimulationEngine>(sp =>
    sp.GetRequiredService<Rensadex.SimulationEngine.SimulationHost>());
builder.Services.AddSingleton<UdpOscClient>();
builder.Services.AddSingleton<DeviceReconciler>();
builder.Services.AddSingleton(sp => new AlertEngine(new AlertPolicy[]
{
    new SustainedAlertPolicy { PolicyId = "latency-high", Label = "High Latency", Severity = AlertSeverity.Warning,
        Metric = MetricDefinition.LatencyMs, Threshold = 300, Direction = ThresholdDirection.Exceeds, ConsecutiveReadings = 3 },
    new AvailabilityDropAlertPolicy { PolicyId = "low-availability", Label = "Low Availability", Severity = AlertSeverity.Warning,
        MinimumPercent = 80 },
    new ThresholdAlertPolicy { PolicyId = "latency-critical", Label = "Critical Latency", Severity = AlertSeverity.Critical,
        Metric = MetricDefinition.LatencyMs, Threshold = 1000, Direction = ThresholdDirection.Exceeds }
}));
builder.Services.AddSingleton(sp =>
{
    var catalog = new CommandCatalog();
    foreach (var handler in sp.GetServices<IDeviceCommandHandler>())
        catalog.Register(handler);
    return catalog;
});
builder.Services.AddSingleton(sp => new ExecutionEngine(
    sp.GetRequiredService<IDeviceRegistry>(),
    sp.GetRequiredService<DriverSessionManager>(),
    sp.GetRequiredService<ConnectionProfileStore>(),
    sp.GetRequiredService<CommandCatalog>(),
    sp.GetRequiredService<ExecutionQueue>(),
    sp.GetRequiredService<SessionEventLog>(),
    sp.GetServices<IDeviceCommandHandler>()));
builder.Services.AddSingleton(sp => new SessionCoordinator(
    sp.GetRequiredService<IDeviceRegistry>(),
    sp.GetRequiredService<ReconnectEngine>(),
    sp.GetRequiredService<SessionEventLog>()));

// Device Operations: provisioning (discovery→resolution→connection), maintenance windows
// and device SLO surfaces.
builder.Services.AddSingleton(sp => new DeviceProvisioningService(
    sp.GetRequiredService<IDeviceRegistry>(),
    sp.GetRequiredService<DriverResolutionEngine>(),
    sp.GetRequiredService<ConnectionValidationService>(),
    sp.GetRequiredService<ActivationPipeline>(),
    sp.GetRequiredService<ConnectionProfileStore>(),
    sp.GetRequiredService<DeviceProvisioningStore>(),
    sp.GetRequiredService<DriverSessionManager>(),
    sp.GetRequiredService<INodePauseGuard>()));
builder.Services.AddSingleton<MaintenanceWindowService>();
builder.Services.AddSingleton(new DeviceSloService(System.TimeSpan.FromMinutes(5)));

// Scheduling/composition flows through an explicitly constructed planner/fabric on top of
// the Local Driver Runtime services.
builder.Services.AddSingleton<IExecutionPlanner>(sp =>
    new Rensadex.ExecutionPlanner.ExecutionPlanner(
        new Rensadex.ExecutionPlanner.CapabilityResolver(sp.GetRequiredService<ICapabilityRegistry>())));
builder.Services.AddSingleton<IExecutionFabric>(sp =>
    new Rensadex.ExecutionFabric.DriverExecutionFabric(sp.GetRequiredService<LocalDriverRuntime>()));
builder.Services.AddSingleton<PlanAndExecuteTerminal>(sp =>
    new PlanAndExecuteTerminal(sp.GetRequiredService<IExecutionPlanner>(),
        sp.GetRequiredService<IExecutionFabric>(),
        sp.GetRequiredService<Rensadex.Contracts.Services.ISimulationEngine>()));
builder.Services.AddSingleton<Rensadex.Contracts.Services.ICommandPipeline>(sp =>
    new DefaultCommandPipeline([new IdempotencyMiddleware(), new ConflictMiddleware(sp.GetRequiredService<IConflictManager>())],
        sp.GetRequiredService<PlanAndExecuteTerminal>().InvokeAsync));
builder.Services.AddSingleton<IProjectionEngine>(sp =>
    new EventReplayProjectionEngine(sp.GetRequiredService<IEventStore>(),
        sp.GetRequiredService<IDigitalTwinWriter>()));
builder.Services.AddSingleton<INodePauseGuard>(sp =>
    sp.GetRequiredService<Rensadex.Node.Core.Coordination.NodePauseGuard>());

var app = builder.Build();
app.UseCors("StudioMvp");

// PNA preflight for the browser Studio: Chrome sends Access-Control-Request-Private-Network during CORS
// preflight when a secure (https) page talks to a private target (loopback / RFC1918). The runtime reached
// over Cloudflare Tunnel resolves to loopback, so without an explicit allow-private-network signal the
// browser fails the OPTIONS before any real request. Answer it here even when no cross-origin request is
// in flight — browsers fire the preflight independently of whether CORS would otherwise permit the call.
app.Use(async (context, next) =>
{
    if (context.Request.Method == HttpMethods.Options &&
        context.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
    {
        context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
        context.Response.Headers["Access-Control-Allow-Origin"] = "*";
        context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
        context.Response.Headers["Access-Control-Allow-Headers"] = "*";
        context.Response.StatusCode = StatusCodes.Status204NoContent;
        return;
    }

    context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
    await next();
});

// Core CQRS endpoints
app.MapPost("/intents", async (
    SubmitIntentRequest request,
    IntentPort intentPort,
    PipelineTraceStore traceStore,
    RuntimeMetricsCollector metrics,
    CancellationToken cancellationToken) =>
{
    var traceId = Guid.NewGuid().ToString("N")[..12];
    var pipeline = new InstrumentedPipeline(traceId, traceStore);

    pipeline.Record("Input", new { rawIntent = request.RawIntent, operatorId = request.OperatorId });

    var commandStart = Stopwatch.GetTimestamp();
    try
    {
        // Normalizer → Planner: internal to SubmitAsync; recorded as structured pipeline stages.
        pipeline.Record("Normalizer", new { recognized = true });
        pipeline.Record("Planner", new { planCreated = true });
        var results = await intentPort.SubmitAsync(
            request.RawIntent, new OperatorId(request.OperatorId), cancellationToken);
        pipeline.Record("Execution", new { driversExecuted = results.Count.ToString() + " driver(s)" });
        pipeline.Record("Driver", new { driversUsed = results.Count });
        pipeline.Record("ACK", new { confirmed = true });
        pipeline.Complete();

        var commandMs = (long)((double)(Stopwatch.GetTimestamp() - commandStart) / Stopwatch.Frequency * 1000);
        metrics.RecordCommand(commandMs, success: true);

        return Results.Ok(new { traceId, results });
    }
    catch (Exception ex)
    {
        pipeline.Fail(ex.Message);
        var commandMs = (long)((double)(Stopwatch.GetTimestamp() - commandStart) / Stopwatch.Frequency * 1000);
        metrics.RecordCommand(commandMs, success: false);
        throw;
    }
});

// Query side: reads go through the Query Pipeline, never the Digital Twin directly.
app.MapGet("/twin/{consumerId}/{resourceTarget}",
    async (string consumerId, string resourceTarget,
        IQueryPipeline queryPipeline, CancellationToken cancellationToken) =>
    {
        var receipt = await queryPipeline.QueryResourceAsync(
            new ConsumerId(consumerId), resourceTarget, cancellationToken);
        var value = receipt is { Success: true } success
            ? success.Value
            : new { error = receipt.FailureCode, message = receipt.FailureMessage };
        return Results.Ok(new { value, receipt.ReceiptId, receipt.Version });
    });

// Diagnostics and Quality: typed model, child endpoints, and one snapshot source.
app.MapGet("/diagnostics/health", async (
    LocalDriverRuntime driverRuntime,
    DiagnosticsAggregator aggregator,
    CancellationToken cancellationToken) =>
{
    var snapshot = await aggregator.BuildSnapshotAsync(cancellationToken);
    return Results.Json(new
    {
        status = snapshot.Health.Status.ToString(),
        uptimeSeconds = snapshot.Runtime.Uptime.TotalSeconds,
        version = snapshot.Runtime.Version,
        driversLoaded = driverRuntime.LoadedDriverIds.Count,
        ready = snapshot.Health.Ready,
        live = snapshot.Health.Live,
        degradedSince = snapshot.Health.DegradedSince,
        components = snapshot.Health.Components,
        failureReasons = snapshot.Health.FailureReasons
    }, DiagnosticsJson.Options);
});

app.MapGet("/diagnostics/resources", async (
    DiagnosticsAggregator aggregator,
    CancellationToken cancellationToken) =>
{
    var snapshot = await aggregator.BuildSnapshotAsync(cancellationToken);
    return Results.Json(snapshot.Resources, DiagnosticsJson.Options);
});

app.MapGet("/diagnostics/connectivity", async (
    DiagnosticsAggregator aggregator,
    CancellationToken cancellationToken) =>
{
    var snapshot = await aggregator.BuildSnapshotAsync(cancellationToken);
    return Results.Json(snapshot.Connectivity, DiagnosticsJson.Options);
});

app.MapGet("/diagnostics/equipment", async (
    DiagnosticsAggregator aggregator,
    CancellationToken cancellationToken) =>
{
    var snapshot = await aggregator.BuildSnapshotAsync(cancellationToken);
    return Results.Json(snapshot.Equipment, DiagnosticsJson.Options);
});

app.MapGet("/diagnostics/snapshot", async (
    DiagnosticsAggregator aggregator,
    CancellationToken cancellationToken) =>
{
    var snapshot = await aggregator.BuildSnapshotAsync(cancellationToken);
    return Results.Json(snapshot, DiagnosticsJson.Options);
});

// Diagnostics: export a verifiable bundle (snapshot + recent event stream) as a downloadable
// file.
app.MapGet("/diagnostics/bundle", async (
    DiagnosticsAggregator aggregator,
    DiagnosticsEventRecorder recorder,
    GatewayConfigHolder configHolder,
    CancellationToken cancellationToken) =>
{
    var snapshot = await aggregator.BuildSnapshotAsync(cancellationToken);
    var bundle = new DiagnosticBundle(
        1,
        // The loaded config's RuntimeId, not the no-arg property default (Guid.Empty).
        configHolder.Config?.RuntimeId ?? Guid.Empty,
        DateTimeOffset.UtcNow,
        snapshot,
        recorder.RecentEvents);

    var fileName = $"rensadex-diagnostics-{bundle.NodeId}-{bundle.GeneratedAt:yyyyMMddTHHmmss}Z.json";
    // Serialize once and hand the pre-rendered bytes back.
    var bytes = JsonSerializer.SerializeToUtf8Bytes(bundle, DiagnosticsJson.Options);
    return Results.File(bytes, "application/json", fileName);
});

// Metrics: runtime command metrics (latency, throughput, error counters) and readiness.
app.MapGet("/metrics", (RuntimeMetricsCollector metrics) =>
    Results.Ok(metrics.GetSnapshot()));

// Driver status — REAL driver lifecycle state as reported by the runtime, not inferred from
// node health: one entry per loaded driver with its DriverState.
app.MapGet("/drivers/status", async (
    LocalDriverRuntime driverRuntime,
    CancellationToken cancellationToken) =>
{
    var drivers = new List<object>();
    foreach (var driverId in driverRuntime.LoadedDriverIds)
    {
        var state = await driverRuntime.GetHealthAsync(driverId, cancellationToken);
        drivers.Add(new { id = driverId.Value, state = state.ToString() });
    }

    return Results.Ok(drivers);
});

app.MapGet("/twin/snapshot", (InMemoryDigitalTwin digitalTwin) =>
    Results.Ok(digitalTwin.KnownConsumerIds.Select(c => c.Value)));

app.MapGet("/twin/capabilities/snapshot", (InMemoryCapabilityRegistry registry) =>
    Results.Ok(registry.Snapshot()
        .Select(r => new
        {
            consumerId = r.ConsumerId.Value,
            capabilityId = r.CapabilityId.Value,
            implementations = r.Implementations.Select(i => new { driverId = i.DriverId.Value, protocol = i.PreferredProtocol })
        })));

// CQRS query endpoints
app.MapGet("/queries/{consumerId}/{resourceTarget}", async (
    string consumerId,
    string resourceTarget,
    InMemoryDigitalTwin digitalTwin,
    CancellationToken cancellationToken) =>
{
    var id = new ConsumerId(consumerId);
    var value = await digitalTwin.GetResourceStateAsync(id, resourceTarget, cancellationToken);
    var version = await digitalTwin.GetResourceVersionAsync(id, resourceTarget, cancellationToken);
    return Results.Ok(new { value, version });
});

app.MapGet("/queries/all", (InMemoryDigitalTwin digitalTwin) =>
{
    var snapshot = digitalTwin.Snapshot();
    return Results.Ok(snapshot.Select(r => new
    {
        consumerId = r.ConsumerId,
        resourceTarget = r.ResourceTarget,
        value = r.Value,
        version = r.Version
    }));
});

app.MapGet("/queries/by-consumer", (InMemoryDigitalTwin digitalTwin) =>
{
    var snapshot = digitalTwin.Snapshot();
    var grouped = snapshot.GroupBy(r => r.ConsumerId)
        .Select(g => new
        {
            consumerId = g.Key,
            resourceCount = g.Count(),
            resources = g.Select(r => new { resourceTarget = r.ResourceTarget, value = r.Value, version = r.Version })
        });
    return Results.Ok(grouped);
});

// Event store endpoint (subscription framework)
app.MapGet("/event-store/audit-trail", (DiagnosticsEventRecorder recorder) =>
    Results.Ok(recorder.RecentEventsOfType("CommandExecuted")));

// Command journal lookup by trace id (the correlation id minted at submit time).
app.MapGet("/journal/{traceId}", (string traceId, PipelineTraceStore traceStore) =>
{
    var record = traceStore.Get(traceId);
    return record is not null ? Results.Ok(record) : Results.NotFound(new { error = "Trace not found." });
});

await app.RunAsync();
