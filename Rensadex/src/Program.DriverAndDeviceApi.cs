/*
 * Registers the node's alert and health services and maps its HTTP surface onto the partial
 * Program class. That surface covers intents, capability queries, diagnostics, the digital twin,
 * driver loading and device management. AddHealthAndAlertServices works on the builder and
 * MapDriverAndDeviceApi on the built app, so the singletons it registers are in the container when
 * endpoints resolve them. Each request passes through CORS, a console audit line, and the
 * principal, pause-guard and restart middleware, in that order, before reaching an endpoint.
 * Several driver routes converge on ConnectFromLayeredAsync and DiscoveryConnectAsync, which
 * rewrite the loader's driver list, swap a freshly built factory into the SwappableDriverFactory
 * and load the driver into the LocalDriverRuntime. The remaining helpers find devices in the
 * registry and turn query-string names into driver platform enum values.
 */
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
using Rensadex.Contracts.Services;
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
using Rensadex.Driver.REAPER;
using Rensadex.Driver.X32;
using Rensadex.Driver.Fake;
using Rensadex.Driver.OBS;
using Rensadex.ExternalApiGateway;
using Rensadex.ExternalApiGateway.Security;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Configuration;

internal partial class Program
{
    /// <summary>
    /// Registers the singletons that the health, alert and metrics endpoints below resolve.
    /// IMetricsProvider is resolved through RuntimeMetricsCollector, so that type must be in the
    /// container before /metrics/text can answer.
    /// </summary>
    static void AddHealthAndAlertServices(WebApplicationBuilder builder)
    {
        // The threshold set is chosen once, when the container first builds the AlertEngine
        // singleton. A Development host gets LooseThresholds and any other environment gets
        // Default, and only the chosen set's Policies reach the engine.
        builder.Services.AddSingleton(sp => new Rensadex.DeviceRegistry.AlertEngine(
            (Microsoft.Extensions.Hosting.HostEnvironmentEnvExtensions.IsDevelopment(sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>())
                ? Rensadex.DeviceRegistry.AlertThresholdSet.LooseThresholds
                : Rensadex.DeviceRegistry.AlertThresholdSet.Default).Policies));
        // Defines the named policy that MapDriverAndDeviceApi applies through UseCors. It allows
        // any origin, any header and any method, so browser pages served from other origins can
        // call every endpoint mapped below.
        builder.Services.AddCors(options => options.AddPolicy(OpenCorsPolicy, policy => policy.AllowAnyHeader().AllowAnyOrigin().AllowAnyMethod()));
        // Forwards IMetricsProvider to the container's RuntimeMetricsCollector instead of building
        // a second provider. /metrics/text therefore formats counters from the same collector type
        // that the intent endpoints record into.
        builder.Services.AddSingleton<Rensadex.Node.Core.Observability.IMetricsProvider>(sp => sp.GetRequiredService<RuntimeMetricsCollector>());
        builder.Services.AddSingleton<Rensadex.Node.Core.Health.NodeHealthReporter>();
        // Readiness is answered by the NodeHealthReporter singleton registered on the line above,
        // not by a new instance. /system/health and /system/health/readiness therefore read the
        // state of one reporter.
        builder.Services.AddSingleton<Rensadex.Node.Core.Health.IReadinessProbe>(sp => sp.GetRequiredService<Rensadex.Node.Core.Health.NodeHealthReporter>());
        // Backs /system/health/ready, which is evaluated apart from the IReadinessProbe behind
        // /system/health/readiness.
        builder.Services.AddSingleton<Rensadex.WindowsProvisioning.NodeReadinessChecker>();
    }

    /// <summary>
    /// Middleware runs in the order it is added, and every endpoint below sits behind all of it.
    /// Call this once, on an app built from services that include those registered by
    /// AddHealthAndAlertServices.
    /// </summary>
    static void MapDriverAndDeviceApi(WebApplication app)
    {
        // CORS comes first so that preflight requests are answered by the CORS middleware before
        // the audit and security middleware see them.
        app.UseCors(OpenCorsPolicy);
        // The node's SID is read once at startup and captured by the audit middleware below, which
        // prints only its first eight characters on each request.
        var rensadexSid = Rensadex.Node.Security.Identity.NodeIdentityStore.GetSidForCurrentProcess();
        var authStore = new Rensadex.Node.Core.Auth.LocalAuthStateStore();
        var cachedAuthState = authStore.TryLoad()?.ToSnapshot();
        // Writes one console line per request with the method, the path and the X-Rensadex-Sid
        // header as sent, or "(none)" when it is absent. It then always awaits the next middleware
        // and does not reject requests itself.
        app.Use(async (context, next) =>
        {
            var headerValue = context.Request.Headers.TryGetValue("X-Rensadex-Sid", out var hdr) ? hdr.ToString() : "(none)";
            Console.WriteLine($"[AUDIT] {context.Request.Method} {context.Request.Path} — SID header: ({headerValue}), node: {rensadexSid[..8]}...");
            await next(context);
        });
        // The principal, pause-guard and restart middleware run after the audit line has been
        // written. A request that one of them turns away is therefore still logged.
        app.UseMiddleware<Rensadex.Node.Security.Authorization.PrincipalMiddleware>();
        app.UseMiddleware<Rensadex.Node.Security.Middleware.NodePauseGuardMiddleware>();
        app.UseMiddleware<Rensadex.Node.Security.Middleware.NodeRestartMiddleware>();
        // Accepts a JSON intent and submits it as a single command through the IntentPort. It
        // reports the dispatch status together with any pipeline trace stored for that submission.
        app.MapPost("/intent", async (global::Rensadex.ExternalApiGateway.SubmitIntentRequest request, global::Rensadex.IntentPort.IntentPort intentPort, global::PipelineTraceStore traceStore, global::RuntimeMetricsCollector metrics, global::System.Threading.CancellationToken ct) =>
        {
            // A null, empty or whitespace-only Action is answered with 400 before anything is
            // submitted or counted in the metrics.
            if (string.IsNullOrWhiteSpace(request.Action))
            {
                return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "Action is required."
                });
            }

            // Only surrounding whitespace is removed, and the action text is otherwise used as the
            // capability id as sent. /api/v1/ai/execute normalises it further.
            var capability = new Rensadex.Contracts.Primitives.CapabilityId(request.Action.Trim());
            var payload = new global::System.Collections.Generic.Dictionary<Rensadex.Contracts.Primitives.PayloadKey, Rensadex.Contracts.Primitives.PayloadValue>();
            if (request.Payload is not null)
            {
                // Each JSON value is converted with JsonElementPayload.ToCommandObject and stored
                // through the dictionary indexer. A key that yields an equal PayloadKey overwrites
                // the earlier value instead of throwing as Add would.
                foreach (var (key, value) in request.Payload)
                {
                    payload[new Rensadex.Contracts.Primitives.PayloadKey(key)] = new Rensadex.Contracts.Primitives.PayloadValue(JsonElementPayload.ToCommandObject(value));
                }
            }

            // The result's RuntimeTraceId is the key into the trace store. When nothing is stored
            // under it, pipelineJson is null and the response carries pipeline: null.
            var result = await intentPort.SubmitSingleAsync(capability, payload, null, ct).ConfigureAwait(false);
            var pipelineJson = await traceStore.TryGetPipelineJsonAsync(result.RuntimeTraceId.Value, ct).ConfigureAwait(false);
            // Every submitted intent is counted under its status name. RejectedTwinValidation,
            // MappingFailure and Failed are also counted as validation failures, so a Failed
            // intent increments both counters while an accepted one increments only the first.
            metrics.RecordIntent(result.Status.ToString());
            if (result.Status == Rensadex.Contracts.Primitives.IntentDispatchStatus.RejectedTwinValidation ||
                result.Status == Rensadex.Contracts.Primitives.IntentDispatchStatus.MappingFailure ||
                result.Status == Rensadex.Contracts.Primitives.IntentDispatchStatus.Failed)
            {
                metrics.RecordValidationFailure();
            }

            // Failed and rejected intents still return 200, so callers must read executionStatus.
            // The trace id uses the "D" format: 32 hex digits in hyphenated 8-4-4-4-12 groups.
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                executionStatus = result.Status.ToString(),
                traceId = result.RuntimeTraceId.Value.ToString("D"),
                detail = result.Detail,
                pipeline = pipelineJson is null ? null : pipelineJson
            });
        });
        // Runs a capability query with an empty payload. It returns the projection, or a 404 that
        // explains why the query failed.
        app.MapGet("/query/{capabilityId}", async (string capabilityId, string? correlationId, Rensadex.Contracts.Services.IQueryPipeline queryPipeline, global::System.Threading.CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(capabilityId))
            {
                return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "capabilityId is required."
                });
            }

            // The route value is trimmed and then percent-unescaped, so an id that arrives as
            // "a%2Fb" reaches the pipeline as "a/b".
            var capId = new Rensadex.Contracts.Primitives.CapabilityId(System.Uri.UnescapeDataString(capabilityId.Trim()));
            // A blank correlationId query value becomes null rather than an empty string, and a
            // non-blank one is trimmed.
            var result = await queryPipeline.ExecuteQueryAsync(new Rensadex.Contracts.Services.CapabilityQuery
            {
                Capability = capId,
                Payload = EmptyPayload.Instance,
                CorrelationId = string.IsNullOrWhiteSpace(correlationId) ? null : correlationId.Trim()
            }, ct).ConfigureAwait(false);
            // Every unsuccessful result maps to 404, whatever its Kind. The Kind name is returned
            // as failureKind so callers can tell the cases apart.
            if (!result.IsSuccess)
            {
                return global::Microsoft.AspNetCore.Http.Results.NotFound(new
                {
                    capability = capId.Value,
                    detail = result.FailureDetail,
                    failureKind = result.Kind.ToString()
                });
            }

            // revision is null when the result carries no revision; otherwise it is the revision's
            // text form.
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                capability = capId.Value,
                revision = result.Revision?.ToString(),
                projection = result.Projection
            });
        });
        // Puts the runtime's per-session snapshots beside the aggregator's snapshot in one
        // response, so both can be read from one call.
        app.MapGet("/system/health/diagnostics", async (global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.ExternalApiGateway.Diagnostics.DiagnosticsAggregator aggregator, global::System.Threading.CancellationToken ct) =>
        {
            var sessions = runtime.GetDriverSessionSnapshots();
            var diag = await aggregator.BuildSnapshotAsync(ct).ConfigureAwait(false);
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                sessions,
                diagnostics = diag
            });
        });
        // Returns the aggregator's snapshot as JSON. The /text route below renders a freshly built
        // snapshot as plain text through CollectDiagnosticsAscii.
        app.MapGet("/system/diagnostics/export", async (global::Rensadex.ExternalApiGateway.Diagnostics.DiagnosticsAggregator aggregator, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(await aggregator.BuildSnapshotAsync(ct).ConfigureAwait(false)));
        app.MapGet("/system/diagnostics/export/text", async (global::Rensadex.ExternalApiGateway.Diagnostics.DiagnosticsAggregator aggregator, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Text(aggregator.CollectDiagnosticsAscii(await aggregator.BuildSnapshotAsync(ct).ConfigureAwait(false))));
        // Bundles the current gateway configuration, a fresh aggregator snapshot and the
        // recorder's recent events, requested with a count of 50.
        app.MapGet("/system/diagnostics", async (global::Rensadex.ExternalApiGateway.Diagnostics.DiagnosticsAggregator aggregator, global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder eventRecorder, global::Rensadex.ExternalApiGateway.GatewayConfigHolder configHolder, global::System.Threading.CancellationToken ct) =>
        {
            var state = await aggregator.BuildSnapshotAsync(ct).ConfigureAwait(false);
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                driverConfig = configHolder.Config,
                driverState = state,
                history = eventRecorder.GetRecentEvents(50)
            });
        });
        // Pulls metrics through IMetricsProvider, which resolves to RuntimeMetricsCollector, and
        // renders them with MetricsAggregator.FormatAsText as a plain-text body.
        app.MapGet("/metrics/text", async (global::Rensadex.Node.Core.Observability.IMetricsProvider metricsProvider, global::System.Threading.CancellationToken ct) =>
        {
            var metrics = await metricsProvider.GetMetricsAsync(ct).ConfigureAwait(false);
            return global::Microsoft.AspNetCore.Http.Results.Text(global::MetricsAggregator.FormatAsText(metrics));
        });
        // This route and /driver/list-instances return the same GetCurrentDriverStateAsync result
        // unchanged.
        app.MapGet("/driver/current", async (global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::System.Threading.CancellationToken ct) =>
        {
            var current = await runtime.GetCurrentDriverStateAsync(ct).ConfigureAwait(false);
            return global::Microsoft.AspNetCore.Http.Results.Ok(current);
        });
        // Always answers 200 with the evaluated report. Only /system/health/live turns a status
        // into an error code.
        app.MapGet("/system/health", (global::Rensadex.Node.Core.Health.NodeHealthReporter reporter) => global::Microsoft.AspNetCore.Http.Results.Ok(reporter.EvaluateHealth()));
        app.MapGet("/system/health/live", (global::Rensadex.Node.Core.Health.NodeHealthReporter reporter) =>
        {
            var report = reporter.EvaluateHealth();
            // Only a Degraded status produces 503, with the report as the JSON body. Every other
            // status value returns the same report with 200.
            if (report.ToSnapshot().Status == Rensadex.Node.Core.Health.NodeHealthStatus.Degraded)
            {
                return global::Microsoft.AspNetCore.Http.Results.Json(report, statusCode: 503);
            }

            return global::Microsoft.AspNetCore.Http.Results.Ok(report);
        });
        // Uses the provisioning readiness checker. /system/health/readiness instead awaits the
        // IReadinessProbe, which is the NodeHealthReporter.
        app.MapGet("/system/health/ready", (global::Rensadex.WindowsProvisioning.NodeReadinessChecker checker) => global::Microsoft.AspNetCore.Http.Results.Ok(checker.Evaluate()));
        app.MapGet("/system/health/readiness", async (global::Rensadex.Node.Core.Health.IReadinessProbe readinessProbe, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(await readinessProbe.CheckAsync(ct).ConfigureAwait(false)));
        app.MapGet("/driver/list-instances", async (global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::System.Threading.CancellationToken ct) =>
        {
            var current = await runtime.GetCurrentDriverStateAsync(ct).ConfigureAwait(false);
            return global::Microsoft.AspNetCore.Http.Results.Ok(current);
        });
        app.MapPost("/driver/unload", async (global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder eventRecorder, global::System.Threading.CancellationToken ct) =>
        {
            // The driverUnloaded event is recorded only after UnloadSnapshotAsync completes. If
            // that call throws, nothing is recorded and the exception propagates.
            await runtime.UnloadSnapshotAsync(ct).ConfigureAwait(false);
            eventRecorder.Record("driverUnloaded", new { });
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                unloaded = true
            });
        });
        // Keys each twin resource's diagnostics by ResourceId. ToDictionary throws on a repeated
        // key, so resource ids must be unique across the whole snapshot.
        app.MapGet("/twin/resources", async (global::Rensadex.DigitalTwin.InMemoryDigitalTwin twin, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(global::System.Linq.Enumerable.ToDictionary(twin.Snapshot(), resource => resource.ResourceId, resource => global::SimulationHelpers.BuildDiagnosticsSnapshotForResource(resource))));
        app.MapGet("/twin/diagnostics", async (global::Rensadex.DigitalTwin.InMemoryDigitalTwin twin, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(global::SimulationHelpers.BuildDiagnosticsSnapshot(twin.Snapshot())));
        // Groups the snapshot by consumer id, then keys each group's resources by ResourceId, so
        // ids need to be unique only within one consumer. Resources r1 and r2 of consumer A and r3
        // of consumer B give {A: {r1, r2}, B: {r3}}.
        app.MapGet("/twin/diagnostics/devices", async (global::Rensadex.DigitalTwin.InMemoryDigitalTwin twin, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(global::System.Linq.Enumerable.ToDictionary(global::System.Linq.Enumerable.GroupBy(twin.Snapshot(), resource => resource.ConsumerId.Value), group => group.Key, group => global::System.Linq.Enumerable.ToDictionary(group, resource => resource.ResourceId, resource => global::SimulationHelpers.BuildDiagnosticsSnapshotForResource(resource)))));
        app.MapGet("/twin/diagnostics/summary", async (global::Rensadex.DigitalTwin.InMemoryDigitalTwin twin, global::System.Threading.CancellationToken ct) =>
        {
            // One snapshot feeds both the global diagnostics and the per-device breakdown, so both
            // parts describe the same state.
            var snapshot = twin.Snapshot();
            // For each consumer, totalResources counts all of its resources and attentionCount
            // counts those with HasOperationalAttention; three resources with one flagged give 3
            // and 1. AdapterConfidence is cast to double? so it serialises as a nullable number.
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                global = global::SimulationHelpers.BuildDiagnosticsSnapshot(snapshot),
                byDevice = global::System.Linq.Enumerable.ToDictionary(global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.GroupBy(snapshot, resource => resource.ConsumerId.Value), group => new
                {
                    device = group.Key,
                    totalResources = group.Count(),
                    attentionCount = global::System.Linq.Enumerable.Count(group, resource => resource.HasOperationalAttention),
                    resources = global::System.Linq.Enumerable.Select(group, resource => new
                    {
                        resourceId = resource.ResourceId,
                        revision = resource.Version,
                        degradationReason = resource.DegradationReason,
                        adapterConfidence = (double?)resource.AdapterConfidence,
                        extraProperties = resource.ExtraProperties
                    })
                }), entry => entry.device, entry => entry)
            });
        });
        // Returns what the recorder gives for a count of 200, four times the count that
        // /system/diagnostics asks for.
        app.MapGet("/twin/diagnostics/events", (global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder recorder) => global::Microsoft.AspNetCore.Http.Results.Ok(recorder.GetRecentEvents(200)));
        // Follows a correlation id to its runtime event and, through the event's Domain value, to
        // a stored pipeline trace. Each step that comes up empty returns what has been found so
        // far.
        app.MapGet("/twin/diagnostics/export", (global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder recorder, string? correlationId, global::PipelineTraceStore traceStore) =>
        {
            // Without a correlation id, the recorder's whole RecentEvents collection is returned
            // instead of a single record.
            if (string.IsNullOrWhiteSpace(correlationId))
            {
                return global::Microsoft.AspNetCore.Http.Results.Ok(new
                {
                    events = recorder.RecentEvents
                });
            }

            // The id is trimmed both for the lookup and for the echo, so " abc " and "abc" find
            // and report the same record.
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

            // A record without a Domain has no trace to follow, so it is returned as found with
            // both trace fields null.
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

            // Domain must parse as a Guid to serve as a trace key. Any other text gives a 400,
            // even though the record itself was found.
            if (!global::System.Guid.TryParse(direct.Domain, out var parsedTrace))
            {
                return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "Invalid pipeline trace id on runtime diagnostic record."
                })
                ;
            }

            // A parsed id with no stored trace still returns 200, with the event and a detail
            // naming the id. pipelineTrace is filled only when the store holds that trace.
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
        // Loads a driver by type, provider and load type, optionally guided by a registered
        // device. When a deviceId is given, the device must be found or the request ends with 500
        // or 404.
        app.MapPost("/driver/load", async (Rensadex.Contracts.Devices.IDeviceRegistry? deviceRegistry, string? deviceId, string driverType, string provider, string loadType, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::System.Threading.CancellationToken ct) =>
        {
            var normalizedProvider = provider;
            Rensadex.Contracts.Devices.DeviceRecord? resolvedDevice = null;
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                // A deviceId given while no device registry is in the container returns 500,
                // because the device cannot be looked up at all.
                if (deviceRegistry is null)
                {
                    return global::Microsoft.AspNetCore.Http.Results.Problem($"Device registry is not available for loading device '{deviceId}'.", statusCode: 500);
                }

                var deviceSearch = await deviceRegistry.FindByResourceIdAsync(deviceId, ct).ConfigureAwait(false);
                // AmbiguityDetail, when set, replaces the generic not-found text, so a lookup that
                // could not settle on one device is reported with the registry's explanation.
                if (!deviceSearch.Found || deviceSearch.Device is null)
                {
                    return global::Microsoft.AspNetCore.Http.Results.NotFound(new
                    {
                        deviceId,
                        detail = deviceSearch.AmbiguityDetail ?? $"Device '{deviceId}' was not found in registry."
                    });
                }

                resolvedDevice = deviceSearch.Device;
                // A non-blank SuggestedProvider on the device overrides the provider query value.
                // With provider=a and a device suggesting b, b is used; a blank suggestion keeps
                // a.
                normalizedProvider = string.IsNullOrWhiteSpace(resolvedDevice.SuggestedProvider) ? provider : resolvedDevice.SuggestedProvider;
            }

            // The device's target endpoint is passed only when a device was resolved and has
            // factory connection settings; otherwise RunSnapshotAsync receives null.
            var config = await runtime.RunSnapshotAsync(
                driverType,
                normalizedProvider,
                loadType,
                resolvedDevice?.SuggestedFactoryConnectionSettings?.TargetEndpoint,
                ct).ConfigureAwait(false);
            // When no deviceId was given, a device is looked up afterwards from the target and
            // provider in the returned configuration.
            resolvedDevice ??= await ResolveDeviceFromConnectionAsync(
                    deviceRegistry,
                    config.ConnectionTarget,
                    config.Provider,
                    ct)
                .ConfigureAwait(false);

            return global::Microsoft.AspNetCore.Http.Results.Ok(config);
        });
        // Resolves the registered device, takes driver type, provider and connection details from
        // it, and loads and connects the driver through the DriverLoader.
        app.MapPost("/driver/automation/execute", async (global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.ExternalApiGateway.Security.AudioDeviceConnectRequest request, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::System.Threading.CancellationToken ct) =>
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
            // A non-blank DriverType in the request, trimmed, wins over the device's
            // SuggestedDriverType. When both are blank the request ends with 404.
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

            // Provider falls back to "default", and only the first connection candidate is used.
            // loadType is that candidate's ConnectionType name as the enum spells it, and
            // connectionType is the same name lower-cased. With no candidates, loadType is "tcp"
            // and connectionType is null.
            var provider = effective.SuggestedProvider ?? "default";
            var loadType = effective.ConnectionCandidates.Count > 0 ? effective.ConnectionCandidates[0].ConnectionType.ToString() : "tcp";
            var connectionType = effective.ConnectionCandidates.Count > 0
                ? MapConnectionType(effective.ConnectionCandidates[0].ConnectionType)
                : null;
            // The connection target is read from the device's factory settings under the
            // TargetEndpoint key. This route takes no address from the request.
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

            // deviceId is the registry record's canonical id, not the text sent in the request.
            // matchConfidence echoes the search's AmbiguityDetail.
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                loaded = true,
                config,
                deviceId = effective.Id.Value,
                matchConfidence = search.AmbiguityDetail
            });
        });
        // Path form of device connection. Only the device id comes from the URL, so load type, IP
        // address and driver path fall back to the device's own data inside
        // ConnectAudioDeviceAsync.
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

            // CloseIfNoWorkAsync runs whether or not an instance was unloaded. unloaded reports
            // UnloadInstance's answer for the given id.
            var unloaded = runtime.UnloadInstance(request.InstanceId);
            await runtime.CloseIfNoWorkAsync(ct).ConfigureAwait(false);
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                unloaded,
                instanceId = request.InstanceId
            });
        });
        // Answers 204 and ends the request without writing a body.
        app.MapGet("/events/stream", async (global::Microsoft.AspNetCore.Http.HttpContext context, global::Rensadex.Contracts.Events.IEventBus eventBus, global::System.Threading.CancellationToken ct) =>
        {
            context.Response.StatusCode = 204;
            await global::System.Threading.Tasks.Task.CompletedTask.ConfigureAwait(false);
        });
        // Lists the loader's RecentDrivers, each rendered through its ToString.
        app.MapGet("/driver/recent", (global::Rensadex.ExternalApiGateway.DriverLoader loader) => global::Microsoft.AspNetCore.Http.Results.Ok(loader.RecentDrivers.Select(entry => entry.ToString())));
        app.MapGet("/auth/local-access-token", async (global::Rensadex.Node.Security.Authentication.LocalAccessTokenService tokenService, global::System.Threading.CancellationToken ct) =>
        {
            // Asks the token service for the local token bound to the runtime's base URL.
            // IssuedAtUtc is wrapped with a zero offset so it serialises as a UTC timestamp.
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
            // The configuration is saved before the event is recorded, so a save that throws
            // leaves no driverConfigSaved entry.
            GatewayConfigPersistence.Save(configHolder.Config);
            eventRecorder.Record("driverConfigSaved", new { });
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                saved = true
            });
        });
        app.MapPost("/driver/config/revert", (global::Rensadex.ExternalApiGateway.GatewayConfigHolder configHolder, global::Rensadex.ExternalApiGateway.DiagnosticsEventRecorder eventRecorder) =>
        {
            // Replaces the in-memory configuration with the one read back from persistence and
            // returns it. In-memory changes that were never saved are discarded.
            configHolder.Replace(GatewayConfigPersistence.Load());
            eventRecorder.Record("driverConfigReverted", new { });
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                reverted = true,
                config = configHolder.Config
            });
        });
        // Lists the drivers the loader discovers in its layered sources, each rendered through its
        // ToString.
        app.MapGet("/driver/available", (global::Rensadex.ExternalApiGateway.DriverLoader loader) => global::Microsoft.AspNetCore.Http.Results.Ok(loader.DiscoverLayeredDrivers().Select(entry => entry.ToString())));
        // /driver/connect reconnects the first recent driver. The discovery routes instead pass
        // their request straight to DiscoveryConnectAsync.
        app.MapPost("/driver/connect", async (global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.ExternalApiGateway.SwappableDriverFactory swappableFactory, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog, global::System.Threading.CancellationToken ct) => await ConnectFromLayeredAsync(loader, swappableFactory, runtime, capabilityRegistry, catalog, ct).ConfigureAwait(false));
        app.MapPost("/driver/discovery/connect", async (global::Rensadex.ExternalApiGateway.DiscoveryConnectRequest request, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.ExternalApiGateway.SwappableDriverFactory swappableFactory, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog, global::System.Threading.CancellationToken ct) => await DiscoveryConnectAsync(request, loader, swappableFactory, runtime, capabilityRegistry, catalog, ct).ConfigureAwait(false));
        // Reconnects a driver named by instance type. The name is looked up in the recent list
        // first and parsed as a name only when it is not found there.
        app.MapGet("/driver/recent/load", async (string instanceType, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.ExternalApiGateway.SwappableDriverFactory swappableFactory, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog, global::System.Threading.CancellationToken ct) =>
        {
            Rensadex.ExternalApiGateway.DriverConfig config;
            // A recent entry supplies type, provider and load type. ConnectionTarget stays null,
            // so the endpoint comes from the configured driver entry when one exists.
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
                // A name missing from the recent list must parse as driverType-provider, and its
                // load type then defaults to "tcp". Any other name is a 404.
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
        // Projects each discovered manifest onto its name, provider, priority and whether a
        // manifest file was present.
        app.MapGet("/driver/manifests", (global::Rensadex.ExternalApiGateway.DriverLoader loader) => global::Microsoft.AspNetCore.Http.Results.Ok(loader.DiscoverDriverManifests().Select(manifest => new
        {
            driverName = manifest.DriverName,
            provider = manifest.Provider,
            priority = manifest.Priority,
            hasManifest = manifest.HasManifest
        })));
        // Falls back to PipelineBootstrap.EmptyLast, so the body is not null when the store has no
        // last pipeline.
        app.MapGet("/api/v1/pipelines/last", (global::PipelineTraceStore store) => global::Microsoft.AspNetCore.Http.Results.Ok(store.TryGetLast() ?? global::PipelineBootstrap.EmptyLast));
        // Passes the raw traceId text to PipelineTraceHydrator, which builds the whole response
        // from the store.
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
        // Follows the same flow as /intent: 400 on a blank action, the same payload conversion,
        // the same counters and a 200 that carries the status.
        app.MapPost("/api/v1/ai/execute", async (global::AiExecuteRequest request, global::Rensadex.IntentPort.IntentPort intentPort, global::PipelineTraceStore traceStore, global::RuntimeMetricsCollector metrics, global::System.Threading.CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(request.Action))
            {
                return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "Action is required."
                });
            }

            // Unlike /intent, the action goes through CapabilityIdNormalization.ToCapabilityId
            // instead of a plain trim.
            var capId = new Rensadex.Contracts.Primitives.CapabilityId(global::CapabilityIdNormalization.ToCapabilityId(request.Action));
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
        // Defines an automation from the request and returns what the engine's Define reports. The
        // list, run and stop routes below act on automations by their id.
        app.MapPost("/api/automation", (global::Rensadex.ExternalApiGateway.CreateAutomationRequest request, global::Rensadex.ExternalApiGateway.AutomationEngine engine) => global::Microsoft.AspNetCore.Http.Results.Ok(engine.Define(request.AutomationId, request.CapabilityId, request.Payload, request.IntervalMs)));
        app.MapGet("/api/automation", (global::Rensadex.ExternalApiGateway.AutomationEngine engine) => global::Microsoft.AspNetCore.Http.Results.Ok(engine.List()));
        app.MapPost("/api/automation/{automationId}/run", async (string automationId, global::Rensadex.ExternalApiGateway.AutomationEngine engine, global::System.Threading.CancellationToken ct) =>
        {
            // RunAsync is awaited, so the response arrives only after the triggered run completes,
            // and an exception from the run propagates.
            await engine.RunAsync(automationId, ct).ConfigureAwait(false);
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                triggered = true
            });
        });
        app.MapPost("/api/automation/{automationId}/stop", (string automationId, global::Rensadex.ExternalApiGateway.AutomationEngine engine) => global::Microsoft.AspNetCore.Http.Results.Ok(engine.Stop(automationId)));
        app.MapPost("/api/devices/register-from-node", (global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.Node.Security.Identity.NodeIdentity identity) => global::Microsoft.AspNetCore.Http.Results.Ok(new
        {
            registered = true,
            nodeSid = identity.ToString(),
            sidNormalized = identity.ToNormalizedString()
        }));
        // lifecycleState comes from the registry record. provisioningState is null when the
        // provisioning store holds no timeline for the device.
        app.MapGet("/api/devices/{deviceId}", async (string deviceId, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.DeviceProvisioningStore provisioningStore) =>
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
                deviceId = search.Device.Id.Value,
                found = true,
                lifecycleState = search.Device.State.Lifecycle.ToString(),
                provisioningState = provisioningStore.GetTimeline(search.Device.Id)?.Status.ToString()
            });
        });
        app.MapPost("/api/devices/{deviceId}/select-profile", async (string deviceId, global::IRGraph.API.Filters.DeviceProfileRequest body, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.DeviceProvisioningService provisioningService) =>
        {
            // Null profile fields become empty strings, and the required, optional and forbidden
            // capability lists all start empty.
            var definition = new Rensadex.Contracts.Capabilities.ExecutionProfileDefinition(body.ProfileId ?? string.Empty, body.DisplayName ?? string.Empty, body.Description ?? string.Empty) with
            {
                RequiredCapabilities = new List<Rensadex.Contracts.Primitives.CapabilityId>(),
                OptionalCapabilities = new List<Rensadex.Contracts.Primitives.CapabilityId>(),
                ForbiddenCapabilities = new List<Rensadex.Contracts.Primitives.CapabilityId>()
            };
            // Returns 200 whether or not applying the profile succeeded. success, the composite
            // validation score and whether a driver binary was loaded are all read from the
            // result.
            var result = await provisioningService.SelectAndApplyProfileAsync(deviceId, definition).ConfigureAwait(false);
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                success = result.IsSuccess,
                validationScore = result.Validation.CompositeScore,
                driverBinaryLoaded = result.DriverBinaryLoaded
            });
        });
        // Resolves which driver fits a registered device. It returns the selection, the solution
        // and platform context, each requirement check and every ranked candidate.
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
            var compatible = await driverResolutionEngine.GetCompatibleDriversAsync(deviceSearch.Device).ConfigureAwait(false);
            // Finds the details of the selected plan entry. A candidate with a PackageId matches
            // on that package id, and one without matches on its DriverId. When nothing matches,
            // details is null.
            var candidate = global::System.Linq.Enumerable.FirstOrDefault<Rensadex.DriverPlatformSDK.Models.DriverCandidate>(compatible, match => string.IsNullOrWhiteSpace(match.Manifest.PackageId) ? match.Manifest.DriverId.Value == plan.SelectedDriverId.Value : match.Manifest.PackageId == plan.SelectedPackageId);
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
                        name = solutionManifest.Name,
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
                requirementTrace = global::System.Linq.Enumerable.Select(driverResolutionEngine.EvaluateRequirementMatches(solutionManifest, deviceSearch.Device), trace => new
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
        app.MapPost("/api/devices/{deviceId}/connect", async (string deviceId, global::IRGraph.API.Filters.ConnectionProfileRequest body, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.ConnectionValidationService validationSvc, global::System.Threading.CancellationToken ct) =>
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
            // A device without connection candidates is a 400, because the fallback connection
            // type is taken from the first candidate.
            if (!device.ConnectionCandidates.Any())
            {
                return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "No connection candidates defined."
                });
            }

            var candidate = device.ConnectionCandidates.First();
            // Request values are used where given: a missing endpoint becomes empty, a missing
            // ConnectionType falls back to the first candidate's, and CredentialRef is passed
            // under the password key. A device without ResolvedDriverId gets the driver id
            // "unknown".
            var profile = Rensadex.Contracts.Devices.ConnectionProfile.FromWizardAnswers(device.Id, device.ResolvedDriverId ?? new Rensadex.Contracts.Primitives.DriverId("unknown"), new Dictionary<string, string>
            {
                ["targetEndpoint"] = body.TargetEndpoint ?? string.Empty,
                ["connectionType"] = body.ConnectionType ?? candidate.ConnectionType.ToString(),
                ["password"] = body.CredentialRef ?? string.Empty
            });
            var validation = await validationSvc.ValidateAsync(profile, ct).ConfigureAwait(false);
            // profileId joins the path id with the request's ConnectionType as sent, so device d1
            // with tcp gives "d1-tcp".
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                profileId = $"{deviceId}-{body.ConnectionType}",
                deviceId,
                isValid = validation.IsValid,
                errors = validation.FailureReason
            });
        });
        app.MapPost("/api/devices/{deviceId}/provision", async (string deviceId, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.DeviceProvisioningService provisioningService, global::System.Threading.CancellationToken ct) =>
        {
            // Returns 200 with the success flag and the number of sub-results, whatever the
            // outcome.
            var result = await provisioningService.ProvisionDeviceAsync(deviceId, ct).ConfigureAwait(false);
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                success = result.IsSuccess,
                subResultCount = result.SubResults.Count
            });
        });
        // Returns the latest value of each metric for the device, sorted by metric name, with each
        // value rendered through ToString.
        app.MapGet("/api/devices/{deviceId}/telemetry", async (string deviceId, global::Rensadex.DeviceRegistry.InMemoryTelemetryStore store, global::System.Threading.CancellationToken ct) => global::Microsoft.AspNetCore.Http.Results.Ok(store.GetLatestAll(new Rensadex.Contracts.Primitives.DeviceId(deviceId))
            .OrderBy(entry => entry.Key)
            .Select(entry => new
            {
                metricName = entry.Key,
                value = entry.Value.Value.ToString(),
                unit = entry.Value.Metric.Unit,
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
            // A failed reconnect is answered with 404 carrying the full result, so both outcomes
            // return the same shape.
            var result = await reconnectEngine.ForceReconnectAsync(sessionId).ConfigureAwait(false);
            if (!result.Success)
            {
                return global::Microsoft.AspNetCore.Http.Results.NotFound(result);
            }

            return global::Microsoft.AspNetCore.Http.Results.Ok(result);
        });
        app.MapGet("/api/sessions/{sessionId}/metrics", async (string sessionId, global::Rensadex.DeviceRegistry.DriverSessionManager sessionManager, global::Rensadex.DeviceRegistry.MetricsCollector metricsCollector) =>
        {
            // Sessions are looked up by DeviceId, so the path's sessionId must be the device id
            // the session is held under.
            var record = sessionManager.GetSession(new Rensadex.Contracts.Primitives.DeviceId(sessionId));
            if (record is null)
            {
                return global::Microsoft.AspNetCore.Http.Results.NotFound(new
                {
                    detail = $"Session '{sessionId}' was not found."
                });
            }

            return global::Microsoft.AspNetCore.Http.Results.Ok(record.GetHealthSummary());
        });
        app.MapGet("/api/sessions/{sessionId}/reconnect-history", async (string sessionId, global::Rensadex.DeviceRegistry.DriverSessionManager sessionManager, global::Rensadex.DeviceRegistry.ReconnectEngine reconnectEngine) =>
        {
            var session = sessionManager.GetSession(new Rensadex.Contracts.Primitives.DeviceId(sessionId));
            if (session is null)
            {
                return global::Microsoft.AspNetCore.Http.Results.NotFound(new
                {
                    detail = $"Session '{sessionId}' was not found."
                });
            }

            // History is requested for the DeviceId stored on the session record, not for the raw
            // path text.
            return global::Microsoft.AspNetCore.Http.Results.Ok(await reconnectEngine.GetHistoryAsync(session.DeviceId).ConfigureAwait(false));
        });
        app.MapGet("/api/observability/summary", async (global::Rensadex.DeviceRegistry.ObservabilityEngine engine) => global::Microsoft.AspNetCore.Http.Results.Ok(engine.GetLatestSnapshot()));
        app.MapGet("/api/observability/{deviceId}", async (string deviceId, global::Rensadex.DeviceRegistry.ObservabilityEngine engine) => global::Microsoft.AspNetCore.Http.Results.Ok(await engine.GetDeviceObservabilityAsync(deviceId).ConfigureAwait(false)));
        app.MapGet("/api/events/stream/device/{deviceId}", async (string deviceId, global::Rensadex.DeviceRegistry.RuntimeEventStreamHub hub, global::Microsoft.AspNetCore.Http.HttpResponse response, global::System.Threading.CancellationToken ct) =>
        {
            // The status is set before writing, because WriteAsJsonAsync starts the response and
            // the status cannot change after that.
            response.StatusCode = 501;
            await response.WriteAsJsonAsync(new
            {
                detail = "SSE stream removed in platform surface minimization."
            }, ct).ConfigureAwait(false);
        });
        app.MapPost("/api/devices/{deviceId}/execute-command", async (string deviceId, global::IRGraph.API.Filters.ExecuteCommandRequest body, global::Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, global::Rensadex.DeviceRegistry.ExecutionEngine executionEngine, global::System.Threading.CancellationToken ct) =>
        {
            // A request without Parameters runs with an empty dictionary, and a missing CommandId
            // is sent as an empty string.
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

            var result = await executionEngine.ExecuteAsync(Rensadex.Contracts.Devices.DeviceCommand.Create(deviceSearch.Device.Id, body.CommandId ?? string.Empty, parameters!, body.CorrelationId), ct).ConfigureAwait(false);
            // details may be null, in which case sessionId and auditSummary are null. failureKind
            // holds the state name only when the command failed.
            var details = ExecutionResultDetailsObject.From(result, body.SessionId);
            return global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                success = result.Success,
                failureKind = result.Success ? null : result.State.ToString(),
                failureDetail = result.FailureReason,
                result = result.Output,
                sessionId = details?.SessionId,
                auditSummary = details?.AuditSummary,
                auditCorrelationId = result.CorrelationId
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
        app.MapGet("/api/devices/catalog", async (global::Rensadex.DeviceRegistry.CommandCatalog commandCatalog) => global::Microsoft.AspNetCore.Http.Results.Ok(commandCatalog.GetAllManifests()));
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

            // Commands are listed for the canonical Id from the registry record, not for the path
            // text.
            return global::Microsoft.AspNetCore.Http.Results.Ok(commandCatalog.GetCommandsForDevice(search.Device.Id, deviceRegistry));
        });
        app.MapGet("/api/driver/manifests/{driverId}", async (string driverId, global::Rensadex.DeviceRegistry.DriverResolutionEngine catalog) =>
        {
            if (string.IsNullOrWhiteSpace(driverId))
            {
                return global::Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "driverId is required."
                });
            }

            var id = new Rensadex.Contracts.Primitives.DriverId(driverId);
            // The query sets only the driver id: platform is null and the transport, route and
            // capability lists are empty. Only the first result's manifest is returned.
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
        app.MapGet("/api/driver/resolve", async (string deviceId, string? platform, string? transport, string? route, Rensadex.Contracts.Devices.IDeviceRegistry deviceRegistry, Rensadex.Contracts.Devices.IDeviceDescriptorCatalog catalog, global::Rensadex.DeviceRegistry.DriverResolutionEngine resolutionEngine, System.Threading.CancellationToken ct) =>
        {
            // Looks for a compatibility descriptor first. Failing that, it ranks drivers by
            // platform, transport, route and the capability the device requires.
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
            // A descriptor from the catalog ends the request at once, so the platform, transport
            // and route values are not checked on that path.
            if (descriptor.HasValue)
            {
                var locality = descriptor.Value.ResolveLocality(device.Id);
                return global::Microsoft.AspNetCore.Http.Results.Ok(new
                {
                    source = "compatibility",
                    descriptor = descriptor.Value,
                    compatibilityNote = "Descriptor catalog returned a match; unified platform resolver did notGector."
                });
            }

            // Blank values mean any platform, network transport and local route, and any name that
            // cannot be parsed gives a 400 naming the parameter.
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

            var queryResults = await resolutionEngine.QueryDriversAsync(new Rensadex.DriverPlatformSDK.Models.DriverQuery(null, platformType, [runtimeTransport], [routeType], new Rensadex.DriverPlatformSDK.Models.DriverCapabilityRequirementCollection([RequiredCapabilityForDevice(device)]), null), ct).ConfigureAwait(false);
            // Ranks candidates by score, highest first, and breaks ties by driver id ignoring
            // case. With equal scores for "beta" and "Alpha", Alpha is chosen.
            var bestMatch = queryResults.OrderByDescending(static candidate => candidate.Score)
                .ThenBy(static candidate => candidate.Manifest.DriverId.Value, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            // With no candidate, the 404 names the capability that was required, so callers can
            // see why nothing matched.
            return bestMatch is null ? global::Microsoft.AspNetCore.Http.Results.NotFound(new
            {
                deviceId = device.Id.Value,
                requiredCapability = RequiredCapabilityForDevice(device).Value
            }) : global::Microsoft.AspNetCore.Http.Results.Ok(new
            {
                source = "descriptor-catalog",
                manifest = bestMatch.Manifest,
                matchScore = bestMatch.Score,
                details = bestMatch.Details
            });
        });
        // Reports the supported and current platform context beside the resolver's matrix
        // snapshot. /api/driver/resolution/evaluate returns that snapshot alone.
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
        // displayName repeats the driver id. Vendor, protocol and model rules are exported as
        // identity, connection and identity-hint rules, each as a kind and pattern pair.
        app.MapGet("/api/driver/manifests/all", async (global::Rensadex.DeviceRegistry.DriverResolutionEngine catalog) => global::Microsoft.AspNetCore.Http.Results.Ok(catalog.GetAllManifests().Select(manifest => new
        {
            driverId = manifest.DriverId.Value,
            displayName = manifest.DriverId.Value,
            version = manifest.Version,
            priority = manifest.Priority,
            manifestKind = manifest.Category.ToString(),
            identityMatchRules = manifest.VendorRules.Select(rule => new
            {
                key = rule.Kind.ToString(),
                value = rule.Pattern
            }),
            connectionMatchRules = manifest.ProtocolRules.Select(rule => new
            {
                key = rule.Kind.ToString(),
                value = rule.Pattern
            }),
            identityHintMatchRules = manifest.ModelRules.Select(rule => new
            {
                key = rule.Kind.ToString(),
                value = rule.Pattern
            }),
            compatibleConnectionTypes = manifest.ConnectionTypes.Select(connectionType => connectionType.ToString()).ToList(),
            capabilityTags = manifest.Capabilities
        }).ToList()));
        // Checks DriverType, Provider and LoadType in that order, then requires an IP address or a
        // serial number, and the first failed check decides the 400 message. A valid request is
        // echoed back as a ConnectAudioDevice action, and no driver is loaded here.
        app.MapPost("/driver/connect/audio-device", (global::Rensadex.ExternalApiGateway.Security.AudioDeviceConnectRequest request, global::Rensadex.ExternalApiGateway.DriverLoader loader) =>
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

            // Either target is enough, so a serial number without an IP address passes.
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
        // Returns the RuntimeMetricsCollector's snapshot as JSON, the same counters /metrics/text
        // renders as text.
        app.MapGet("/api/runtime/metrics", (global::RuntimeMetricsCollector collector) => global::Microsoft.AspNetCore.Http.Results.Ok(collector.GetSnapshot()));
        // The /api form of /driver/discovery/connect, served by the same handler.
        app.MapPost("/api/driver/discovery/connect", async (global::Rensadex.ExternalApiGateway.DiscoveryConnectRequest request, global::Rensadex.ExternalApiGateway.DriverLoader loader, global::Rensadex.ExternalApiGateway.SwappableDriverFactory swappableFactory, global::Rensadex.DriverRuntime.LocalDriverRuntime runtime, global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry, global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog, global::System.Threading.CancellationToken ct) => await DiscoveryConnectAsync(request, loader, swappableFactory, runtime, capabilityRegistry, catalog, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Configures the driver to connect to the endpoint for the consumer (replacing its entry),
    /// rebuilds the driver factory and loads the driver, registering its capabilities and device
    /// descriptor. Serves /discovery/connect, /driver/discovery/connect and /api/driver/discovery/connect.
    /// </summary>
    static async Task<IResult> DiscoveryConnectAsync(
        DiscoveryConnectRequest request,
        DriverLoader loader,
        SwappableDriverFactory swappable,
        global::Rensadex.DriverRuntime.LocalDriverRuntime runtime,
        global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry registry,
        global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog descriptorCatalog,
        CancellationToken ct)
    {
        // Works on a copy of the configured list, so the loader's configuration changes only
        // through UpdateConfig.
        var config = loader.Config;
        var drivers = config.Drivers.ToList();

        // Replace existing entry or add new one
        var existing = drivers.FirstOrDefault(d => d.Id == request.DriverId);
        // Only the first entry with the same Id is removed. Ids are compared case-sensitively, so
        // an id that differs only in case counts as a separate entry.
        if (existing != null)
            drivers.Remove(existing);

        // The new entry is always enabled and has an empty password. A null Endpoint becomes an
        // empty string.
        drivers.Add(new DriverEntry
        {
            Id       = request.DriverId,
            Consumer = request.Consumer,
            Enabled  = true,
            Endpoint = request.Endpoint ?? "",
            Password = ""
        });

        var newConfig = new DriverConfig { Drivers = drivers };
        // The configuration is committed before any unload or load, so the new entry stays even if
        // loading below fails.
        loader.UpdateConfig(newConfig);

        // Unload existing if loaded
        var driverId = new DriverId(request.DriverId);
        // An already loaded instance is unloaded first, so LoadDriverAsync below starts from an
        // unloaded id instead of one still holding the old settings.
        if (runtime.LoadedDriverIds.Contains(driverId))
            await runtime.UnloadDriverAsync(driverId, ct);

        // Rebuild factory and load
        var factory = loader.BuildFactory();
        // The factory is built from the updated configuration and swapped in before
        // LoadDriverAsync is called.
        swappable.Swap(factory);

        // When the factory cannot create this id, the entry stays configured and the response is
        // still 200, with status Configured.
        if (factory.CanCreate(driverId))
        {
            try
            {
                // Capabilities are registered under request.Consumer only after the load succeeds,
                // then the device descriptor. The health state read last becomes the status text.
                await runtime.LoadDriverAsync(driverId, ct);
                await DriverRegistrar.RegisterCapabilitiesAsync(
                    runtime, registry, driverId, request.Consumer, ct);
                DeviceDescriptorRegistrar.RegisterIfProvided(runtime, descriptorCatalog, driverId);

                var state = await runtime.GetHealthAsync(driverId, ct);
                return Results.Ok(new { driverId = request.DriverId, status = state.ToString() });
            }
            catch (Exception ex)
            {
                // An exception from loading, registration or the health read becomes a 500 problem
                // that carries its message. The configuration change made above stays in place.
                return Results.Problem($"Driver configured but load failed: {ex.Message}");
            }
        }

        return Results.Ok(new
        {
            driverId = request.DriverId,
            status = "Configured",
            error = "Driver added to config but factory cannot build it. Install the driver plugin first."
        });
    }

    /// <summary>
    /// Configures and loads the driver a registered device resolved to, connected to the request's
    /// IP address or else to where discovery found the device.
    /// </summary>
    static async Task<IResult> ConnectAudioDeviceAsync(
        AudioDeviceConnectRequest request,
        IDeviceRegistry deviceRegistry,
        DriverLoader loader,
        SwappableDriverFactory swappableFactory,
        global::Rensadex.DriverRuntime.LocalDriverRuntime runtime,
        global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry,
        global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog,
        CancellationToken ct)
    {
        // A null DeviceId is looked up as an empty string instead of being rejected.
        var device = await ResolveDeviceForDescriptorAsync(request.DeviceId ?? string.Empty, deviceRegistry, ct).ConfigureAwait(false);
        // A missing device and a device without SuggestedDriverType both end in 404, and the
        // detail tells the two cases apart.
        if (device?.SuggestedDriverType is not { } driverType)
        {
            return Results.NotFound(new
            {
                deviceId = request.DeviceId,
                detail = device is null ? $"Device '{request.DeviceId}' was not found in registry." : $"Device '{request.DeviceId}' has no resolved driver."
            });
        }

        // Only the first candidate's connection type is used. Load type prefers the request's
        // value, then that type's name, then empty. The target prefers the request's IpAddress,
        // then the device's factory endpoint.
        var connectionType = device.ConnectionCandidates.Count > 0 ? device.ConnectionCandidates[0].ConnectionType : (ConnectionType?)null;
        var config = await loader.LoadAndConnectAsync(
            driverType,
            device.SuggestedProvider ?? string.Empty,
            request.LoadType ?? connectionType?.ToString() ?? string.Empty,
            request.DriverBinaryPath,
            request.IpAddress ?? device.SuggestedFactoryConnectionSettings?.TargetEndpoint,
            connectionType is { } type ? MapConnectionType(type) : null,
            ct).ConfigureAwait(false);
        // The configuration returned by LoadAndConnectAsync then goes down the same connect path
        // as the other driver routes.
        return await ConnectFromLayeredAsync(config, loader, swappableFactory, runtime, capabilityRegistry, catalog, ct).ConfigureAwait(false);
    }

    /// <summary>Connects the most recently configured driver by type and provider.</summary>
    static Task<IResult> ConnectFromLayeredAsync(
        DriverLoader loader,
        SwappableDriverFactory swappableFactory,
        global::Rensadex.DriverRuntime.LocalDriverRuntime runtime,
        global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry,
        global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog,
        CancellationToken ct) =>
        loader.RecentDrivers.FirstOrDefault() is { } recent
            ? ConnectFromLayeredAsync(new Rensadex.ExternalApiGateway.DriverConfig
            {
                DriverType = recent.DriverType,
                Provider = recent.Provider,
                LoadType = recent.LoadType,
                ConnectionTarget = null
            }, loader, swappableFactory, runtime, capabilityRegistry, catalog, ct)
            : Task.FromResult(Results.NotFound(new { detail = "No driver has been configured by type and provider yet." }));

    /// <summary>
    /// Connects the driver "type-provider" the configuration names, for its configured consumer
    /// (or the type), at the configuration's target or else its configured endpoint.
    /// </summary>
    static Task<IResult> ConnectFromLayeredAsync(
        Rensadex.ExternalApiGateway.DriverConfig config,
        DriverLoader loader,
        SwappableDriverFactory swappableFactory,
        global::Rensadex.DriverRuntime.LocalDriverRuntime runtime,
        global::Rensadex.CapabilityRegistry.InMemoryCapabilityRegistry capabilityRegistry,
        global::Rensadex.DeviceRegistry.InMemoryDeviceDescriptorCatalog catalog,
        CancellationToken ct)
    {
        // The driver id is the InstanceType of a LayeredDriverEntry built from the three
        // configured names, with null names read as empty.
        var driverId = new LayeredDriverEntry(config.DriverType ?? string.Empty, config.Provider ?? string.Empty, config.LoadType ?? string.Empty).InstanceType;
        // The configured entry with that id, if there is one, supplies the fallback consumer and
        // endpoint.
        var entry = loader.Config.Drivers.FirstOrDefault(d => d.Id == driverId);
        // Consumer falls back from the entry's consumer to the driver type and then to the id
        // itself. The endpoint prefers the configuration's target, then the entry's endpoint, then
        // empty.
        return DiscoveryConnectAsync(new DiscoveryConnectRequest(driverId, entry?.Consumer ?? config.DriverType ?? driverId, config.ConnectionTarget ?? entry?.Endpoint ?? string.Empty),
            loader, swappableFactory, runtime, capabilityRegistry, catalog, ct);
    }

    /// <summary>The registered device whose id or fingerprint is the given id, or null.</summary>
    static async Task<DeviceRecord?> ResolveDeviceForDescriptorAsync(string deviceId, IDeviceRegistry deviceRegistry, CancellationToken ct) =>
        (await deviceRegistry.FindByResourceIdAsync(deviceId, ct).ConfigureAwait(false)).Device;

    /// <summary>The registered device that discovery found at the target (and that resolved to the provider, when given), or null.</summary>
    static Task<DeviceRecord?> ResolveDeviceFromConnectionAsync(IDeviceRegistry? deviceRegistry, string? connectionTarget, string? provider, CancellationToken ct) =>
        Task.FromResult(deviceRegistry is null || string.IsNullOrWhiteSpace(connectionTarget)
            ? null
            : deviceRegistry.GetAll().FirstOrDefault(device =>
                string.Equals(device.SuggestedFactoryConnectionSettings?.TargetEndpoint, connectionTarget, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(provider) || string.Equals(device.SuggestedProvider, provider, StringComparison.OrdinalIgnoreCase))));

    /// <summary>The capability family a driver must offer for the device: mixer control for audio devices, else the category's name.</summary>
    static CapabilityId RequiredCapabilityForDevice(DeviceRecord device) =>
        new(device.Discovery.Category == DeviceCategory.Audio ? "mixer" : device.Discovery.Category.ToString().ToLowerInvariant());

    /// <summary>The connection type as the driver loader names load types.</summary>
    static string? MapConnectionType(ConnectionType connectionType) => connectionType.ToString().ToLowerInvariant();

    /// <summary>No platform asks for none (any platform); otherwise a platform's name, in any case.</summary>
    static bool TryParsePlatformType(string? value, out Rensadex.DriverPlatformSDK.Models.PlatformType? platformType)
    {
        // Resetting first means blank input returns true with null, and a failed parse also leaves
        // null.
        platformType = null;
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (!TryParseName<Rensadex.DriverPlatformSDK.Models.PlatformType>(value, out var parsed)) return false;
        platformType = parsed;
        return true;
    }

    /// <summary>No transport asks for the network; otherwise a transport's name, in any case.</summary>
    static bool TryParseRuntimeTransport(string? value, out Rensadex.DriverPlatformSDK.Models.RuntimeTransport transport)
    {
        // Network is assigned before parsing, so blank input keeps it. Enum.TryParse overwrites
        // the out value on any attempt, so after a failed parse it holds the enum's default, not
        // Network.
        transport = Rensadex.DriverPlatformSDK.Models.RuntimeTransport.Network;
        return string.IsNullOrWhiteSpace(value) || TryParseName(value, out transport);
    }

    /// <summary>No route asks for the local one; otherwise a route's name, in any case.</summary>
    static bool TryParseRouteType(string? value, out Rensadex.DriverPlatformSDK.Models.RouteType route)
    {
        // Same pattern as the transport parser: blank input keeps Local, and any other text must
        // name a route.
        route = Rensadex.DriverPlatformSDK.Models.RouteType.Local;
        return string.IsNullOrWhiteSpace(value) || TryParseName(value, out route);
    }

    /// <summary>
    /// Trims the text, parses it case-insensitively, then requires a defined member whose text does
    /// not start with a digit. Enum.TryParse alone accepts numbers such as "2" and comma lists.
    /// IsDefined rejects values that are no single member, and the digit check rejects numbers that
    /// happen to equal one. Blank text fails in TryParse first, so [0] is reached only when a
    /// character is present.
    /// </summary>
    private static bool TryParseName<TEnum>(string value, out TEnum parsed) where TEnum : struct, Enum =>
        Enum.TryParse(value.Trim(), true, out parsed) && Enum.IsDefined(parsed) && !char.IsDigit(value.Trim()[0]);
}
