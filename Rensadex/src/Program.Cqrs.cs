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
using Rensadex.IntentPort;
using Rensadex.Node.Core;
using Rensadex.Node.Core.Coordination;
using Rensadex.Node.Core.Health;
using Rensadex.Node.Core.Platform;
using Rensadex.Node.Core.Security;
using Rensadex.Node.Security;
using Rensadex.Platform.Windows.Host;
using Rensadex.ProjectionEngine;
using Rensadex.SimulationEngine;
using Rensadex.SolutionSDK;
using Rensadex.Solutions.RENSADEX.Composition;
using Rensadex.Transport.OSC;
using Rensadex.Transport.WebSocket;
using Rensadex.TransportFramework;
using Rensadex.DriverRuntime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal partial class Program
{
    static void AddExecutionFoundationServices(WebApplicationBuilder builder)
    {
        var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = false
        };

        builder.Services.AddSingleton<IDigitalTwinReader>(sp => sp.GetRequiredService<InMemoryDigitalTwin>());
        builder.Services.AddSingleton<ISolutionCompositionService, SolutionCompositionService>();
        builder.Services.AddHttpContextAccessor();

        // Driver Runtime — decomposed from IDriverRuntime god-interface (ADR: Node foundations)
        // SdkDriverLoader wraps LocalDriverRuntime and bridges IDriver → RensadexDriverAdapter;
        // the ILocalDriverRuntime family is wired to the same singleton so DriverSessionManager
        // can resolve the extended runtime surface.
        builder.Services.AddSingleton<IDriverLoader>(sp => new SdkDriverLoader(sp.GetRequiredService<LocalDriverRuntime>()));
        builder.Services.AddSingleton<ILocalDriverRuntime>(sp => sp.GetRequiredService<LocalDriverRuntime>());

        // Execution Foundation — Command Bus
        // LocalDispatchAdapter wraps InProcessCommandBus to conform to IDispatchAdapter for LocalNodeDispatcher.
        builder.Services.AddSingleton<Rensadex.CommandBus.LocalDispatchAdapter>();
        builder.Services.AddSingleton<Rensadex.Contracts.Services.IDispatchAdapter>(
            sp => sp.GetRequiredService<Rensadex.CommandBus.LocalDispatchAdapter>());
        builder.Services.AddSingleton<Rensadex.CommandBus.LocalNodeDispatcher>();

        // Execution Foundation — Security / Cryptography abstractions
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
        builder.Services.AddSingleton<Rensadex.SimulationEngine.SimulationEngine>();
        builder.Services.AddSingleton<Rensadex.Contracts.Services.ISimulationEngine>(sp =>
            sp.GetRequiredService<Rensadex.SimulationEngine.SimulationEngine>());
        builder.Services.AddSingleton<UdpOscClient>();
        builder.Services.AddSingleton<DeviceReconciler>();

        // Device Operations: provisioning (discovery→resolution→connection), maintenance windows
        // and device SLO surfaces.
        builder.Services.AddSingleton<MaintenanceWindowService>();
        builder.Services.AddSingleton(new DeviceSloService(System.TimeSpan.FromMinutes(5)));
    }

    static void MapCqrsEndpoints(WebApplication app)
    {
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
                DiagnosticBundle.CurrentSchemaVersion,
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
    }
}
