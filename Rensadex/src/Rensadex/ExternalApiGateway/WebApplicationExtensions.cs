using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Services;
using Rensadex.DeviceRegistry;
using Rensadex.DriverRuntime;
using Rensadex.IntentPort;
using Rensadex.Node.Core.Coordination;
using Rensadex.Node.Core.Lifecycle;
using Rensadex.Node.Core.Status;
using Rensadex.Node.Security.Credentials;
using Rensadex.Node.Security.Migration;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The /api endpoint groups by area, over the classes that serve the same purpose elsewhere in the
/// node. The routes are those the node's public-path list names; a group whose area names none
/// maps nothing.
/// </summary>
public static class WebApplicationExtensions
{
    /// <summary>
    /// The WebSocket transport: a UI that opens a WebSocket on <c>/ws</c> at the transport's
    /// <paramref name="port"/> (an address the node listens on) receives the runtime event stream,
    /// one JSON snapshot a message.
    /// </summary>
    public static WebApplication MapWebSocketTransport(this WebApplication app, int port)
    {
        app.UseWebSockets();
        app.Map("/ws", async (HttpContext context, RuntimeEventStreamHub streamHub) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
                return Results.BadRequest(new { error = "WebSocket upgrade required." });
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var reader = streamHub.Subscribe();
            try
            {
                await foreach (var snapshot in reader.ReadAllAsync(context.RequestAborted))
                    await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(snapshot), WebSocketMessageType.Text, true, context.RequestAborted);
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException) { }
            finally { streamHub.Unsubscribe(reader); }
            return Results.Empty;
        }).RequireHost($"*:{port}");
        return app;
    }

    /// <summary>GET /api/drivers/catalog: the drivers the solution offers, and whether each is loaded.</summary>
    public static WebApplication MapDriverCatalogEndpoints(this WebApplication app)
    {
        app.MapGet("/api/drivers/catalog", (DriverResolutionEngine engine, LocalDriverRuntime runtime) =>
            Results.Ok(new
            {
                drivers = engine.GetAllManifests().Select(m => new
                {
                    driverId = m.DriverId.Value,
                    version = m.Version,
                    category = m.Category.ToString(),
                    capabilities = m.Capabilities,
                    loaded = runtime.LoadedDriverIds.Contains(m.DriverId),
                }),
            })).WithTags("Driver Catalog");
        return app;
    }

    /// <summary>
    /// Intents (POST /api/intent/submit, GET /api/intent/state) through the intent port and the
    /// query pipeline, and the node's lifecycle (POST /api/system/pause, resume, shutdown) through
    /// its coordinator.
    /// </summary>
    public static WebApplication MapRuntimeEndpoints(this WebApplication app)
    {
        app.MapPost("/api/intent/submit", async (SubmitIntentRequest request, IIntentPort intentPort, CancellationToken ct) =>
            Results.Ok(new { results = await intentPort.SubmitAsync(request.RawIntent, new OperatorId(request.OperatorId), ct) }))
            .WithTags("Runtime");
        app.MapGet("/api/intent/state", async (string consumerId, string resourceTarget, IQueryPipeline queryPipeline, CancellationToken ct) =>
        {
            var state = await queryPipeline.ProcessAsync(new QueryEnvelope
            {
                CorrelationId = CorrelationId.NewId(),
                Timestamp = DateTimeOffset.UtcNow,
                ProducerId = new OperatorId("external-api"),
                QueryType = "GetResourceState",
                ConsumerId = new ConsumerId(consumerId),
                ResourceTarget = resourceTarget,
                Parameters = new Dictionary<string, object>(),
                Consistency = ConsistencyLevel.Eventual,
            }, ct);
            return Results.Ok(new { consumerId, resourceTarget, state });
        }).WithTags("Runtime");
        app.MapPost("/api/system/pause", (NodeCoordinator coordinator) =>
            Transition(() => coordinator.PauseAsync(), new { paused = true })).WithTags("Runtime");
        app.MapPost("/api/system/resume", (NodeCoordinator coordinator) =>
            Transition(() => coordinator.ResumeAsync(), new { paused = false })).WithTags("Runtime");
        app.MapPost("/api/system/shutdown", (NodeCoordinator coordinator) =>
        {
            _ = Task.Run(() => coordinator.ShutdownAsync(CancellationToken.None));
            return Results.Accepted("/node/status", new { shuttingDown = true });
        }).WithTags("Runtime");
        return app;
    }

    private static async Task<IResult> Transition(Func<Task> transition, object reply)
    {
        try
        {
            await transition();
            return Results.Ok(reply);
        }
        catch (NodeInvalidTransitionException ex)
        {
            return Results.Conflict(new { error = ex.Message });
        }
    }

    /// <summary>No route names the flow studio's area: nothing is mapped.</summary>
    public static WebApplication MapFlowStudioEndpoints(this WebApplication app) => app;

    /// <summary>No route names the queue's area: nothing is mapped.</summary>
    public static WebApplication MapQueueEndpoints(this WebApplication app) => app;

    /// <summary>No route names the configuration's area: nothing is mapped.</summary>
    public static WebApplication MapConfigEndpoints(this WebApplication app) => app;

    /// <summary>GET /api/discovery/candidates: the devices discovery has found that are not managed yet.</summary>
    public static WebApplication MapIntelEndpoints(this WebApplication app)
    {
        app.MapGet("/api/discovery/candidates", (IDeviceRegistry registry) =>
            Results.Ok(new
            {
                candidates = registry.GetByLifecycle(DeviceLifecycle.Discovered, DeviceLifecycle.Identified).Select(d => new
                {
                    deviceId = d.Id.Value,
                    name = d.DisplayName,
                    provider = d.Discovery.ProviderName,
                    manufacturer = d.Discovery.Manufacturer,
                    model = d.Discovery.Model,
                    category = d.Discovery.Category.ToString(),
                    lifecycle = d.State.Lifecycle.ToString(),
                }),
            })).WithTags("Discovery");
        return app;
    }

    /// <summary>No route names the autofix area: nothing is mapped.</summary>
    public static WebApplication MapAutofixEndpoints(this WebApplication app) => app;

    /// <summary>
    /// GET /api/migration/analyze: moves any secret still written plainly in the node's files into
    /// the credential store (as the node does at start) and tells how many it found in each.
    /// </summary>
    public static WebApplication MapMigrationEndpoints(this WebApplication app)
    {
        app.MapGet("/api/migration/analyze", async (ICredentialStore credentialStore, CancellationToken ct) =>
        {
            var migration = new SecretMigrationService(credentialStore);
            var files = new List<object>();
            foreach (var (file, scope) in new[] { ("rensadex-runtime.json", "runtime"), ("rensadex-drivers.json", "drivers") })
                files.Add(new { file, exists = File.Exists(file), secretsMigrated = await migration.MigrateFileAsync(file, scope, ct) });
            return Results.Ok(new { files });
        }).WithTags("Migration");
        return app;
    }

    /// <summary>GET /api/env/discover: the machine and runtime the node runs on, and the discovery it can do there.</summary>
    public static WebApplication MapEnvironmentDetectionEndpoints(this WebApplication app)
    {
        app.MapGet("/api/env/discover", (NodeStatusProvider statusProvider, IEnumerable<IDiscoveryProvider> discoveryProviders) =>
        {
            var about = statusProvider.GetAbout();
            return Results.Ok(new
            {
                machine = Environment.MachineName,
                os = about.OS,
                architecture = RuntimeInformation.OSArchitecture.ToString(),
                framework = about.Framework,
                nodeVersion = about.Version,
                discoveryProviders = discoveryProviders.Select(p => p.ProviderName),
            });
        }).WithTags("Environment");
        return app;
    }
}
