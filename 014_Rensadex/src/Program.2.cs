using Rensadex.Node.Core.Observability;
using Rensadex.Node.Security;
using Rensadex.Node.Security.Authentication;
using Rensadex.Node.Security.Authorization;
using Rensadex.Node.Security.Middleware;
using Rensadex.Node.Security.Registration;
using System.Security.Cryptography;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Relations;
using Rensadex.Contracts.Services;
using IXLEFEN.Composition.Projections;
using IXLEFEN.Composition.Queries;
using IXLEFEN.Composition.Tools;
using Rensadex.CapabilityRegistry;
using Rensadex.CommandBus;
using Rensadex.CommandPipeline;
using Rensadex.DigitalTwin;
using Rensadex.EventBus;
using Rensadex.EventStore;
using Rensadex.ExecutionFabric;
using Rensadex.ExecutionPlanner;
using Rensadex.IntentPort;
using Rensadex.Node.Core.Platform;
using Rensadex.ProjectionEngine;
using Rensadex.QueryPipeline;
using Rensadex.DriverRuntime;
using Rensadex.RuntimeGateway.Tunnel;
using Rensadex.Transport.OSC.Sender;
using Rensadex.Transport.OSC.WebSocket;
using Rensadex.Transport.WebSocket.Client;
using Rensadex.Transport.WebSocket.Compression;
using Rensadex.Driver.REAPER;
using Rensadex.Driver.X32;
using Rensadex.Driver.Fake;
using Rensadex.Driver.OBS;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Configuration;
using Rensadex.Contracts.Drivers.Descriptors;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    ContentRootPath = AppContext.BaseDirectory,
});

// Run as a Windows Service when started by the Service Control Manager.
// When started as a console app the service lifetime is not applied, so the
// developer workflow is unchanged.
builder.Host.UseWindowsService(options => options.ServiceName = "RensadexRuntime");

builder.Services.AddSingleton<Rensadex.Node.Security.Registration.INodeAuthenticator>(
    sp => sp.GetRequiredService<Rensadex.Node.Security.Registration.TokenNodeAuthenticator>());
builder.Services.AddSingleton<Rensadex.Contracts.Events.IEventBus>(sp => sp.GetRequiredService<InProcessEventBus>());
builder.Services.AddSingleton<Rensadex.Contracts.Core.IDigitalTwin>(sp => sp.GetRequiredService<InMemoryDigitalTwin>());
builder.Services.AddSingleton<Rensadex.Contracts.Core.IDigitalTwinWriter>(sp => sp.GetRequiredService<InMemoryDigitalTwin>());
builder.Services.AddSingleton<InMemoryCapabilityRegistry>(_ => new InMemoryCapabilityRegistry(new Dictionary<CapabilityId, Rensadex.Contracts.Capabilities.CapabilityDefinition>()));
builder.Services.AddSingleton<Rensadex.Contracts.Core.ICapabilityRegistry>(sp => sp.GetRequiredService<InMemoryCapabilityRegistry>());
builder.Services.AddSingleton<Rensadex.Contracts.Devices.IDeviceRegistry>(sp => sp.GetRequiredService<Rensadex.DeviceRegistry.InMemoryDeviceRegistry>());
builder.Services.AddSingleton<Rensadex.Contracts.Devices.IDeviceDescriptorCatalog>(sp => sp.GetRequiredService<Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog>());
builder.Services.AddSingleton(_ => new Rensadex.DeviceRegistry.DeviceRegistryPersistence("rensadex-devices.json"));
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.DeviceScanEngine(
    sp.GetRequiredService<Rensadex.Contracts.Devices.IDeviceRegistry>(),
    sp.GetServices<Rensadex.Contracts.Devices.IDiscoveryProvider>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.DeviceRegistryPersistence>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.InMemoryDeviceRegistry>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.DeviceAutoProvisioner>(),
    sp.GetRequiredService<Rensadex.Contracts.Node.INodePauseGuard>()));
builder.Services.AddSingleton(sp => Microsoft.Extensions.Hosting.HostEnvironmentEnvExtensions.IsDevelopment(sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>())
    ? Rensadex.Contracts.Devices.DriverResolutionPolicy.Development
    : Rensadex.Contracts.Devices.DriverResolutionPolicy.Default);
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.ConnectionProfileStore("rensadex-profiles.json", sp.GetRequiredService<Rensadex.Node.Security.Credentials.ICredentialStore>()));
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.ConnectionValidationService(
    sp.GetServices<Rensadex.Contracts.Devices.IConnectionValidator>()));
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.HeartbeatScheduler(
    sp.GetRequiredService<Rensadex.DeviceRegistry.DriverSessionManager>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.ConnectionProfileStore>(),
    sp.GetServices<Rensadex.Contracts.Devices.IHealthProbe>(),
    System.TimeSpan.FromSeconds(15)));
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.ReconnectEngine(
    sp.GetRequiredService<Rensadex.DeviceRegistry.DriverSessionManager>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.ConnectionProfileStore>(),
    sp.GetServices<Rensadex.Contracts.Devices.IHealthProbe>(),
    Microsoft.Extensions.Hosting.HostEnvironmentEnvExtensions.IsDevelopment(sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>())
        ? Rensadex.Contracts.Devices.ReconnectPolicy.Aggressive
        : Rensadex.Contracts.Devices.ReconnectPolicy.Default));
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.MetricsCollector(
    sp.GetRequiredService<Rensadex.DeviceRegistry.DriverSessionManager>(),
    new System.Nullable<System.TimeSpan>(System.TimeSpan.FromSeconds(5L))));
builder.Services.AddSingleton<Rensadex.Contracts.Devices.ITelemetryWriter>(sp => sp.GetRequiredService<Rensadex.DeviceRegistry.InMemoryTelemetryStore>());
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.AlertEngine(
    sp.GetRequiredService<Rensadex.Contracts.Devices.ITelemetryWriter>(),
    Microsoft.Extensions.Hosting.HostEnvironmentEnvExtensions.IsDevelopment(sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>())
        ? Rensadex.DeviceRegistry.AlertThresholdSet.LooseThresholds
        : Rensadex.DeviceRegistry.AlertThresholdSet.Default));
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.CommandCatalog(sp.GetRequiredService<Rensadex.Contracts.Devices.IDeviceDescriptorCatalog>()));
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.ExecutionEngine(
    sp.GetRequiredService<Rensadex.DeviceRegistry.DriverSessionManager>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.SessionEventLog>(),
    sp.GetRequiredService<Rensadex.Contracts.Devices.IDeviceDescriptorCatalog>()));
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.SessionCoordinator(
    sp.GetRequiredService<Rensadex.DeviceRegistry.DriverSessionManager>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.ConnectionProfileStore>(),
    sp.GetServices<Rensadex.Contracts.Devices.IHealthProbe>()));
builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.DeviceProvisioningService(
    sp.GetRequiredService<Rensadex.DeviceRegistry.ConnectionProfileStore>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.SessionCoordinator>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.ConnectionValidationService>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.HeartbeatScheduler>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.ReconnectEngine>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.MetricsCollector>(),
    sp.GetRequiredService<Rensadex.DeviceRegistry.SessionEventLog>()));
builder.Services.AddSingleton<Rensadex.Contracts.Execution.IExecutionPlanner>(sp => sp.GetRequiredService<ExecutionPlanner>());
builder.Services.AddSingleton<Rensadex.Contracts.Execution.IExecutionFabric>(sp => sp.GetRequiredService<ExecutionFabric>());
builder.Services.AddSingleton(sp => new Rensadex.CommandPipeline.PlanAndExecuteTerminal(
    sp.GetRequiredService<Rensadex.Contracts.Execution.IExecutionPlanner>(),
    sp.GetRequiredService<Rensadex.Contracts.Execution.IExecutionFabric>(),
    sp.GetServices<Rensadex.Contracts.Services.ICommandMiddleware>()));
builder.Services.AddSingleton<Rensadex.Contracts.Services.ICommandPipeline>(sp => sp.GetRequiredService<CommandPipeline>());
builder.Services.AddSingleton<Rensadex.Contracts.Services.IProjectionEngine>(sp => sp.GetRequiredService<ProjectionEngine>());
builder.Services.AddSingleton<Rensadex.Contracts.Node.INodePauseGuard>(sp => sp.GetRequiredService<Rensadex.Node.Security.Middleware.NodePauseExecutionGuard>());
builder.Services.AddSingleton<Rensadex.Node.Core.Platform.IServiceManager>(sp => sp.GetRequiredService<Rensadex.Node.Security.Middleware.SecureServiceManager>());
builder.Services.AddSingleton<Rensadex.Contracts.Messaging.ICommandBus>(sp => sp.GetRequiredService<CommandBus>());
builder.Services.AddCors(options => options.AddPolicy("AllowAll", policy => policy.AllowAnyHeader().AllowAnyOrigin().AllowAnyMethod()));
var app = builder.Build();
app.UseCors("AllowAll");
var rensadexSid = Rensadex.Node.Core.Identity.NodeIdentityStore.GetSidForCurrentProcess();
var authStore = new Rensadex.Node.Core.Auth.LocalAuthStateStore();
var cachedAuthState = authStore.TryLoad()?.ToSnapshot();
app.Use(async (context, next) =>
{
    var headerValue = context.Request.Headers.TryGetValue("X-Rensadex-Sid", out var hdr) ? hdr.ToString() : "(none)";
    Console.WriteLine($"[AUDIT] {context.Request.Method} {context.Request.Path} — SID header: ({headerValue}), node: {rensadexSid[..8]}...");
    await next(context);
});
app.UseMiddleware<Rensadex.Node.Security.Authorization.PrincipalMiddleware>();
app.UseMiddleware<Rensadex.Node.Security.Middleware.NodePauseGuardMiddleware>();
app.UseMiddleware<Rensadex.Node.Security.Middleware.NodeRestartMiddleware>();
app.MapPost("/intent", async (global::SubmitIntentRequest request, global::Rensadex.IntentPort.IntentPort intentPort, global::PipelineTraceStore traceStore, global::RuntimeMetricsCollector metrics, global::System.Threading.CancellationToken ct) =>
{
    if (string.IsNullOrWhiteSpace(request.Action))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "Action is required."
        });
    }

    var capability = new Rensadex.Contracts.Primitives.CapabilityId(request.Action.Trim());
    var payload = new global::System.Collections.Generic.Dictionary<Rensadex.Contracts.Primitives.PayloadKey, Rensadex.Contracts.Primitives.PayloadValue>();
    if (request.Payload is not null)
    {
        foreach (var (key, value) in request.Payload)
        {
            payload[new Rensadex.Contracts.Primitives.PayloadKey(key)] = new Rensadex.Contracts.Primitives.PayloadValue(JsonElementPayload.ToCommandObject(value));
        }
    }

    var result = await intentPort.SubmitSingleAsync(capability, payload, null, ct).ConfigureAwait(false);
    var pipelineJson = await traceStore.TryGetPipelineJsonAsync(result.RuntimeTraceId.Value, ct).ConfigureAwait(false);
    metrics.RecordIntent(result.Status.ToString());
    if (result.Status == Rensadex.Contracts.Primitives.IntentDispatchStatus.RejectedTwinValidation ||
        result.Status == Rensadex.Contracts.Primitives.IntentDispatchStatus.MappingFailure ||
        result.Status == Rensadex.Contracts.Primitives.IntentDispatchStatus.Failed)
    {
        metrics.RecordValidationFailure();
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        executionStatus = result.Status.ToString(),
        traceId = result.RuntimeTraceId.Value.ToString("D"),
        detail = result.Detail,
        pipeline = pipelineJson is null ? null : pipelineJson
    });
});
app.MapGet("/query/{capabilityId}", async (string capabilityId, string? correlationId, Rensadex.Contracts.Services.IQueryPipeline queryPipeline, global::System.Threading.CancellationToken ct) =>
{
    if (string.IsNullOrWhiteSpace(capabilityId))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "capabilityId is required."
        });
    }

    var capId = new Rensadex.Contracts.Primitives.CapabilityId(System.Uri.UnescapeDataString(capabilityId.Trim()));
    var result = await queryPipeline.ExecuteQueryAsync(new Rensadex.Contracts.Services.QueryEnvelope
    {
        Capability = capId,
        Payload = EmptyPayload.Instance,
        CorrelationId = string.IsNullOrWhiteSpace(correlationId) ? null : correlationId.Trim()
    }, ct).ConfigureAwait(false);
    if (!result.IsSuccess)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            capability = capId.Value,
            detail = result.FailureDetail,
            failureKind = result.Kind.ToString()
        });
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        capability = capId.Value,
        revision = result.Revision?.Value,
        projection = result.Projection
    });
});
app.MapGet("/system/health/diagnostics", async (global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.ExternalApiGateway.Diagnostics.DiagnosticsAggregator aggregator, global::System.Threading.CancellationToken ct) =>
{
    var sessions = runtime.GetDriverSessionSnapshots();
    var diag = await aggregator.CollectDiagnosticsAsync(ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        sessions,
        diagnostics = diag
    });
});
app.MapGet("/system/diagnostics/export", async (global::Rensadex.ExternalApiGateway.Diagnostics.DiagnosticsAggregator aggregator, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(await aggregator.CollectDiagnosticsAsync(ct).ConfigureAwait(false)));
app.MapGet("/system/diagnostics/export/text", async (global::Rensadex.ExternalApiGateway.Diagnostics.DiagnosticsAggregator aggregator, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Text(aggregator.CollectDiagnosticsAscii(await aggregator.CollectDiagnosticsAsync(ct).ConfigureAwait(false))));
app.MapGet("/system/diagnostics", async (global::Rensadex.ExternalApiGateway.Diagnostics.DiagnosticsAggregator aggregator, global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder eventRecorder, global::Rensadex.ExternalApiGateway.GatewayConfigHolder configHolder, global::System.Threading.CancellationToken ct) =>
{
    var state = await aggregator.CollectDiagnosticsAsync(ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        driverConfig = configHolder.Config,
        driverState = state,
        history = eventRecorder.GetRecentEvents(50)
    });
});
app.MapGet("/metrics", async (global::Rensadex.Node.Core.Observability.IMetricsProvider metricsProvider, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(await metricsProvider.GetMetricsAsync(ct).ConfigureAwait(false)));
app.MapGet("/metrics/text", async (global::Rensadex.Node.Core.Observability.IMetricsProvider metricsProvider, global::System.Threading.CancellationToken ct) =>
{
    var metrics = await metricsProvider.GetMetricsAsync(ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Text(global::MetricsAggregator.FormatAsText(metrics));
});
app.MapGet("/driver/current", async (global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::System.Threading.CancellationToken ct) =>
{
    var current = await runtime.GetCurrentDriverStateAsync(ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(current);
});
app.MapGet("/system/health", (global::Rensadex.Node.Core.Health.NodeHealthReporter reporter) => global::Microsoft.AspNetCore.Http.Results.Ok(reporter.EvaluateHealth()));
app.MapGet("/system/health/live", (global::Rensadex.Node.Core.Health.NodeHealthReporter reporter) =>
{
    var report = reporter.EvaluateHealth();
    if (report.ToSnapshot().Status == Rensadex.Node.Core.Health.NodeHealthStatus.Degraded)
    {
        return global::Microsoft.AspNetCore.Http.Results.Json(report, statusCode: 503);
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(report);
});
app.MapGet("/system/health/ready", (global::Rensadex.WindowsProvisioning.NodeReadinessChecker checker) => global::Microsoft.AspNetCore.Http.Results.Ok(checker.Evaluate()));
app.MapGet("/system/health/readiness", async (global::Rensadex.Node.Core.Health.IReadinessProbe readinessProbe, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(await readinessProbe.CheckAsync(ct).ConfigureAwait(false)));
app.MapGet("/driver/list-instances", async (global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::System.Threading.CancellationToken ct) =>
{
    var current = await runtime.GetCurrentDriverStateAsync(ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(current);
});
app.MapPost("/driver/unload", async (global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder eventRecorder, global::System.Threading.CancellationToken ct) =>
{
    await runtime.UnloadSnapshotAsync(ct).ConfigureAwait(false);
    eventRecorder.Record("driverUnloaded", new { });
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        unloaded = true
    });
});
app.MapGet("/twin/resources", async (global::Rensadex.DigitalTwin.InMemoryDigitalTwin twin, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(global::System.Linq.Enumerable.ToDictionary(await twin.SnapshotAllAsync(ct).ConfigureAwait(false), resource => resource.ResourceId.Value, resource => global::SimulationHelpers.BuildDiagnosticsSnapshotForResource(resource))));
app.MapGet("/twin/diagnostics", async (global::Rensadex.DigitalTwin.InMemoryDigitalTwin twin, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(global::SimulationHelpers.BuildDiagnosticsSnapshot(await twin.SnapshotAllAsync(ct).ConfigureAwait(false))));
app.MapGet("/twin/diagnostics/devices", async (global::Rensadex.DigitalTwin.InMemoryDigitalTwin twin, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(global::System.Linq.Enumerable.ToDictionary(global::System.Linq.Enumerable.GroupBy(await twin.SnapshotAllAsync(ct).ConfigureAwait(false), resource => resource.ResourceId.Value), group => group.Key, group => global::System.Linq.Enumerable.ToDictionary(group, resource => resource.ResourceId.Value, resource => global::SimulationHelpers.BuildDiagnosticsSnapshotForResource(resource)))));
app.MapGet("/twin/diagnostics/summary", async (global::Rensadex.DigitalTwin.InMemoryDigitalTwin twin, global::System.Threading.CancellationToken ct) =>
{
    var snapshot = await twin.SnapshotAllAsync(ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        global = global::SimulationHelpers.BuildDiagnosticsSnapshot(snapshot),
        byDevice = global::System.Linq.Enumerable.ToDictionary(global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.GroupBy(snapshot, resource => resource.ResourceId.Value), group => new
        {
            device = group.Key,
            totalResources = group.Count(),
            attentionCount = global::System.Linq.Enumerable.Count(group, resource => resource.HasOperationalAttention),
            resources = global::System.Linq.Enumerable.Select(group, resource => new
            {
                resourceId = resource.ResourceId.Value,
                revision = resource.Revision.Value,
                degradationReason = resource.DegradationReason,
                adapterConfidence = (double?)resource.AdapterConfidence,
                extraProperties = resource.ExtraProperties
            })
        }), entry => entry.device, entry => entry)
    });
});
app.MapGet("/twin/diagnostics/events", (global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder recorder) => global::Microsoft.AspNetCore.Http.Results.Ok(recorder.GetRecentEvents(200)));
app.MapGet("/twin/diagnostics/export", (global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder recorder, string? correlationId, global::PipelineTraceStore traceStore) =>
{
    if (string.IsNullOrWhiteSpace(correlationId))
    {
        return global::Microsoft.AspNetCore.Http.Results.Ok(new
        {
            events = recorder.ExportAll()
        });
    }

    var direct = recorder.GetRecord(correlationId.Trim());
    if (direct is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.Ok(new
        {
            correlationId = correlationId.Trim(),
            event_ = (object?)null,
            detail = "No runtime event stored for this correlation id."
        });
    }

    if (direct.Domain is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.Ok(new
        {
            correlationId = correlationId.Trim(),
            event_ = direct,
            pipelineTrace = (object?)null,
            pipelineTraceDetail = (string?)null
        });
    }

    if (!global::System.Guid.TryParse(direct.Domain, out var parsedTrace))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "Invalid pipeline trace id on runtime diagnostic record."
        })
        ;
    }

    return traceStore.TryGet(parsedTrace) is not { } storedTrace ? global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        correlationId = correlationId.Trim(),
        event_ = direct,
        pipelineTrace = (object?)null,
        pipelineTraceDetail = $"No pipeline execution trace stored for trace id {direct.Domain}."
    }) : global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        correlationId = correlationId.Trim(),
        event_ = direct,
        pipelineTrace = storedTrace,
        pipelineTraceDetail = (string?)null
    });
});
app.MapPost("/driver/load", async (Rensadex.Contracts.Devices.IDeviceRegistry? deviceRegistry, string? deviceId, string driverType, string provider, string loadType, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::System.Threading.CancellationToken ct) =>
{
    var normalizedProvider = provider;
    Rensadex.Contracts.Devices.DeviceDescriptor? resolvedDevice = null;
    if (!string.IsNullOrWhiteSpace(deviceId))
    {
        if (deviceRegistry is null)
        {
            return global::Microsoft.AspNetCore.Http.Results.Problem($"Device registry is not available for loading device '{deviceId}'.", statusCode: 500);
        }

        var deviceSearch = await deviceRegistry.FindByResourceIdAsync(deviceId, ct).ConfigureAwait(false);
        if (!deviceSearch.Found || deviceSearch.Device is null)
        {
            return global::Microsoft.AspNetCore.Http.Results.NotFound(new
            {
                deviceId,
                detail = deviceSearch.AmbiguityDetail ?? $"Device '{deviceId}' was not found in registry."
            });
        }

        resolvedDevice = deviceSearch.Device;
        normalizedProvider = string.IsNullOrWhiteSpace(resolvedDevice.SuggestedProvider) ? provider : resolvedDevice.SuggestedProvider;
    }

    var config = await runtime.RunSnapshotAsync(
        driverType,
        normalizedProvider,
        loadType,
        resolvedDevice?.SuggestedFactoryConnectionSettings.Value.TargetEndpoint,
        ct).ConfigureAwait(false);
    resolvedDevice ??= await ResolveDeviceFromConnectionAsync(
            deviceRegistry,
            config.ConnectionTarget,
            config.Provider,
            ct)
        .ConfigureAwait(false);

    return global::Microsoft.AspNetCore.Http.Results.Ok(config);
});
app.MapPost("/driver/automation/execute", async (global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::AudioDeviceConnectRequest request, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::System.Threading.CancellationToken ct) =>
{
    var search = await deviceRegistry.FindByResourceIdAsync(request.DeviceId).ConfigureAwait(false);
    if (!search.Found || search.Device is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            deviceId = request.DeviceId,
            detail = search.AmbiguityDetail ?? $"Device '{request.DeviceId}' was not found in registry."
        });
    }

    var effective = search.Device;
    var driverType = string.IsNullOrWhiteSpace(request.DriverType)
        ? effective.SuggestedDriverType ?? string.Empty
        : request.DriverType.Trim();
    if (string.IsNullOrWhiteSpace(driverType))
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            deviceId = request.DeviceId,
            detail = $"No driverType was provided and device '{request.DeviceId}' has no SuggestedDriverType."
        });
    }

    var provider = effective.SuggestedProvider ?? "default";
    var loadType = effective.ConnectionCandidates.Count > 0 ? effective.ConnectionCandidates[0].ConnectionType.ToString() : "tcp";
    var connectionType = effective.ConnectionCandidates.Count > 0
        ? MapConnectionType(effective.ConnectionCandidates[0].ConnectionType)
        : null;
    var connectionTarget = ConnectionSettingsHelper.GetString(
        effective.SuggestedFactoryConnectionSettings,
        ConnectionSettingKeys.TargetEndpoint);

    var config = await loader.LoadAndConnectAsync(
        driverType,
        provider,
        loadType,
        request.DriverBinaryPath,
        connectionTarget,
        connectionType,
        ct).ConfigureAwait(false);

    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        loaded = true,
        config,
        deviceId = effective.ResourceId.Value,
        matchConfidence = search.AmbiguityDetail
    });
});
app.MapPost("/driver/automation/execute/{deviceId}", async (string deviceId, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.ExternalApiGateway.SwappableDriverFactory swappableFactory, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog, global::System.Threading.CancellationToken ct) => await ConnectAudioDeviceAsync(new AudioDeviceConnectRequest
{
    DeviceId = deviceId
}, deviceRegistry, loader, swappableFactory, runtime, capabilityRegistry, catalog, ct).ConfigureAwait(false));
app.MapPost("/driver/unload/instance", async (DriverInstanceRequest request, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::System.Threading.CancellationToken ct) =>
{
    if (string.IsNullOrWhiteSpace(request.InstanceId))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "InstanceId is required."
        });
    }

    var unloaded = runtime.UnloadInstance(request.InstanceId);
    await runtime.CloseIfNoWorkAsync(ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        unloaded,
        instanceId = request.InstanceId
    });
});
app.MapGet("/events/stream", async (global::Microsoft.AspNetCore.Http.HttpContext context, global::Rensadex.Contracts.Events.IEventBus eventBus, global::System.Threading.CancellationToken ct) =>
{
    context.Response.StatusCode = 204;
    await global::System.Threading.Tasks.Task.CompletedTask.ConfigureAwait(false);
});
app.MapGet("/config", (global::Rensadex.ExternalApiGateway.GatewayConfigHolder configHolder) => global::Microsoft.AspNetCore.Http.Results.Ok(configHolder.Config));
app.MapGet("/driver/recent", (global::Rensadex.ExternalApiGateway.DriverLoader loader) => global::Microsoft.AspNetCore.Http.Results.Ok(loader.RecentDrivers.Select(entry => entry.ToString())));
app.MapGet("/auth/local-access-token", async (global::Rensadex.Node.Security.Authentication.LocalAccessTokenService tokenService, global::System.Threading.CancellationToken ct) =>
{
    var local = await tokenService.GetOrIssueAsync(global::Rensadex.ExternalApiGateway.RuntimeEndpointDefaults.GetBaseUrl(), ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        node_sid = local.NodeSid,
        device_type = local.DeviceType,
        device_name = local.DeviceName,
        access_token = local.Token,
        issued_at_utc = new System.DateTimeOffset(local.IssuedAtUtc, global::System.TimeSpan.Zero),
        security_context = new global::SecurityContextDto(local.ToSecurityContext())
    });
});
app.MapPost("/driver/config/save", (global::Rensadex.ExternalApiGateway.GatewayConfigHolder configHolder, global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder eventRecorder) =>
{
    GatewayConfigPersistence.Save(configHolder.Config);
    eventRecorder.Record("driverConfigSaved", new { });
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        saved = true
    });
});
app.MapPost("/driver/config/revert", (global::Rensadex.ExternalApiGateway.GatewayConfigHolder configHolder, global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder eventRecorder) =>
{
    configHolder.Replace(GatewayConfigPersistence.Load());
    eventRecorder.Record("driverConfigReverted", new { });
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        reverted = true,
        config = configHolder.Config
    });
});
app.MapGet("/driver/available", (global::Rensadex.ExternalApiGateway.DriverLoader loader) => global::Microsoft.AspNetCore.Http.Results.Ok(loader.DiscoverLayeredDrivers().Select(entry => entry.ToString())));
app.MapPost("/driver/connect", async (global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.ExternalApiGateway.SwappableDriverFactory swappableFactory, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog, global::System.Threading.CancellationToken ct) => await ConnectFromLayeredAsync(loader, swappableFactory, runtime, capabilityRegistry, catalog, ct).ConfigureAwait(false));
app.MapPost("/driver/discovery/connect", async (global::DiscoveryConnectRequest request, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.ExternalApiGateway.SwappableDriverFactory swappableFactory, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog, global::System.Threading.CancellationToken ct) => await DiscoveryConnectAsync(request, loader, swappableFactory, runtime, capabilityRegistry, catalog, ct).ConfigureAwait(false));
app.MapGet("/driver/recent/load", async (string instanceType, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.ExternalApiGateway.SwappableDriverFactory swappableFactory, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog, global::System.Threading.CancellationToken ct) =>
{
    Rensadex.ExternalApiGateway.DriverConfig config;
    if (loader.GetByInstanceType(instanceType) is { } recent)
    {
        config = new Rensadex.ExternalApiGateway.DriverConfig
        {
            DriverType = recent.DriverType,
            Provider = recent.Provider,
            LoadType = recent.LoadType,
            ConnectionTarget = null
        };
    }
    else
    {
        if (!Rensadex.ExternalApiGateway.DriverLoader.TryParseInstanceType(instanceType, out var driverType, out var provider))
        {
            return global::Microsoft.AspNetCore.Http.Results.NotFound(new
            {
                instanceType,
                detail = "Instance type is not in recent drivers and could not be parsed as driverType-provider."
            });
        }

        config = new Rensadex.ExternalApiGateway.DriverConfig
        {
            DriverType = driverType,
            Provider = provider,
            LoadType = "tcp",
            ConnectionTarget = null
        };
    }

    return await ConnectFromLayeredAsync(config, loader, swappableFactory, runtime, capabilityRegistry, catalog, ct).ConfigureAwait(false);
});
app.MapGet("/driver/manifests", (global::Rensadex.ExternalApiGateway.DriverLoader loader) => global::Microsoft.AspNetCore.Http.Results.Ok(loader.DiscoverDriverManifests().Select(manifest => new
{
    driverName = manifest.DriverName,
    provider = manifest.Provider,
    priority = manifest.Priority,
    hasManifest = manifest.HasManifest
})));
app.MapGet("/api/v1/pipelines/last", (global::PipelineTraceStore store) => global::Microsoft.AspNetCore.Http.Results.Ok(store.TryGetLast() ?? global::PipelineBootstrap.EmptyLast));
app.MapGet("/api/v1/pipelines/{traceId}/trace", (string traceId, global::PipelineTraceStore store) => global::Microsoft.AspNetCore.Http.Results.Ok(global::PipelineTraceHydrator.HydrateTraceResponse(traceId, store)));
app.MapPost("/api/v1/ai/plan", (global::AiPlanRequest request) => global::Microsoft.AspNetCore.Http.Results.Ok(new
{
    potentialEffects = new object[]
    {
    },
    selectedEffects = new object[]
    {
    }
}));
app.MapPost("/api/v1/ai/execute", async (global::AiExecuteRequest request, global::Rensadex.IntentPort.IntentPort intentPort, global::PipelineTraceStore traceStore, global::RuntimeMetricsCollector metrics, global::System.Threading.CancellationToken ct) =>
{
    if (string.IsNullOrWhiteSpace(request.Action))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "Action is required."
        });
    }

    var capId = new Rensadex.Contracts.Primitives.CapabilityId(global::CapabilityIdNormalization.ToAudioMockup(request.Action));
    var payload = new global::System.Collections.Generic.Dictionary<Rensadex.Contracts.Primitives.PayloadKey, Rensadex.Contracts.Primitives.PayloadValue>();
    if (request.Payload is not null)
    {
        foreach (var (key, value) in request.Payload)
        {
            payload[new Rensadex.Contracts.Primitives.PayloadKey(key)] = new Rensadex.Contracts.Primitives.PayloadValue(JsonElementPayload.ToCommandObject(value));
        }
    }

    var intentResult = await intentPort.SubmitSingleAsync(capId, payload, null, ct).ConfigureAwait(false);
    var pipelineJson = await traceStore.TryGetPipelineJsonAsync(intentResult.RuntimeTraceId.Value, ct).ConfigureAwait(false);
    metrics.RecordIntent(intentResult.Status.ToString());
    if (intentResult.Status == Rensadex.Contracts.Primitives.IntentDispatchStatus.RejectedTwinValidation ||
        intentResult.Status == Rensadex.Contracts.Primitives.IntentDispatchStatus.MappingFailure ||
        intentResult.Status == Rensadex.Contracts.Primitives.IntentDispatchStatus.Failed)
    {
        metrics.RecordValidationFailure();
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        executionStatus = intentResult.Status.ToString(),
        traceId = intentResult.RuntimeTraceId.Value.ToString("D"),
        detail = intentResult.Detail,
        pipeline = pipelineJson is null ? null : pipelineJson
    });
});
app.MapPost("/api/automation", (global::CreateAutomationRequest request, global::AutomationEngine engine) => global::Microsoft.AspNetCore.Http.Results.Ok(engine.Define(request.AutomationId, request.CapabilityId, request.Payload, request.IntervalMs)));
app.MapGet("/api/automation", (global::AutomationEngine engine) => global::Microsoft.AspNetCore.Http.Results.Ok(engine.List()));
app.MapPost("/api/automation/{automationId}/run", async (string automationId, global::AutomationEngine engine, global::System.Threading.CancellationToken ct) =>
{
    await engine.RunOnceAsync(automationId, ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        triggered = true
    });
});
app.MapPost("/api/automation/{automationId}/stop", (string automationId, global::AutomationEngine engine) => global::Microsoft.AspNetCore.Http.Results.Ok(engine.Stop(automationId)));
app.MapPost("/api/devices/register-from-node", (global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.Node.Security.Identity.NodeIdentity identity) => global::Microsoft.AspNetCore.Http.Results.Ok(new
{
    registered = true,
    nodeSid = identity.ToString(),
    sidNormalized = identity.ToNormalizedString()
}));
app.MapGet("/api/devices/{deviceId}", async (string deviceId, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry) =>
{
    var search = await deviceRegistry.FindByResourceIdAsync(deviceId).ConfigureAwait(false);
    if (!search.Found || search.Device is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            deviceId,
            found = false
        });
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        deviceId = search.Device.ResourceId.Value,
        found = true,
        lifecycleState = search.Device.Health.LifecycleState.ToString(),
        provisioningState = search.Device.Provisioning.State.ToString()
    });
});
app.MapPost("/api/devices/{deviceId}/select-profile", async (string deviceId, global::DeviceProfileRequest body, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.DeviceProvisioningService provisioningService) =>
{
    var definition = new Rensadex.Contracts.Capabilities.ExecutionProfileDefinition(new(body.ProfileId ?? string.Empty), new(body.DisplayName ?? string.Empty), body.Description ?? string.Empty) with
    {
        RequiredCapabilities = new List<Rensadex.Contracts.Primitives.CapabilityId>(),
        OptionalCapabilities = new List<Rensadex.Contracts.Primitives.CapabilityId>(),
        ForbiddenCapabilities = new List<Rensadex.Contracts.Primitives.CapabilityId>()
    };
    var result = await provisioningService.SelectAndApplyProfileAsync(deviceId, definition).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        success = result.IsSuccess,
        validationScore = result.Validation.CompositeScore,
        driverBinaryLoaded = result.DriverBinaryLoaded
    });
});
app.MapGet("/api/devices/resolve/{deviceId}", async (string deviceId, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.DriverResolutionEngine driverResolutionEngine, global::Rensadex.Contracts.Devices.IDeviceDescriptorCatalog catalog, global::Rensadex.SolutionSDK.ISolutionManifest solutionManifest) =>
{
    var deviceSearch = await deviceRegistry.FindByResourceIdAsync(deviceId).ConfigureAwait(false);
    if (!deviceSearch.Found || deviceSearch.Device is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            deviceId,
            detail = deviceSearch.AmbiguityDetail ?? $"Device '{deviceId}' was not found in registry."
        });
    }

    var plan = await driverResolutionEngine.ResolveDeviceAsync(deviceSearch.Device).ConfigureAwait(false);
    var compatible = await catalog.GetCompatibleDriversAsync(deviceSearch.Device).ConfigureAwait(false);
    var candidate = global::System.Linq.Enumerable.FirstOrDefault<Rensadex.DriverPlatformSDK.Models.DriverCandidate>(compatible, match => string.IsNullOrWhiteSpace(match.Manifest.DriverPackage.DriverPackageId) ? match.Manifest.DriverId.Value == plan.SelectedDriverId.Value : match.Manifest.DriverPackage.DriverPackageId == plan.SelectedPackageId);
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        selectedDriver = new
        {
            driverId = plan.SelectedDriverId.Value,
            packageId = plan.SelectedPackageId,
            score = plan.Score,
            confidence = plan.Confidence,
            details = candidate?.Details
        },
        runtimeContext = new
        {
            solution = new
            {
                id = solutionManifest.Id.Value,
                name = solutionManifest.Name.Value,
                version = new
                {
                    major = solutionManifest.Version.Major,
                    minor = solutionManifest.Version.Minor,
                    patch = solutionManifest.Version.Patch,
                    metadata = solutionManifest.Version.Metadata,
                    text = solutionManifest.Version.ToString()
                }
            },
            platform = new
            {
                operatingSystem = RuntimePlatformContext.OperatingSystem,
                architecture = RuntimePlatformContext.Architecture
            }
        },
        requirementTrace = global::System.Linq.Enumerable.Select(catalog.EvaluateRequirementMatches(solutionManifest, deviceSearch.Device), trace => new
        {
            requirementId = trace.RequirementId.Value,
            driverId = trace.DriverId.Value,
            canonicalDeviceId = trace.CanonicalDeviceId.Value,
            solutionId = trace.SolutionId.Value,
            identityMatch = trace.IdentityMatch,
            versionMatch = trace.VersionMatch,
            valid = trace.Valid,
            reason = trace.Reason
        }),
        candidates = global::System.Linq.Enumerable.Select(plan.Candidates, entry => new
        {
            driverId = entry.DriverId.Value,
            packageId = entry.PackageId,
            score = entry.Score,
            confidence = entry.Confidence,
            isSelected = entry.IsSelected,
            rejectionReason = entry.RejectionReason
        })
    });
});
app.MapPost("/api/devices/{deviceId}/connect", async (string deviceId, global::ConnectionProfileRequest body, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.ConnectionValidationService validationSvc, global::System.Threading.CancellationToken ct) =>
{
    var search = await deviceRegistry.FindByResourceIdAsync(deviceId, ct).ConfigureAwait(false);
    if (!search.Found || search.Device is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            deviceId,
            detail = search.AmbiguityDetail ?? $"Device '{deviceId}' was not found in registry."
        });
    }

    var device = search.Device;
    if (!device.ConnectionCandidates.Any())
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "No connection candidates defined."
        });
    }

    var candidate = device.ConnectionCandidates.First();
    var profile = new Rensadex.Contracts.Devices.ConnectionProfile(new Rensadex.Contracts.Devices.ConnectionProfileId($"{deviceId}-{body.ConnectionType}"), device.ResourceId, candidate.ConnectionType, new Rensadex.Contracts.Devices.ConnectionSettings(new Rensadex.Contracts.Containers.ContractReadOnlyDictionary<string, string>(new Dictionary<string, string>
    {
        ["targetEndpoint"] = body.TargetEndpoint ?? string.Empty
    })), ConnectionContainers.SecureString(body.CredentialRef ?? string.Empty), body.IsDefault);
    var validation = await validationSvc.ValidateAsync(profile, ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        profileId = profile.Id.Value,
        deviceId,
        isValid = validation.IsValid,
        errors = validation.Errors
    });
});
app.MapPost("/api/devices/{deviceId}/provision", async (string deviceId, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.DeviceProvisioningService provisioningService, global::System.Threading.CancellationToken ct) =>
{
    var result = await provisioningService.ProvisionDeviceAsync(deviceId, ct).ConfigureAwait(false);
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        success = result.IsSuccess,
        subResultCount = result.SubResults.Count
    });
});
app.MapGet("/api/devices/{deviceId}/telemetry", async (string deviceId, global::Rensadex.DeviceRegistry.InMemoryTelemetryStore store, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok((await store.GetTelemetryAsync(deviceId, ct).ConfigureAwait(false))
    .OrderBy(entry => entry.Key)
    .Select(entry => new
    {
        metricName = entry.Key,
        value = entry.Value.Value,
        unit = entry.Value.Unit,
        timestamp = entry.Value.Timestamp
    })));
app.MapPost("/api/driver/load-and-register", (global::Rensadex.Contracts.Devices.DriverManifest manifest, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.DeviceProvisioningStore store, global::Rensadex.DeviceRegistry.DriverSessionManager sessionManager, global::Rensadex.DeviceRegistry.InMemoryTelemetryStore telemetryStore, global::Rensadex.DeviceRegistry.AlertEngine alertEngine, global::Rensadex.DeviceRegistry.SessionEventLog sessionEventLog, global::Rensadex.DeviceRegistry.DriverResolutionEngine driverResolutionEngine) => global::Microsoft.AspNetCore.Http.Results.Ok(new
{
    driverId = manifest.DriverId.Value,
    version = manifest.Version,
    packageId = manifest.PackageId,
    hasClaims = manifest.HasClaims
}));
app.MapPost("/api/device/settings/reset", async (Rensadex.Node.Security.Authentication.LocalAccessTokenService tokenService, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(new
{
    deleted = await tokenService.ResetAsync(ct).ConfigureAwait(false),
    detail = "Local node identity was reset. Clients must discover and authenticate again to obtain a new NodeSid."
}));
app.MapPost("/api/sessions/{sessionId}/reconnect", async (string sessionId, global::Rensadex.DeviceRegistry.DriverSessionManager sessionManager, global::Rensadex.DeviceRegistry.ReconnectEngine reconnectEngine) =>
{
    var result = await reconnectEngine.ForceReconnectAsync(sessionId).ConfigureAwait(false);
    if (!result.Success)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(result);
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(result);
});
app.MapGet("/api/sessions/{sessionId}/metrics", async (string sessionId, global::Rensadex.DeviceRegistry.DriverSessionManager sessionManager, global::Rensadex.DeviceRegistry.MetricsCollector metricsCollector) =>
{
    var record = await sessionManager.GetSessionAsync(sessionId).ConfigureAwait(false);
    if (record is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            detail = $"Session '{sessionId}' was not found."
        });
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(await metricsCollector.CollectSessionMetricsAsync(record).ConfigureAwait(false));
});
app.MapGet("/api/sessions/{sessionId}/reconnect-history", async (string sessionId, global::Rensadex.DeviceRegistry.DriverSessionManager sessionManager, global::Rensadex.DeviceRegistry.ReconnectEngine reconnectEngine) =>
{
    var session = await sessionManager.GetSessionAsync(sessionId).ConfigureAwait(false);
    if (session is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            detail = $"Session '{sessionId}' was not found."
        });
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(await reconnectEngine.GetHistoryAsync(session.DeviceId).ConfigureAwait(false));
});
app.MapGet("/api/observability/summary", async (global::Rensadex.DeviceRegistry.ObservabilityEngine engine) => global::Microsoft.AspNetCore.Http.Results.Ok(await engine.GetSummaryAsync().ConfigureAwait(false)));
app.MapGet("/api/observability/{deviceId}", async (string deviceId, global::Rensadex.DeviceRegistry.ObservabilityEngine engine) => global::Microsoft.AspNetCore.Http.Results.Ok(await engine.GetDeviceObservabilityAsync(deviceId).ConfigureAwait(false)));
app.MapGet("/api/events/stream/device/{deviceId}", async (string deviceId, global::Rensadex.DeviceRegistry.RuntimeEventStreamHub hub, global::Microsoft.AspNetCore.Http.HttpResponse response, global::System.Threading.CancellationToken ct) =>
{
    response.StatusCode = 501;
    await response.WriteAsJsonAsync(new
    {
        detail = "SSE stream removed in platform surface minimization."
    }, ct).ConfigureAwait(false);
});
app.MapPost("/api/devices/{deviceId}/execute-command", async (string deviceId, global::ExecuteCommandRequest body, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.ExecutionEngine executionEngine, global::System.Threading.CancellationToken ct) =>
{
    var parameters = body.Parameters ?? new Dictionary<string, object?>();
    var deviceSearch = await deviceRegistry.FindByResourceIdAsync(deviceId, ct).ConfigureAwait(false);
    if (!deviceSearch.Found || deviceSearch.Device is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            deviceId,
            detail = deviceSearch.AmbiguityDetail ?? $"Device '{deviceId}' was not found in registry."
        });
    }

    var result = await executionEngine.ExecuteAsync(deviceSearch.Device, body.CommandId ?? string.Empty, parameters, body.SessionId).ConfigureAwait(false);
    var id = result.Data.Value as ExecutionResultDetailsObject;
    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        success = result.IsSuccess,
        failureKind = result.Kind?.Value,
        failureDetail = result.FailureDetail,
        result = result.Data.Value,
        sessionId = id?.SessionId,
        auditSummary = id?.AuditSummary?.Value,
        auditCorrelationId = result.AuditEnvelopes.Count > 0 ? result.AuditEnvelopes[0].CorrelationId : (object?)null
    });
});
app.MapGet("/api/events/stream/device/{deviceId}/session/{sessionId}", async (string deviceId, string sessionId, global::Rensadex.DeviceRegistry.RuntimeEventStreamHub hub, global::Microsoft.AspNetCore.Http.HttpResponse response, global::System.Threading.CancellationToken ct) =>
{
    response.StatusCode = 501;
    await response.WriteAsJsonAsync(new
    {
        detail = "SSE stream removed in platform surface minimization."
    }, ct).ConfigureAwait(false);
});
app.MapGet("/api/devices/catalog", async (global::Rensadex.DeviceRegistry.CommandCatalog commandCatalog) => global::Microsoft.AspNetCore.Http.Results.Ok(await commandCatalog.GetFullCatalogAsync().ConfigureAwait(false)));
app.MapGet("/api/devices/{deviceId}/catalog", async (string deviceId, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.CommandCatalog commandCatalog) =>
{
    var search = await deviceRegistry.FindByResourceIdAsync(deviceId).ConfigureAwait(false);
    if (!search.Found || search.Device is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            deviceId,
            detail = search.AmbiguityDetail ?? $"Device '{deviceId}' was not found in registry."
        });
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(await commandCatalog.GetDeviceCatalogAsync(search.Device).ConfigureAwait(false));
});
app.MapGet("/api/driver/manifests/{driverId}", async (string driverId, global::Rensadex.Contracts.Devices.IDeviceDescriptorCatalog catalog) =>
{
    if (string.IsNullOrWhiteSpace(driverId))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "driverId is required."
        });
    }

    var id = new Rensadex.Contracts.Primitives.DriverId(driverId);
    var results = await catalog.QueryDriversAsync(new Rensadex.DriverPlatformSDK.Models.DriverQuery(id, new System.Nullable<Rensadex.DriverPlatformSDK.Models.PlatformType>(), new List<Rensadex.DriverPlatformSDK.Models.RuntimeTransport>(), new List<Rensadex.DriverPlatformSDK.Models.RouteType>(), new Rensadex.DriverPlatformSDK.Models.DriverCapabilityRequirementCollection(new List<Rensadex.Contracts.Primitives.CapabilityId>()), null)).ConfigureAwait(false);
    if (!results.Any())
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            driverId
        });
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(results[0].Manifest);
});
app.MapGet("/api/driver/resolve", async (string deviceId, string? platform, string? transport, string? route, Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, Rensadex.Contracts.Devices.IDeviceDescriptorCatalog catalog, System.Threading.CancellationToken ct) =>
{
    var device = await ResolveDeviceForDescriptorAsync(deviceId, deviceRegistry, ct).ConfigureAwait(false);
    if (device is null)
    {
        return global::Microsoft.AspNetCore.Http.Results.NotFound(new
        {
            deviceId,
            detail = $"Device '{deviceId}' was not found in registry."
        });
    }

    var descriptor = await catalog.ResolveLocalDriverDescriptorAsync(device, ct).ConfigureAwait(false);
    if (descriptor.HasValue)
    {
        var locality = descriptor.Value.ResolveLocality(device.ResourceId);
        return global::Microsoft.AspNetCore.Http.Results.Ok(new
        {
            source = "compatibility",
            descriptor = descriptor.Value,
            compatibilityNote = "Descriptor catalog returned a match; unified platform resolver did notGector."
        });
    }

    if (!TryParsePlatformType(platform, out var platformType))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "Unsupported platform value."
        });
    }

    if (!TryParseRuntimeTransport(transport, out var runtimeTransport))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "Unsupported transport value."
        });
    }

    if (!TryParseRouteType(route, out var routeType))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "Unsupported route value."
        });
    }

    var queryResults = await catalog.QueryDriversAsync(new Rensadex.DriverPlatformSDK.Models.DriverQuery(null, platformType, [runtimeTransport], [routeType], new Rensadex.DriverPlatformSDK.Models.DriverCapabilityRequirementCollection([RequiredCapabilityForDevice(device)]), null), ct).ConfigureAwait(false);
    var bestMatch = queryResults.OrderByDescending(static candidate => candidate.Score)
        .ThenBy(static candidate => candidate.Manifest.DriverId.Value, StringComparer.OrdinalIgnoreCase)
        .FirstOrDefault();

    return bestMatch is null ? global::Microsoft.AspNetCore.Http.Results.NotFound(new
    {
        deviceId = device.ResourceId.Value,
        requiredCapability = RequiredCapabilityForDevice(device).Value
    }) : global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        source = "descriptor-catalog",
        manifest = bestMatch.Manifest,
        matchScore = bestMatch.Score,
        details = bestMatch.Details
    });
});
app.MapGet("/driver/matrix", (global::Rensadex.DeviceRegistry.DriverResolutionEngine resolutionEngine) => global::Microsoft.AspNetCore.Http.Results.Ok(new
{
    supportedOperatingSystems = RuntimePlatformContext.SupportedOperatingSystems,
    supportedArchitectures = RuntimePlatformContext.SupportedArchitectures,
    runtimeContext = new
    {
        operatingSystem = RuntimePlatformContext.OperatingSystem,
        architecture = RuntimePlatformContext.Architecture
    },
    snapshot = resolutionEngine.GetMatrixSnapshot()
}));
app.MapGet("/api/driver/manifests/all", async (global::Rensadex.Contracts.Devices.IDeviceDescriptorCatalog catalog) => global::Microsoft.AspNetCore.Http.Results.Ok((await catalog.ListAllManifestsAsync().ConfigureAwait(false)).Select(manifest => new
{
    driverId = manifest.DriverId.Value,
    displayName = manifest.DisplayName,
    version = manifest.Version,
    priority = manifest.Priority,
    manifestKind = manifest.ManifestKind.ToString(),
    identityMatchRules = manifest.IdentityMatches.Select(rule => new
    {
        key = rule.Key,
        value = rule.Value
    }),
    connectionMatchRules = manifest.ConnectionTypeMatches.Select(rule => new
    {
        key = rule.Key,
        value = rule.Value
    }),
    identityHintMatchRules = manifest.IdentityHintMatches.Select(rule => new
    {
        key = rule.Key,
        value = rule.Value
    }),
    compatibleConnectionTypes = manifest.CompatibleConnectionTypes.Select(connectionType => connectionType.ToString()).ToList(),
    capabilityTags = manifest.CapabilityTags
}).ToList()));
app.MapPost("/driver/connect/audio-device", (global::AudioDeviceConnectRequest request, global::Rensadex.ExternalApiGateway.DriverLoader loader) =>
{
    if (string.IsNullOrWhiteSpace(request.DriverType))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "DriverType is required."
        });
    }

    if (string.IsNullOrWhiteSpace(request.Provider))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "Provider is required."
        });
    }

    if (string.IsNullOrWhiteSpace(request.LoadType))
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "LoadType is required (usb, tcp, serial)."
        });
    }

    var hasTarget = !string.IsNullOrWhiteSpace(request.IpAddress) || !string.IsNullOrWhiteSpace(request.SerialNumber);
    if (!hasTarget)
    {
        return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = "At least one target is required (IpAddress or SerialNumber)."
        });
    }

    return global::Microsoft.AspNetCore.Http.Results.Ok(new
    {
        action = "ConnectAudioDevice",
        driverType = request.DriverType,
        provider = request.Provider,
        loadType = request.LoadType,
        ipAddress = request.IpAddress,
        serialNumber = request.SerialNumber,
        driverBinaryPath = request.DriverBinaryPath
    });
});
app.MapGet("/api/driver/resolution/evaluate", (global::Rensadex.DeviceRegistry.DriverResolutionEngine resolutionEngine) => global::Microsoft.AspNetCore.Http.Results.Ok(new
{
    matrixSnapshot = resolutionEngine.GetMatrixSnapshot()
}));
app.MapGet("/api/runtime/metrics", (global::RuntimeMetricsCollector collector) => global::Microsoft.AspNetCore.Http.Results.Ok(collector.GetSnapshot()));
app.MapPost("/api/driver/discovery/connect", async (global::DiscoveryConnectRequest request, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.ExternalApiGateway.SwappableDriverFactory swappableFactory, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog, global::System.Threading.CancellationToken ct) => await DiscoveryConnectAsync(request, loader, swappableFactory, runtime, capabilityRegistry, catalog, ct).ConfigureAwait(false));
await app.RunAsync().ConfigureAwait(false);
