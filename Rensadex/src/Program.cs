/*
 * Boots the node runtime as an ASP.NET Core web host. After optional command-line modes, it picks
 * a credential store for the operating system, migrates plaintext secrets into it, loads or
 * creates the node identity, and registers the runtime's services, mostly as singletons, in the
 * dependency container. Once the host is built, it chains a private-network preflight filter, CORS
 * and a bearer-token check, restores persisted devices and connection profiles, and queues
 * background work such as twin hydration, gateway registration and test-driver registration. Most
 * of the remaining code maps HTTP endpoints for commands, queries, diagnostics, devices,
 * provisioning, sessions, telemetry, drivers and discovery; these resolve shared singletons and
 * reshape their results into JSON. Services must be registered before Build, the filters must be
 * added before the endpoints, and app.Run blocks until shutdown.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Gateways;
using Rensadex.Contracts.Node;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Services;
using Rensadex.CapabilityRegistry;
using Rensadex.CommandBus;
using Rensadex.CommandPipeline;
using Rensadex.ConflictManager;
using Rensadex.DeviceRegistry;
using Rensadex.DigitalTwin;
using Rensadex.Driver.Fake;
using Rensadex.ExecutionFabric;
using Rensadex.ExecutionPlanner;
using Rensadex.DriverRuntime;
using Rensadex.EventBus;
using Rensadex.ExternalApiGateway;
using Rensadex.ExternalApiGateway.Diagnostics;
using Rensadex.IntentPort;
using Rensadex.ProjectionEngine;
using Rensadex.QueryPipeline;
using Rensadex.RuntimeGateway;
using Rensadex.SimulationEngine;
using Rensadex.SolutionSDK;
using Rensadex.Solutions.RENSADEX.Composition;
using Rensadex.Node.Core.Api;
using Rensadex.Node.Core.Configuration;
using Rensadex.Node.Core.Coordination;
using Rensadex.Node.Core.Lifecycle;
using Rensadex.Node.Core.Platform;
using Rensadex.Node.Core.Status;
using Rensadex.Node.Security;
using Rensadex.Node.Security.Authentication;
using Rensadex.Node.Security.Identity;
using Rensadex.Node.Security.Manifest;
using Rensadex.Node.Security.Registration;
using Rensadex.Node.Security.Credentials;
using Rensadex.Node.Security.Crypto;
using Rensadex.Node.Security.Migration;
using Rensadex.Platform.Windows.AutoStart;
using Rensadex.Platform.Windows.Credentials;
using Rensadex.Platform.Windows.Host;
using Rensadex.Platform.Linux.Credentials;
using Rensadex.Platform.macOS.Credentials;
using Rensadex.TransportFramework;
using Rensadex.Transport.OSC;
using Rensadex.Transport.WebSocket;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Routing;
using IRGraph.API.Features.Studio;
using IRGraph.API.Filters;
using Rensadex.ExternalApiGateway.Security;

// When RunCommandLineModes reports that it handled the arguments, the process ends here. No host,
// credential store or identity file is touched in that case. A false result falls through to
// normal service startup.
if (Program.RunCommandLineModes(args))
    return;

// Captured once, before the host is built, and shared by DiagnosticsAggregator and
// NodeStatusProvider. Both therefore report uptime from the same instant, and that uptime includes
// the time spent on secret migration and service registration.
var startedAt = DateTimeOffset.UtcNow;

var builder = WebApplication.CreateBuilder(args);

// Windows Service support — allows `sc create RensadexRuntime ...` to install
// this service with proper SCM lifecycle integration (Start/Stop/Recovery).
builder.Host.UseWindowsService(options =>
{
    // This name must match the one passed to WindowsServiceManager further down, because both
    // refer to the same installed service. UseWindowsService only changes lifetime handling when
    // the process is launched by the service control manager; a console run behaves as usual.
    options.ServiceName = "RensadexRuntime";
});

// --- Secret migration (before credential store is created) ---
// Migrate any plaintext secrets in rensadex-runtime.json and rensadex-drivers.json
// to the encrypted credential store.
ICredentialStore credentialStore;
// One store is chosen by operating system, checked in the order Windows, macOS, Linux. The
// file-based store covers any other platform. The same instance is later registered as the
// ICredentialStore singleton and is also handed to DriverLoader and ConnectionProfileStore, so
// migrated secrets and driver credentials end up in one store.
if (OperatingSystem.IsWindows())
{
    credentialStore = new DpapiCredentialStore("rensadex-credentials.dpapi.json");
}
else if (OperatingSystem.IsMacOS())
{
    credentialStore = new KeychainCredentialStore("com.rensadex.node");
}
else if (OperatingSystem.IsLinux())
{
    credentialStore = new SecretServiceCredentialStore();
}
else
{
    credentialStore = new FileFallbackCredentialStore("rensadex-credentials.vault");
}

// Migration runs before the host exists and before anything reads either configuration file
// through the container. Each file is passed with its own label, so its entries are migrated
// separately from the other file's.
var migrationService = new SecretMigrationService(credentialStore);
await migrationService.MigrateFileAsync("rensadex-runtime.json", "runtime");
await migrationService.MigrateFileAsync("rensadex-drivers.json", "drivers");

// --- Node identity (auto-generated on first run) ---
var identityStore = new NodeIdentityStore("rensadex-node.json");
var nodeIdentity = identityStore.LoadOrCreate(
    typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

// --- Driver loader ---
var driverLoader = new DriverLoader(credentialStore);

// --- Register services ---
builder.Services.AddSingleton(credentialStore);
// The identity loaded above is registered as is. GET /devices and BuildNodeManifest inject this
// object rather than reading rensadex-node.json again.
builder.Services.AddSingleton(nodeIdentity);
// Registered by type, so the container constructs its own NodeIdentityStore the first time one is
// requested. That instance is separate from the identityStore variable created above.
builder.Services.AddSingleton<NodeIdentityStore>();
builder.Services.AddSingleton<ICryptoProvider, DefaultCryptoProvider>();
builder.Services.AddSingleton<LocalAccessTokenService>();
builder.Services.AddSingleton<TokenNodeAuthenticator>();
// Forwarding to the concrete registration makes INodeAuthenticator and TokenNodeAuthenticator
// resolve to the same singleton. A plain AddSingleton<INodeAuthenticator,
// TokenNodeAuthenticator>() would construct a second, independent instance.
builder.Services.AddSingleton<INodeAuthenticator>(sp => sp.GetRequiredService<TokenNodeAuthenticator>());
builder.Services.AddSingleton<INodeRegistration, NodeRegistrationService>();
builder.Services.AddSingleton<NodeManifestBuilder>();
builder.Services.AddSingleton(driverLoader);
builder.Services.AddSingleton<InProcessEventBus>();
// Same forwarding pattern: code that subscribes through IEventBus, such as the
// /diagnostics/events/stream endpoint, and code that holds InProcessEventBus share one bus and see
// the same events.
builder.Services.AddSingleton<IEventBus>(sp => sp.GetRequiredService<InProcessEventBus>());
builder.Services.AddSingleton<InMemoryDigitalTwin>();
builder.Services.AddSingleton<IDigitalTwin>(sp => sp.GetRequiredService<InMemoryDigitalTwin>());
// One InMemoryDigitalTwin object serves three roles: the concrete type injected by the diagnostic
// endpoints and pipeline middleware, the IDigitalTwin reader, and the IDigitalTwinWriter that
// EventReplayProjectionEngine writes into.
builder.Services.AddSingleton<IDigitalTwinWriter>(sp => sp.GetRequiredService<InMemoryDigitalTwin>());
// Starts with an empty dictionary. Capability records are added when drivers load through
// DriverRegistrar.RegisterCapabilitiesAsync in the driver reload and config endpoints. Only the
// concrete type is registered on this line.
builder.Services.AddSingleton(_ => new InMemoryCapabilityRegistry(new Dictionary<CapabilityId, Rensadex.Contracts.Capabilities.CapabilityDefinition>()));
// Swappable factory that the driver loader can atomically replace at runtime.
var swappableFactory = new SwappableDriverFactory();
// The factory was created before registration, so the same object is registered under its concrete
// type and under IDriverFactory. The reload endpoints inject SwappableDriverFactory and call Swap
// on it. Anything that resolved IDriverFactory holds this same object, so it sees the factory
// installed by the latest Swap.
builder.Services.AddSingleton(_ => swappableFactory);
builder.Services.AddSingleton<IDriverFactory>(_ => swappableFactory);
builder.Services.AddSingleton<LocalDriverRuntime>();
builder.Services.AddSingleton<InMemoryDeviceRegistry>();
// Forwarded like the other concrete/interface pairs, so IDeviceRegistry and InMemoryDeviceRegistry
// are one registry. DeviceScanEngine depends on this, since it is given both forms and they must
// refer to the same records.
builder.Services.AddSingleton<IDeviceRegistry>(sp => sp.GetRequiredService<InMemoryDeviceRegistry>());
builder.Services.AddSingleton<InMemoryDeviceDescriptorCatalog>();
// Persistence for the device registry is tied to rensadex-devices.json. The file is read once
// after Build, through Restore, into the registry singleton.
builder.Services.AddSingleton(_ => new DeviceRegistryPersistence("rensadex-devices.json"));

// --- Solution SDK composition ---
// The RENSADEX Core Solution registers its built-in runtime services.
ISolutionManifest solutionManifest = new RensadexSolutionManifest();
// Compose adds the solution's own registrations to this same service collection. The container
// builds singletons lazily on first request, so services registered later in this file may depend
// on Compose's services, and Compose's services on them, regardless of the order of the calls.
solutionManifest.Compose(builder.Services);

// Register the manifest itself so the API can query its built-in capabilities
// (device groups, identity patterns, driver factories, onboarding wizards).
builder.Services.AddSingleton<ISolutionManifest>(solutionManifest);

// --- Diagnostics services ---
builder.Services.AddSingleton<DriverInitializationTracker>();
builder.Services.AddSingleton<ConnectivityTracker>();
builder.Services.AddSingleton<GatewayAgentHolder>();
// Three implementations are registered under one interface. GetServices<IHealthRule>() or an
// IEnumerable<IHealthRule> dependency returns all three, in registration order. A single
// GetRequiredService<IHealthRule>() would return only the last one, ConnectivityHealthRule.
builder.Services.AddSingleton<IHealthRule, DriverHealthRule>();
builder.Services.AddSingleton<IHealthRule, EquipmentHealthRule>();
builder.Services.AddSingleton<IHealthRule, ConnectivityHealthRule>();
builder.Services.AddSingleton<HealthEvaluator>();
// Agent state is passed as a lambda rather than a value, so each snapshot reads
// GatewayAgentHolder.State at the time it is built instead of the state at construction. The
// startedAt captured at the top feeds the reported uptime.
builder.Services.AddSingleton(sp => new DiagnosticsAggregator(
    sp.GetRequiredService<LocalDriverRuntime>(),
    sp.GetRequiredService<DriverLoader>(),
    sp.GetRequiredService<DriverInitializationTracker>(),
    sp.GetRequiredService<IDeviceRegistry>(),
    sp.GetServices<IDiscoveryProvider>(),
    sp.GetRequiredService<ConnectivityTracker>(),
    sp.GetRequiredService<HealthEvaluator>(),
    sp.GetRequiredService<GatewayConfigHolder>(),
    () => sp.GetRequiredService<GatewayAgentHolder>().State,
    startedAt));

// --- Device Intelligence ---
builder.Services.AddSingleton<DeviceAutoProvisioner>();
builder.Services.AddSingleton<UsbPlatformEventWatcher>();
// The engine receives both IDeviceRegistry and InMemoryDeviceRegistry. Because of the forwarding
// registration, these are the same object. It also gets every registered IDiscoveryProvider and
// the node pause guard.
builder.Services.AddSingleton(sp =>
    new DeviceScanEngine(
        sp.GetRequiredService<IDeviceRegistry>(),
        sp.GetServices<IDiscoveryProvider>(),
        sp.GetRequiredService<DeviceRegistryPersistence>(),
        sp.GetRequiredService<InMemoryDeviceRegistry>(),
        sp.GetRequiredService<DeviceAutoProvisioner>(),
        sp.GetRequiredService<INodePauseGuard>()));

// --- Device Provisioning ---
builder.Services.AddSingleton(sp =>
    sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().IsDevelopment()
        ? DriverResolutionPolicy.Development
        : DriverResolutionPolicy.Default);
// The DriverResolutionPolicy resolved here is the one registered just above: Development when the
// host environment is Development, Default for any other environment. Every driver manifest from
// the solution is added when the engine is first resolved, through the solutionManifest variable
// captured from the outer scope.
builder.Services.AddSingleton(sp =>
{
    var engine = new DriverResolutionEngine(sp.GetRequiredService<DriverResolutionPolicy>());
    foreach (var manifest in solutionManifest.AllDriverManifests)
        engine.RegisterManifest(manifest);
    return engine;
});
// Connection profiles are kept in rensadex-profiles.json. The store also gets the credential
// store, so profile data and credentials share the store chosen at the top. Stored profiles are
// loaded into memory by Restore after Build.
builder.Services.AddSingleton(sp => new ConnectionProfileStore(
    "rensadex-profiles.json",
    sp.GetRequiredService<ICredentialStore>()));
builder.Services.AddSingleton<IConnectionValidator, FakeConnectionValidator>();
// ConnectionValidationService gets every IConnectionValidator in the container. With the
// registration on the previous line, that set includes FakeConnectionValidator.
builder.Services.AddSingleton(sp =>
    new ConnectionValidationService(sp.GetServices<IConnectionValidator>()));
builder.Services.AddSingleton<ActivationPipeline>();

// --- Session Management ---
builder.Services.AddSingleton<DriverSessionManager>();
builder.Services.AddSingleton<IHealthProbe, FakeHealthProbe>();
// The scheduler shares the DriverSessionManager and ConnectionProfileStore singletons with
// ReconnectEngine, ExecutionEngine and the session endpoints. It also receives every registered
// IHealthProbe.
builder.Services.AddSingleton(sp => new HeartbeatScheduler(
    sp.GetRequiredService<DriverSessionManager>(),
    sp.GetRequiredService<ConnectionProfileStore>(),
    sp.GetServices<IHealthProbe>(),
    TimeSpan.FromSeconds(15)));   // check every 15 seconds
builder.Services.AddSingleton<HealthMonitor>();
// The reconnect policy follows the host environment, like the resolution policy: Aggressive in
// Development, Default otherwise. The environment is read once, when this singleton is first
// built.
builder.Services.AddSingleton(sp => new ReconnectEngine(
    sp.GetRequiredService<DriverSessionManager>(),
    sp.GetRequiredService<ConnectionProfileStore>(),
    sp.GetServices<IHealthProbe>(),
    sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().IsDevelopment()
        ? ReconnectPolicy.Aggressive
        : ReconnectPolicy.Default));
// Collects on a 5-second interval. GET /sessions instead calls CollectNow for an on-demand
// snapshot.
builder.Services.AddSingleton(sp => new MetricsCollector(
    sp.GetRequiredService<DriverSessionManager>(),
    TimeSpan.FromSeconds(5)));
builder.Services.AddSingleton<InMemoryTelemetryStore>();
// The telemetry writer interface forwards to the same in-memory store that GET
// /devices/{id}/telemetry and the explorer read. Data written through ITelemetryWriter is
// therefore visible to those endpoints.
builder.Services.AddSingleton<ITelemetryWriter>(sp => sp.GetRequiredService<InMemoryTelemetryStore>());
builder.Services.AddSingleton<SessionEventLog>();
builder.Services.AddSingleton<RuntimeEventStreamHub>();
builder.Services.AddSingleton<ObservabilitySnapshotBuilder>();
builder.Services.AddSingleton<ObservabilityEngine>();
// The hosted-service wrapper runs ObservabilityEngine with the host's lifetime. The
// mission-control endpoints read its latest snapshot from the ObservabilityEngine singleton.
builder.Services.AddHostedService<ObservabilityEngineHostedService>();

// --- Command Execution Engine ---
builder.Services.AddSingleton<IDeviceCommandHandler, FakeDeviceCommandHandler>();  // test driver
// The catalog is filled from all IDeviceCommandHandler registrations the first time it is
// resolved, then kept as a singleton. Handlers registered after that first resolution are not
// added to it.
builder.Services.AddSingleton(sp =>
{
    var catalog = new CommandCatalog();
    foreach (var handler in sp.GetServices<IDeviceCommandHandler>())
        catalog.Register(handler);
    return catalog;
});
builder.Services.AddSingleton<ExecutionQueue>();
// ExecutionEngine receives the handler set twice: once inside CommandCatalog and once directly
// through GetServices. It also shares the session manager, profile store, queue and event log with
// the other session services.
builder.Services.AddSingleton(sp => new ExecutionEngine(
    sp.GetRequiredService<IDeviceRegistry>(),
    sp.GetRequiredService<DriverSessionManager>(),
    sp.GetRequiredService<ConnectionProfileStore>(),
    sp.GetRequiredService<CommandCatalog>(),
    sp.GetRequiredService<ExecutionQueue>(),
    sp.GetRequiredService<SessionEventLog>(),
    sp.GetServices<IDeviceCommandHandler>()));
// The hosted service ties ExecutionEngine work to the host's start and stop.
builder.Services.AddHostedService<ExecutionEngineHostedService>();

// --- Session Coordination ---
builder.Services.AddSingleton(sp => new SessionCoordinator(
    sp.GetRequiredService<IDeviceRegistry>(),
    sp.GetRequiredService<ReconnectEngine>(),
    sp.GetRequiredService<SessionEventLog>()));

// --- Lifecycle Controller ---
builder.Services.AddSingleton<RuntimeOperationEngine>();
// Same pattern as the execution engine: the operation engine singleton is driven by a
// hosted-service wrapper that follows the host lifetime.
builder.Services.AddHostedService<RuntimeOperationEngineHostedService>();

// --- Connection Setup Wizard service ---
builder.Services.AddSingleton(sp => new DeviceProvisioningService(
    sp.GetRequiredService<IDeviceRegistry>(),
    sp.GetRequiredService<DriverResolutionEngine>(),
    sp.GetRequiredService<ConnectionValidationService>(),
    sp.GetRequiredService<ActivationPipeline>(),
    sp.GetRequiredService<ConnectionProfileStore>(),
    sp.GetRequiredService<DeviceProvisioningStore>(),
    sp.GetRequiredService<DriverSessionManager>(),
    sp.GetRequiredService<INodePauseGuard>()));

// The planner resolves capabilities through ICapabilityRegistry, not through the
// InMemoryCapabilityRegistry singleton that the endpoints inject.
builder.Services.AddSingleton<IExecutionPlanner>(sp =>
    new ExecutionPlanner(new CapabilityResolver(sp.GetRequiredService<ICapabilityRegistry>())));
builder.Services.AddSingleton<IExecutionFabric>(sp =>
    new DriverExecutionFabric(sp.GetRequiredService<LocalDriverRuntime>()));
// The terminal combines planning, driver execution through LocalDriverRuntime, and the simulation
// engine. BuildPipeline passes its InvokeAsync to the command pipeline as the terminal delegate.
builder.Services.AddSingleton(sp =>
    new PlanAndExecuteTerminal(
        sp.GetRequiredService<IExecutionPlanner>(),
        sp.GetRequiredService<IExecutionFabric>(),
        sp.GetRequiredService<ISimulationEngine>()));
// The middleware are handed to DefaultCommandPipeline in this order: idempotency, conflict
// validation, capability resolution. Conflict validation and capability resolution both read the
// same InMemoryDigitalTwin instance.
builder.Services.AddSingleton<ICommandPipeline>(sp =>
    BuildPipeline(
        new ConflictValidationMiddleware(
            sp.GetRequiredService<InMemoryDigitalTwin>(),
            sp.GetRequiredService<IConflictManager>()),
        new CapabilityResolutionMiddleware(
            sp.GetRequiredService<ICapabilityRegistry>(),
            sp.GetRequiredService<InMemoryDigitalTwin>()),
        sp.GetRequiredService<PlanAndExecuteTerminal>()));
builder.Services.AddSingleton<INormalizer, DelimitedNormalizer>();
builder.Services.AddSingleton<IntentPort>();
// This registration uses IEventStore, which is registered on a later line. That works because the
// factory runs only when IProjectionEngine is first requested, after every registration is in
// place.
builder.Services.AddSingleton<IProjectionEngine>(sp =>
    new EventReplayProjectionEngine(
        sp.GetRequiredService<IEventStore>(),
        sp.GetRequiredService<IDigitalTwinWriter>()));
// Each time the container builds this singleton, it gets a fresh SimpleInMemoryEventStore through
// the local helper at the bottom of the file. Events are held in memory only.
builder.Services.AddSingleton<IEventStore>(_ => BuildInMemoryEventStore());
builder.Services.AddSingleton<IQueryPipeline, DefaultQueryPipeline>();
builder.Services.AddSingleton<DiagnosticsEventRecorder>();
builder.Services.AddSingleton<PipelineTraceStore>();
builder.Services.AddSingleton<RuntimeMetricsCollector>();
// Only registered here. After Build, the engine is resolved and started with the application's
// stopping token.
builder.Services.AddSingleton<AutomationEngine>();

// --- Node Lifecycle ---
// Windows-only. These services are registered here for DI resolution by
// controllers/hosted services.
builder.Services.AddSingleton<NodeStateMachine>();
builder.Services.AddSingleton<NodePauseGuard>();
// Forwarded so that the scan engine and the provisioning service, which take INodePauseGuard,
// share the same guard as code that injects NodePauseGuard.
builder.Services.AddSingleton<INodePauseGuard>(sp => sp.GetRequiredService<NodePauseGuard>());
// The service name must match the one given to UseWindowsService above.
builder.Services.AddSingleton<IServiceManager>(_ => new WindowsServiceManager("RensadexRuntime"));
builder.Services.AddSingleton<INodeHost, WindowsNodeHost>();
builder.Services.AddSingleton<IAutoStartProvider, WindowsAutoStartProvider>();
builder.Services.AddSingleton<NodeCoordinator>();
// The node id is derived from the machine name: lowercase, with dots replaced by dashes. For
// example, "Stage.PC01" becomes "gateway-stage-pc01". This configuration is separate from
// nodeIdentity.NodeId, which comes from rensadex-node.json.
builder.Services.AddSingleton(sp => new NodeConfiguration
{
    NodeName = Environment.MachineName,
    NodeId = $"gateway-{Environment.MachineName.ToLowerInvariant().Replace(".", "-")}",
    NodeRole = NodeRole.Controller,
    OperatingMode = OperatingMode.Prod,
    SolutionId = "RENSADEX",
});
builder.Services.AddSingleton(sp => new NodeStatusProvider(
    sp.GetRequiredService<NodeStateMachine>(),
    sp.GetRequiredService<NodeCoordinator>(),
    sp.GetRequiredService<NodeConfiguration>(),
    sp.GetRequiredService<IDeviceRegistry>(),
    startedAt));

builder.Services.AddSingleton<InProcessCommandBus>();
builder.Services.AddSingleton<ICommandBus>(sp => sp.GetRequiredService<InProcessCommandBus>());
builder.Services.AddSingleton<GatewayConfigHolder>();
// Registers a named HttpClient configuration under "HttpLoopbackExecutor". Code that asks
// IHttpClientFactory for that name gets clients built from it.
builder.Services.AddHttpClient("HttpLoopbackExecutor");
builder.Services.AddSingleton<ILocalRuntimeExecutor, HttpLoopbackExecutor>();
builder.Services.AddHostedService<GatewayHostedService>();
// The "StudioMvp" policy allows any origin, method and header. It takes effect only through the
// UseCors call after Build.
builder.Services.AddCors(options =>
{
    options.AddPolicy("StudioMvp", policy =>
    {
        policy.AllowAnyOrigin()
            .AllowAnyMethod()
            .AllowAnyHeader();
    });
});

// These helpers add to builder.Services, so they must run before Build. Once Build runs, the
// service collection is read-only.
Program.AddHealthAndAlertServices(builder);
Program.AddExecutionFoundationServices(builder);
Program.AddNodeGatewayServices(builder);
Program.AddExternalApiServices(builder);
// Build creates the service provider. From here on, services are only resolved, never registered.
var app = builder.Build();

// --- Private Network Access (CORS preflight) ---
app.Use(async (context, next) =>
{
    // Respond to CORS preflight including Private Network Access checks
    if (context.Request.Method == HttpMethods.Options &&
        context.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
    {
        // Answers a private-network preflight directly with 204 and never calls next, so neither
        // UseCors nor the token check sees it. Only an OPTIONS request carrying
        // Access-Control-Request-Private-Network takes this branch; anything else falls through.
        context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
        context.Response.Headers["Access-Control-Allow-Origin"] = "*";
        context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
        context.Response.Headers["Access-Control-Allow-Headers"] = "*";
        context.Response.StatusCode = StatusCodes.Status204NoContent;
        return;
    }

    // Tag all responses with the PNA header
    context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";

    // The header is set before next runs, so later responses carry it too, including the 401 and
    // 403 bodies written by the token check.
    await next();
});

// Placed before the token check. An ordinary CORS preflight, one without the private-network
// header, is therefore answered by the CORS middleware without needing a bearer token.
app.UseCors("StudioMvp");

// --- Local API Security ---
// Public endpoints allowed without a Bearer token.
// Everything else requires Authorization: Bearer <team-token-hash>.
var publicPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
{
    "/node/status",
    "/node/about",
    "/node/version",
    "/diagnostics/health",
    "/runtime/claim",
    "/runtime/local-token"
};
// The node gateway's check (LocalApiAuthMiddleware) has public paths of its own; each check lets the
// other's public paths through.
var securityPolicy = app.Services.GetRequiredService<NodeSecurityPolicy>();
// The union runs both ways, so both sets end up holding the same paths. A request this filter lets
// through is then not rejected by LocalApiAuthMiddleware for being absent from its set, and the
// reverse holds too. AlsoPublic gives that middleware the same external-API path test used here.
publicPaths.UnionWith(securityPolicy.PublicPaths);
securityPolicy.PublicPaths.UnionWith(publicPaths);
securityPolicy.AlsoPublic = IsExternalApiPublicPath;

app.Use(async (context, next) =>
{
    // A null path value becomes "", which is not in the public set and then falls to the header
    // check.
    var path = context.Request.Path.Value ?? "";
    // Matching is exact but case-insensitive. "/NODE/STATUS" passes, while "/node/status/" with a
    // trailing slash or "/node/status/x" does not. Anything else passes only if
    // IsExternalApiPublicPath accepts it.
    if (publicPaths.Contains(path) || IsExternalApiPublicPath(path))
    {
        await next();
        return;
    }

    var auth = context.Request.Headers.Authorization.ToString();
    // The prefix check is case-sensitive and needs the trailing space. "Bearer abc" proceeds, but
    // "bearer abc" or "Bearerabc" gets 401.
    if (string.IsNullOrEmpty(auth) || !auth.StartsWith("Bearer "))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { error = "Authorization header required" });
        return;
    }

    // Takes everything after the seven characters of "Bearer ". For example, "Bearer 9f3c" yields
    // "9f3c", and a header of exactly "Bearer " yields an empty token that is still passed to
    // ValidateAsync.
    var token = auth["Bearer ".Length..];
    try
    {
        // Resolved from the request's service provider on every call. The middleware delegate
        // itself holds no token state.
        var tokenService = context.RequestServices.GetRequiredService<LocalAccessTokenService>();
        if (!await tokenService.ValidateAsync(token))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new { error = "Invalid token" });
            return;
        }
    }
    catch
    {
        // Any exception during lookup or validation is turned into 403 here, not a 500, and the
        // request goes no further.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { error = "Token verification failed" });
        return;
    }

    await next();
});

// Resolving the singleton here forces it to be constructed at startup rather than on the first
// request that injects it.
app.Services.GetRequiredService<RuntimeMetricsCollector>();
// The engine receives the root service provider and the ApplicationStopping token, so its work can
// observe host shutdown.
app.Services.GetRequiredService<AutomationEngine>().Start(app.Services, app.Lifetime.ApplicationStopping);

// --- Restore persisted devices ---
var persistence = app.Services.GetRequiredService<DeviceRegistryPersistence>();
var registry = app.Services.GetRequiredService<InMemoryDeviceRegistry>();
// Devices are restored into the same registry singleton that IDeviceRegistry forwards to, so every
// endpoint sees them.
persistence.Restore(registry);
// Both restores run before the hydrator below is queued, so hydration reads the restored registry
// and profiles. The hydrator runs on Task.Run and is not awaited, so startup continues and
// requests may arrive before it finishes.
app.Services.GetRequiredService<ConnectionProfileStore>().Restore();

// --- Hydrate the DigitalTwin's unified device set from durable stores ---
// After this point the DigitalTwin's device snapshot API reflects registry +
// connection profile + node identity state for every known device.
_ = Task.Run(() => DeviceDigitalTwinHydrator.HydrateFromPersistenceAsync(
    app.Services,
    nodeIdentity.NodeId,
    app.Services
        .GetRequiredService<ILoggerFactory>()
        .CreateLogger("DeviceDigitalTwinHydration")));

// --- Start diagnostics recorder ---
var diagnosticsRecorder = app.Services.GetRequiredService<DiagnosticsEventRecorder>();

// ── Instrumented command endpoint ──────────────────────────────
app.MapPost("/commands", async (
    SubmitIntentRequest request,
    IntentPort intentPort,
    PipelineTraceStore traceStore,
    RuntimeMetricsCollector metrics,
    CancellationToken cancellationToken) =>
{
    // Uses the first 12 of the 32 hex characters of a new GUID in "N" format. This is the id that
    // GET /diagnostics/trace/{traceId} looks up.
    var traceId = Guid.NewGuid().ToString("N")[..12];
    // Each request gets its own InstrumentedPipeline, which writes its stages into the shared
    // PipelineTraceStore under traceId.
    var pipeline = new InstrumentedPipeline(traceId, traceStore);

    // Stage 1: Input
    pipeline.Record("Input", new { rawIntent = request.RawIntent, operatorId = request.OperatorId });

    var commandStart = Stopwatch.GetTimestamp();

    // The Normalizer and Planner entries carry fixed payloads and are recorded before SubmitAsync
    // runs, so they mark the stages rather than hold their results.
    try
    {
        // Stage 2: Normalizer
        pipeline.Record("Normalizer", new { resolved = true });

        // Stage 3-4: Planner + Drivers (happen inside IntentPort.SubmitAsync)
        pipeline.Record("Planner", new { plannedSteps = true });

        // SubmitAsync performs the whole intent flow. Its result count is the only detail the
        // later trace entries take from it.
        var results = await intentPort.SubmitAsync(
            request.RawIntent,
            new OperatorId(request.OperatorId),
            cancellationToken);

        pipeline.Record("Execution", new { drivers = $"{results.Count} driver(s)" });
        pipeline.Record("Driver", new { results = results.Count });
        pipeline.Record("ACK", new { success = true });

        // Complete is reached only when SubmitAsync returned without throwing.
        pipeline.Complete();

        // Metrics
        var commandLatencyMs = (long)((Stopwatch.GetTimestamp() - commandStart) / (double)Stopwatch.Frequency * 1000);
        // The elapsed ticks are divided by Stopwatch.Frequency and multiplied by 1000, then
        // truncated to long. For example, 23,456,789 ticks at 10,000,000 ticks per second is
        // 2345.68 ms, recorded as 2345.
        metrics.RecordCommand(commandLatencyMs, true);

        return Results.Ok(new { traceId, results });
    }
    catch (Exception ex)
    {
        // The failure is recorded in the trace and metrics, then rethrown. The caller gets the
        // framework's error response rather than the traceId, but the failed trace stays in the
        // store.
        pipeline.Fail(ex.Message);
        var commandLatencyMs = (long)((Stopwatch.GetTimestamp() - commandStart) / (double)Stopwatch.Frequency * 1000);
        metrics.RecordCommand(commandLatencyMs, false);
        throw;
    }
});

// The catch-all segment takes the rest of the path, slashes included. /query/c1/mixer/ch/1 binds
// consumerId "c1" and resourceTarget "mixer/ch/1".
app.MapGet("/query/{consumerId}/{*resourceTarget}", async (
    string consumerId,
    string resourceTarget,
    IQueryPipeline queryPipeline,
    CancellationToken cancellationToken) =>
{
    // Each query gets a new correlation id, a fixed producer "external-api", the query type
    // "GetResourceState", no parameters, and eventual consistency.
    var envelope = new QueryEnvelope
    {
        CorrelationId = CorrelationId.NewId(),
        Timestamp = DateTimeOffset.UtcNow,
        ProducerId = new OperatorId("external-api"),
        QueryType = "GetResourceState",
        ConsumerId = new ConsumerId(consumerId),
        ResourceTarget = resourceTarget,
        Parameters = new Dictionary<string, object>(),
        Consistency = ConsistencyLevel.Eventual
    };

    var result = await queryPipeline.ProcessAsync(envelope, cancellationToken);
    return Results.Ok(new { result });
});

// Every endpoint mapped on diag is served under the /diagnostics prefix. Only /diagnostics/health
// is in the public path set; the rest need a token.
var diag = app.MapGroup("/diagnostics");

diag.MapGet("/health", async (
    LocalDriverRuntime driverRuntime,
    DiagnosticsAggregator aggregator,
    CancellationToken cancellationToken) =>
{
    // The full diagnostic snapshot is built on every call. Only health fields are returned, plus
    // the loaded-driver count read directly from the runtime.
    var snapshot = await aggregator.BuildSnapshotAsync(cancellationToken);
    return Results.Json(new
    {
        status         = snapshot.Health.Status.ToString(),
        uptimeSeconds  = snapshot.Runtime.Uptime.TotalSeconds,
        version        = snapshot.Runtime.Version,
        driverCount    = driverRuntime.LoadedDriverIds.Count,
        ready          = snapshot.Health.Ready,
        live           = snapshot.Health.Live,
        degradedSince  = snapshot.Health.DegradedSince,
        components     = snapshot.Health.Components,
        failureReasons = snapshot.Health.FailureReasons
    }, DiagnosticsJson.Options);
});

diag.MapGet("/resources", async (
    DiagnosticsAggregator aggregator,
    CancellationToken cancellationToken) =>
{
    // Like the other /diagnostics slice endpoints, this builds the whole snapshot and returns one
    // part of it, so each call costs a full aggregation.
    var snapshot = await aggregator.BuildSnapshotAsync(cancellationToken);
    return Results.Json(snapshot.Resources, DiagnosticsJson.Options);
});

diag.MapGet("/connectivity", async (
    DiagnosticsAggregator aggregator,
    CancellationToken cancellationToken) =>
{
    var snapshot = await aggregator.BuildSnapshotAsync(cancellationToken);
    return Results.Json(snapshot.Connectivity, DiagnosticsJson.Options);
});

diag.MapGet("/equipment", async (
    DiagnosticsAggregator aggregator,
    CancellationToken cancellationToken) =>
{
    var snapshot = await aggregator.BuildSnapshotAsync(cancellationToken);
    return Results.Json(snapshot.Equipment, DiagnosticsJson.Options);
});

diag.MapGet("/bundle/export", async (
    DiagnosticsAggregator aggregator,
    DiagnosticsEventRecorder recorder,
    GatewayConfigHolder configHolder,
    CancellationToken cancellationToken) =>
{
    var snapshot    = await aggregator.BuildSnapshotAsync(cancellationToken);
    // An unclaimed runtime has no config, so the bundle's NodeId falls back to Guid.Empty. The
    // file name then carries an all-zero GUID.
    var bundle      = new DiagnosticBundle(
        SchemaVersion : DiagnosticBundle.CurrentSchemaVersion,
        NodeId        : configHolder.Config?.RuntimeId ?? Guid.Empty,
        GeneratedAt   : DateTimeOffset.UtcNow,
        Snapshot      : snapshot,
        RecentEvents  : recorder.RecentEvents);

    // GeneratedAt is UTC, so the literal Z suffix after the yyyyMMddTHHmmss stamp matches the time
    // it labels.
    var fileName    = $"rensadex-diagnostics-{bundle.NodeId}" +
                      $"-{bundle.GeneratedAt:yyyyMMddTHHmmss}Z.json";
    var bytes       = System.Text.Json.JsonSerializer
                          .SerializeToUtf8Bytes(bundle, DiagnosticsJson.Options);

    // Passing a file name makes Results.File send the bytes as a download attachment rather than
    // as an inline JSON body.
    return Results.File(bytes, "application/json", fileName);
});

// ── Metrics endpoint ──────────────────────────────────────────
diag.MapGet("/metrics", (RuntimeMetricsCollector metrics) =>
{
    return Results.Ok(metrics.GetSnapshot());
});

diag.MapGet("/drivers", async (
    LocalDriverRuntime driverRuntime,
    CancellationToken cancellationToken) =>
{
    var drivers = new List<object>();
    // Health is awaited one driver after another, so the response time grows with the number of
    // loaded drivers.
    foreach (var driverId in driverRuntime.LoadedDriverIds)
    {
        var state = await driverRuntime.GetHealthAsync(driverId, cancellationToken);
        drivers.Add(new { id = driverId.Value, state = state.ToString() });
    }
    return Results.Ok(drivers);
});

diag.MapGet("/consumers", (InMemoryDigitalTwin digitalTwin) =>
{
    return Results.Ok(digitalTwin.KnownConsumerIds.Select(c => c.Value));
});

diag.MapGet("/capabilities", (InMemoryCapabilityRegistry registry) =>
{
    // Each registry record lists a consumer, a capability and every driver implementing it, with
    // the driver's preferred protocol.
    var all = registry.Snapshot();
    return Results.Ok(all.Select(r => new
    {
        consumerId  = r.ConsumerId.Value,
        capability  = r.CapabilityId.Value,
        drivers     = r.Implementations.Select(i => new
        {
            driverId  = i.DriverId.Value,
            protocol  = i.PreferredProtocol
        })
    }));
});

// The key is the consumer id plus the catch-all resource target. Value and version come from two
// separate calls on the twin.
diag.MapGet("/digital-twin/{consumerId}/{*resourceTarget}", async (
    string consumerId,
    string resourceTarget,
    InMemoryDigitalTwin digitalTwin,
    CancellationToken cancellationToken) =>
{
    var id      = new ConsumerId(consumerId);
    var value   = await digitalTwin.GetResourceStateAsync(id, resourceTarget, cancellationToken);
    var version = await digitalTwin.GetResourceVersionAsync(id, resourceTarget, cancellationToken);
    return Results.Ok(new { value, version });
});

diag.MapGet("/twin/snapshot", (InMemoryDigitalTwin digitalTwin) =>
{
    var snapshot = digitalTwin.Snapshot();
    return Results.Ok(snapshot.Select(r => new
    {
        consumerId      = r.ConsumerId,
        resourceTarget  = r.ResourceTarget,
        value           = r.Value,
        version         = r.Version
    }));
});

diag.MapGet("/twin/consumers", (InMemoryDigitalTwin digitalTwin) =>
{
    var snapshot = digitalTwin.Snapshot();
    // Groups the flat snapshot by consumer. For example, three entries, two for consumer A and one
    // for B, give two groups: A with resources 2 and B with resources 1.
    var grouped  = snapshot
        .GroupBy(r => r.ConsumerId)
        .Select(g => new
        {
            consumerId = g.Key,
            resources  = g.Count(),
            entries    = g.Select(r => new
            {
                resourceTarget = r.ResourceTarget,
                value          = r.Value,
                version        = r.Version
            })
        });
    return Results.Ok(grouped);
});

diag.MapGet("/commands/timeline", (DiagnosticsEventRecorder recorder) =>
{
    // Filters the recorder's recent events down to those of type "CommandExecuted".
    return Results.Ok(
        recorder.RecentEventsOfType("CommandExecuted"));
});

diag.MapGet("/trace/{traceId}", (string traceId, PipelineTraceStore traceStore) =>
{
    // Traces exist only for ids created by InstrumentedPipeline in POST /commands or POST
    // /ai/execute. An unknown or evicted id gives 404.
    var record = traceStore.Get(traceId);
    if (record is null)
        return Results.NotFound(new { message = "Trace not found." });
    return Results.Ok(record);
});

diag.MapGet("/drivers/{driverId}", async (
    string driverId,
    LocalDriverRuntime driverRuntime,
    DriverLoader loader,
    InMemoryCapabilityRegistry registry,
    CancellationToken cancellationToken) =>
{
    var id = new DriverId(driverId);
    // A driver that is in the configuration but not loaded in the runtime gets 404 here.
    if (!driverRuntime.LoadedDriverIds.Contains(id))
        return Results.NotFound(new { message = $"Driver '{driverId}' is not loaded." });

    var state   = await driverRuntime.GetHealthAsync(id, cancellationToken);
    // Matches configuration ids exactly, case included. When there is no entry, consumer and
    // endpoint are null and enabled is false.
    var entry   = loader.Config.Drivers.FirstOrDefault(d => d.Id == driverId);
    // Keeps registry records that have at least one implementation by this driver. Each record
    // still lists all of its implementing drivers, not only this one.
    var caps    = registry.Snapshot()
        .Where(r => r.Implementations.Any(i => i.DriverId.Value == driverId))
        .Select(r => new
        {
            consumerId  = r.ConsumerId.Value,
            capability  = r.CapabilityId.Value,
            drivers     = r.Implementations.Select(i => new
            {
                driverId = i.DriverId.Value,
                protocol = i.PreferredProtocol
            })
        });

    return Results.Ok(new
    {
        driverId   = driverId,
        state      = state.ToString(),
        consumer   = entry?.Consumer,
        endpoint   = entry?.Endpoint,
        enabled    = entry?.Enabled ?? false,
        capabilities = caps
    });
});

diag.MapGet("/events/recent", (DiagnosticsEventRecorder recorder) =>
{
    return Results.Ok(recorder.RecentEvents);
});

// ── Server-Sent Events — real-time event feed for studio clients ──
diag.MapGet("/events/stream", async (HttpContext httpContext, Rensadex.Contracts.Events.IEventBus eventBus, CancellationToken cancellationToken) =>
{
    // Setting the content type to text/event-stream and disabling caching makes the response a
    // server-sent event stream that stays open.
    httpContext.Response.Headers.ContentType = "text/event-stream";
    httpContext.Response.Headers.CacheControl = "no-cache";

    // The unbounded channel decouples the bus callback from the slower network writes. The
    // callback never waits; events queue until the loop sends them.
    var channel = System.Threading.Channels.Channel.CreateUnbounded<Rensadex.Contracts.Messaging.EventEnvelope>();
    var subscription = eventBus.Subscribe((domainEvent, _) =>
    {
        // The subscriber just queues the envelope and returns a completed task, so publishing on
        // the bus does not wait for this client.
        channel.Writer.TryWrite(domainEvent);
        return Task.CompletedTask;
    });

    try
    {
        // The loop ends when the token is cancelled, which for a minimal API parameter happens
        // when the client disconnects. The cancellation exception is caught and the subscription
        // is disposed in finally.
        await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
        {
            // Each event is one SSE frame: "data: " followed by the JSON and a blank line. The
            // flush after it pushes the frame out at once instead of leaving it buffered.
            await httpContext.Response.WriteAsync(
                $"data: {System.Text.Json.JsonSerializer.Serialize(evt)}\n\n",
                cancellationToken);
            await httpContext.Response.Body.FlushAsync(cancellationToken);
        }
    }
    catch (OperationCanceledException) { }
    finally { subscription.Dispose(); }
});
// ── Runtime claim ──────────────────────────────────────────────
app.MapPost("/runtime/claim", async (
    ClaimRuntimeRequest request,
    GatewayConfigHolder configHolder,
    INodeRegistration nodeRegistration,
    NodeManifestBuilder manifestBuilder,
    DriverLoader driverLoader,
    CancellationToken ct) =>
{
    // Validate the team token against the node's identity
    var current = configHolder.Config ?? new RuntimeConfig();
    // The manifest is built from current loader, registry and resolution-engine state through the
    // local helper, and the same manifest is returned to the caller on success.
    var manifest = BuildNodeManifest(app.Services);
    // The organization id comes from the existing config. A missing or unparseable value is sent
    // as Guid.Empty, and the caller's registration token is passed along with the control-plane
    // URL.
    var result = await nodeRegistration.RegisterAsync(
        Guid.TryParse(current.OrganizationId, out var organizationId) ? organizationId : Guid.Empty,
        request.RegistrationToken, current.ControlPlaneUrl, manifest, ct);

    // A failed registration returns 403 with the registration's error text, and the stored config
    // is left unchanged.
    if (!result.Success)
        return Results.Json(new { error = result.Error }, statusCode: StatusCodes.Status403Forbidden);

    // Store claim in runtime config
    var config = new RuntimeConfig
    {
        RuntimeId = result.RuntimeId,
        RuntimeName = request.Name ?? Environment.MachineName,
        ControlPlaneUrl = current.ControlPlaneUrl,
        OrganizationId = current.OrganizationId,
        TeamToken = request.RegistrationToken
    };
    // The new config replaces the old one. Only the five properties set above are carried or set,
    // so any other property of the previous RuntimeConfig is not copied. When no name is supplied,
    // the machine name is used.
    configHolder.Update(config);

    // Return node manifest — Studio uses this to auto-populate local devices
    return Results.Ok(new
    {
        claimed = true,
        node = result,
        manifest
    });
});

// ── Local access token ──────────────────────────────────────────
app.MapGet("/runtime/local-token", async (
    HttpContext context,
    LocalAccessTokenService tokenService,
    CancellationToken ct) =>
{
    // Only callers accepted by IsLocalTokenClient get a token; others get a bare 403. The path is
    // public, so this check is the only gate on it.
    if (!IsLocalTokenClient(context))
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    // The token service returns its token, creating one when needed, and that token is what the
    // bearer filter validates.
    var token = await tokenService.GetOrCreateAsync(ct);
    return Results.Ok(new { token });
});

// ── Runtime status ─────────────────────────────────────────────
app.MapGet("/runtime/status", (GatewayConfigHolder configHolder) =>
{
    var config = configHolder.Config;
    // Unclaimed runtimes still get 200 here, with claimed false, unlike /runtime/info.
    if (config is null)
        return Results.Ok(new { claimed = false });

    return Results.Ok(new
    {
        claimed = true,
        runtimeId = config.RuntimeId,
        runtimeName = config.RuntimeName,
        organizationId = config.OrganizationId
    });
});

// ── Runtime info ───────────────────────────────────────────────
app.MapGet("/runtime/info", (GatewayConfigHolder configHolder) =>
{
    var config = configHolder.Config;
    // Unclaimed runtimes get 503 with an error body.
    if (config is null)
        return Results.Json(new { error = "Runtime not claimed" }, statusCode: StatusCodes.Status503ServiceUnavailable);

    return Results.Ok(new
    {
        runtimeId = config.RuntimeId,
        runtimeName = config.RuntimeName,
        organizationId = config.OrganizationId,
        serverUrl = config.ControlPlaneUrl
    });
});

// ── Node self-discovery manifest ───────────────────────────────
app.MapGet("/node/manifest", (
    NodeManifestBuilder manifestBuilder,
    DriverLoader driverLoader) =>
{
    // DriverLoader.Config gives us the computed manifest
    return Results.Ok(driverLoader.Config);
});

// ── Drivers ────────────────────────────────────────────────────
diag.MapGet("/drivers/config", (DriverLoader loader) =>
{
    // Returns the same DriverLoader.Config object that GET /node/manifest returns.
    return Results.Ok(loader.Config);
});

app.MapGet("/automations", (AutomationEngine engine) =>
{
    // Lists the automations held by the AutomationEngine singleton.
    return Results.Ok(engine.List());
});

app.MapPost("/ai/plan", (AiPlanRequest request) =>
{
    // A new AiCopilot is created for each request, so nothing carries over between plan calls.
    var copilot = new AiCopilot();
    var plan = copilot.Plan(request.Input);
    return Results.Ok(plan);
});

app.MapPost("/ai/execute", async (
    AiExecuteRequest request,
    IntentPort intentPort,
    PipelineTraceStore traceStore,
    RuntimeMetricsCollector metrics,
    CancellationToken ct) =>
{
    var results = new List<AiCommandResult>();
    // Commands run one after another in request order, each with its own trace id and latency
    // measurement, using the fixed operator "ai-copilot".
    foreach (var command in request.Commands)
    {
        var traceId = Guid.NewGuid().ToString("N")[..12];
        var pipeline = new InstrumentedPipeline(traceId, traceStore);
        pipeline.Record("Input", new { rawIntent = command, operatorId = "ai-copilot" });

        var start = Stopwatch.GetTimestamp();
        try
        {
            pipeline.Record("Normalizer", new { resolved = true });
            pipeline.Record("Planner", new { plannedSteps = true });

            var driverResults = await intentPort.SubmitAsync(
                command, new OperatorId("ai-copilot"), ct);

            pipeline.Record("Execution", new { drivers = $"{driverResults.Count} driver(s)" });
            pipeline.Record("Driver", new { results = driverResults.Count });
            pipeline.Record("ACK", new { success = true });
            pipeline.Complete();

            var latencyMs = (long)((Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency * 1000);
            metrics.RecordCommand(latencyMs, true);

            // A successful command adds a result with no error text.
            results.Add(new AiCommandResult(command, traceId, true, null));
        }
        catch (Exception ex)
        {
            // Unlike POST /commands, the exception is not rethrown. The failure becomes a result
            // entry, the loop moves on to the next command, and the endpoint returns 200 even if
            // every command failed.
            pipeline.Fail(ex.Message);
            var latencyMs = (long)((Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency * 1000);
            metrics.RecordCommand(latencyMs, false);
            results.Add(new AiCommandResult(command, traceId, false, ex.Message));
        }
    }
    return Results.Ok(new { results });
});

app.MapPost("/automations", (CreateAutomationRequest request, AutomationEngine engine) =>
{
    // Name, trigger type, interval, command and operator are passed to the engine as received, and
    // the created record is returned.
    var record = engine.Create(request.Name, request.TriggerType, request.IntervalSeconds, request.Command, request.OperatorId);
    return Results.Ok(record);
});

app.MapDelete("/automations/{id}", (string id, AutomationEngine engine) =>
{
    var ok = engine.Delete(id);
    // The engine's boolean decides between 200 and 404.
    return ok ? Results.Ok(new { success = true }) : Results.NotFound(new { message = "Automation not found." });
});

app.MapPost("/automations/{id}/run", async (string id, AutomationEngine engine, CancellationToken ct) =>
{
    var result = await engine.RunAsync(id, ct);
    // A failed run is returned as a problem response with the engine's error text as detail.
    return result.Success ? Results.Ok(result) : Results.Problem(result.Error);
});

app.MapPost("/automations/{id}/toggle", (string id, AutomationEngine engine) =>
{
    var record = engine.Toggle(id);
    // A null record from Toggle means the id was not found, which gives 404.
    return record is not null ? Results.Ok(record) : Results.NotFound();
});

app.MapGet("/devices", (IDeviceRegistry registry, NodeIdentity localIdentity) =>
{
    // Every record is reported with the local node's id, since these are the devices known to this
    // node. A record without a profile gets a null profile object.
    return Results.Ok(registry.GetAll().Select(r => new
    {
        id = r.Id.Value,
        nodeId = localIdentity.NodeId,
        fingerprint = r.Fingerprint.Value,
        displayName = r.DisplayName,
        manufacturer = r.Discovery.Manufacturer,
        model = r.Discovery.Model,
        category = r.Discovery.Category.ToString(),
        lifecycle = r.State.Lifecycle.ToString(),
        badge = r.State.Badge,
        isCommandable = r.State.IsCommandable,
        discoveredBy = r.Discovery.ProviderName,
        metadata = r.Discovery.Metadata.ToDictionary(),
        profile = r.Profile == null ? null : new
        {
            friendlyName = r.Profile.FriendlyName,
            location = r.Profile.Location,
            role = r.Profile.Role,
            tags = r.Profile.Tags,
            description = r.Profile.Description
        },
        resolvedDriverId = r.ResolvedDriverId?.Value,
        firstSeenAt = r.State.FirstSeenAt,
        lastSeenAt = r.State.LastSeenAt,
        lastConnectedAt = r.State.LastConnectedAt,
        latencyMs = r.State.LatencyMs,
        errorCount = r.State.ErrorCount,
        lastError = r.State.LastError
    }));
});

app.MapGet("/devices/{id}", (string id, IDeviceRegistry registry) =>
{
    var record = registry.TryGet(new DeviceId(id));
    // Returns the registry record as is, without the reshaping that GET /devices applies.
    return record is null ? Results.NotFound() : Results.Ok(record);
});

app.MapPost("/devices/{id}/manage", (
    string id,
    DeviceProfileRequest? body,
    IDeviceRegistry registry,
    DeviceProvisioningService provisioningService) =>
{
    try
    {
        // KeyNotFoundException from anywhere in the try block becomes 404. An empty or missing
        // body still manages the device, with a profile whose fields are null and whose tags are
        // an empty array.
        var deviceId = new DeviceId(id);
        var profile = new DeviceProfile(
            deviceId,
            body?.FriendlyName,
            body?.Location,
            body?.Role,
            body?.Tags ?? Array.Empty<string>(),
            body?.Description);
        registry.Manage(deviceId, profile);

        // Kick off auto-resolution so the wizard has fresh results by the time the user sees it.
        // Fire-and-forget — the UI will poll GET /devices/{id} for the updated record.
        _ = Task.Run(() => provisioningService.ProvisionAsync(deviceId));

        // Returns 202 with a Location of /devices/{id} and the record as it stands right after
        // Manage.
        return Results.Accepted($"/devices/{id}", registry.TryGet(deviceId));
    }
    catch (KeyNotFoundException) { return Results.NotFound(); }
});

app.MapPost("/devices/{id}/ignore", (string id, IDeviceRegistry registry) =>
{
    // Ignore, unignore and delete share one rule: a KeyNotFoundException from the registry means
    // the id is unknown and becomes 404.
    try { registry.Ignore(new DeviceId(id)); return Results.Ok(); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
});

app.MapPost("/devices/{id}/unignore", (string id, IDeviceRegistry registry) =>
{
    try { registry.Unignore(new DeviceId(id)); return Results.Ok(); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
});

app.MapDelete("/devices/{id}", (string id, IDeviceRegistry registry) =>
{
    try { registry.Remove(new DeviceId(id)); return Results.Ok(); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
});

// Routing prefers the literal "descriptors" segment over the {id} parameter, so GET
// /devices/descriptors reaches this endpoint rather than GET /devices/{id}.
app.MapGet("/devices/descriptors", (IDeviceDescriptorCatalog catalog) =>
{
    // Returns all registered device descriptors (e.g. X32SmpteDescriptor).
    // The gateway and any driver that declares a device is a "descriptor carrier"
    // will all appear here — making driver-provided metadata globally available.
    return Results.Ok(catalog.GetAll().Select(d => new
    {
        manufacturer = d.Manufacturer,
        model        = d.Model,
        modelAliases = d.ModelAliases,
        category     = d.Category.ToString(),
        description  = d.Description,
        onboarding   = d.Onboarding.AllFields.Select(f => new
        {
            key          = f.Key,
            label        = f.Label,
            placeholder  = f.Placeholder,
            fieldType    = f.FieldType.ToString(),
            required     = f.Required,
            defaultValue = f.DefaultValue
        }),
        commands     = d.Commands.Select(c => new
        {
            commandId   = c.CommandId,
            label       = c.Label,
            description = c.Description,
            parameters  = c.Parameters.Select(p => new
            {
                key          = p.Key,
                label        = p.Label,
                paramType    = p.ParameterType.ToString(),
                required     = p.Required,
                defaultValue = p.DefaultValue
            })
        }),
        capabilities = d.Capabilities.Select(c => c.Value),
        telemetry    = d.Telemetry.Select(t => new
        {
            metricId = t.MetricId,
            label    = t.Label,
            unit     = t.Unit,
            min      = t.MinValue,
            max      = t.MaxValue
        }),
        events = d.Events.Select(e => new
        {
            eventType   = e.EventType,
            label       = e.Label,
            description = e.Description,
            payloadKeys = e.PayloadKeys
        }),
        topology = d.Topology is null ? null : new
        {
            inputChannels  = d.Topology.InputChannels,
            outputChannels = d.Topology.OutputChannels,
            auxSends       = d.Topology.AuxSends,
            fxReturns      = d.Topology.FxReturns,
            customZones    = d.Topology.CustomZones
        },
        executionHints = new
        {
            defaultTimeoutMs      = d.ExecutionHints.DefaultTimeoutMs,
            supportsAsyncExecution = d.ExecutionHints.SupportsAsyncExecution,
            requiresAcknowledgement = d.ExecutionHints.RequiresAcknowledgement,
            retryCount            = d.ExecutionHints.RetryCount,
            retryDelayMs          = d.ExecutionHints.RetryDelayMs
        }
    }));
});

app.MapGet("/devices/descriptors/{model}", (
    string model,
    IDeviceDescriptorCatalog catalog) =>
{
    // Looks up a single descriptor by model string. No match gives 404.
    var descriptor = catalog.FindByModel(model);
    return descriptor is null
        ? Results.NotFound()
        : Results.Ok(descriptor);
});

app.MapPost("/devices/scan", async (
    DeviceScanEngine scanEngine,
    IDeviceRegistry registry,
    CancellationToken ct) =>
{
    // The scan is awaited, then the count covers every record in the registry, not only those
    // found by this scan.
    await scanEngine.ScanAsync(ct);
    return Results.Ok(new { success = true, deviceCount = registry.GetAll().Count });
});

diag.MapGet("/providers", async (IEnumerable<IDiscoveryProvider> providers, CancellationToken ct) =>
{
    var results = new List<object>();
    // Providers are scanned one after another. An exception from one provider is caught and
    // reported for that provider alone, and the rest still run.
    foreach (var provider in providers)
    {
        var devices = new List<object>();
        string? error = null;
        try
        {
            await foreach (var device in provider.ScanAsync(ct))
            {
                devices.Add(new
                {
                    provider = device.ProviderName,
                    fingerprint = device.Fingerprint.Value,
                    manufacturer = device.Manufacturer,
                    model = device.Model,
                    category = device.Category.ToString()
                });
            }
        }
        catch (Exception ex)
        {
            // Devices yielded before the exception are kept, so a provider can report both a
            // device count and an error. For example, a TimeoutException thrown after two devices
            // gives deviceCount 2 and an error starting "TimeoutException: ".
            error = $"{ex.GetType().Name}: {ex.Message}";
        }
        results.Add(new { provider = provider.ProviderName, deviceCount = devices.Count, error, devices });
    }
    return Results.Ok(results);
});

// ── Resolution, provisioning, activation ──────────────────────

app.MapGet("/devices/{id}/resolution", (
    string id,
    DeviceProvisioningStore store) =>
{
    // A resolution result exists only after provisioning has run for the device, for example after
    // the manage call. Before that the answer is 404.
    var r = store.GetResolution(new DeviceId(id));
    return r is null
        ? Results.NotFound(new { message = "No resolution result for this device. Call POST /devices/{id}/manage first." })
        : Results.Ok(r);
});

app.MapPost("/devices/{id}/provision", async (
    string id,
    IDeviceRegistry registry,
    DeviceProvisioningService provisioningService,
    CancellationToken ct) =>
{
    var deviceId = new DeviceId(id);
    var dev      = registry.TryGet(deviceId);
    if (dev is null) return Results.NotFound();

    // Unlike POST /devices/{id}/manage, provisioning is awaited here, so the record returned
    // reflects the finished run.
    await provisioningService.ProvisionAsync(deviceId, ct);
    return Results.Ok(registry.TryGet(deviceId));
});

// ── Onboarding wizard ──────────────────────────────────────────
// Returns the onboarding wizard for the device's resolved driver.
// Falls back to an empty wizard when no wizard exists (telemetry-only devices).
app.MapGet("/devices/{id}/wizard", (
    string id,
    IDeviceRegistry registry,
    DriverResolutionEngine engine,
    IDeviceDescriptorCatalog catalog,
    ISolutionManifest manifest) =>
{
    var deviceId = new DeviceId(id);
    var dev      = registry.TryGet(deviceId);
    if (dev is null) return Results.NotFound();

    // Preferred: use the descriptor's multi-step wizard (e.g. X32 identity → endpoints → ready)
    var descriptor = catalog.FindByModel(dev.Discovery.Model)
                  ?? catalog.FindByModel($"{dev.Discovery.Manufacturer} {dev.Discovery.Model}");
    // A descriptor whose onboarding has no steps does not count, and the search moves on to the
    // built-in wizard.
    if (descriptor is not null && descriptor.Onboarding.Steps.Count > 0)
        return Results.Ok(descriptor.Onboarding);

    // Fallback: use the solution SDK's built-in wizard for the resolved driver
    if (dev.ResolvedDriverId is not null)
    {
        // ResolvedDriverId is nullable, so .Value unwraps it and the second .Value is the driver
        // id string that the solution manifest is queried with.
        var builtInWizard = manifest.TryGetBuiltInOnboardingWizard(dev.ResolvedDriverId.Value.Value);
        if (builtInWizard is not null)
            return Results.Ok(builtInWizard);
    }

    // Devices with neither a stepped descriptor nor a built-in wizard still get 200, with the
    // empty wizard.
    return Results.Ok(OnboardingWizard.Empty);
});

// ── Connection testing ─────────────────────────────────────────
// Runs a lightweight connectivity check without committing to activation.
// Idempotent. Safe to call multiple times to show user progress.
app.MapPost("/devices/{id}/test-connection", async (
    string id,
    ConnectionProfileRequest? body,
    IDeviceRegistry registry,
    ConnectionValidationService validationService,
    CancellationToken ct) =>
{
    var deviceId = new DeviceId(id);
    var device = registry.TryGet(deviceId);
    if (device is null) return Results.NotFound();

    if (body is null)
        return Results.BadRequest(new { message = "Connection profile fields are required." });

    // A device not yet resolved to a driver is validated under the placeholder driver id
    // "unknown". The profile is built only for this test and is not saved.
    var resolvedDriverId = device.ResolvedDriverId ?? new DriverId("unknown");
    // A body without fields is validated with an empty field dictionary.
    var profile = ConnectionProfile.FromWizardAnswers(deviceId, resolvedDriverId, body.Fields ?? new Dictionary<string, string>());
    var result  = await validationService.ValidateAsync(profile, ct);

    return Results.Ok(result);
});

// ── Saving device configuration ────────────────────────────────
app.MapPut("/devices/{id}/configure", (
    string id,
    ConnectionProfileRequest? body,
    IDeviceRegistry registry,
    ConnectionProfileStore profileStore,
    DeviceProvisioningService provisioningService) =>
{
    var deviceId = new DeviceId(id);
    var device = registry.TryGet(deviceId);
    if (device is null) return Results.NotFound();

    if (body is null)
        return Results.BadRequest(new { message = "Connection profile fields are required." });

    var resolvedDriverId = device.ResolvedDriverId ?? new DriverId("unknown");

    // Load existing profile if present
    var existing = profileStore.Get(deviceId);
    // An existing profile is updated with the new fields, keeping its own driver id. Only a device
    // without a saved profile gets a new profile built from the resolved driver id, or "unknown"
    // when there is none.
    var updated = existing is not null
        ? existing.WithUpdatedFields(body.Fields ?? new Dictionary<string, string>())
        : ConnectionProfile.FromWizardAnswers(deviceId, resolvedDriverId, body.Fields ?? new Dictionary<string, string>());

    // The profile is saved before the background step is queued, so
    // ContinueAfterConfigurationAsync reads the updated profile.
    profileStore.Save(updated);

    // Kick off validation + activation flow
    _ = Task.Run(() => provisioningService.ContinueAfterConfigurationAsync(deviceId));

    // The response points to the provisioning status endpoint and reports the saved profile's
    // version while validation and activation continue in the background.
    return Results.Accepted($"/devices/{id}/provisioning", new
    {
        deviceId        = id,
        configVersion   = updated.Version,
        message         = "Configuration saved. Connection validation and activation are running."
    });
});

app.MapGet("/devices/{id}/provisioning", (
    string id,
    DeviceProvisioningStore provisioningStore) =>
{
    var deviceId = new DeviceId(id);
    // No device check is made here. An unknown id still gets 200, with a null resolution and a
    // null activation.
    var timeline = provisioningStore.GetTimeline(deviceId);
    var resolution = provisioningStore.GetResolution(deviceId);
    var activation = provisioningStore.GetActivation(deviceId);

    return Results.Ok(new
    {
        timeline = timeline,
        resolution = resolution is null ? null : new
        {
            resolved        = resolution.Resolved,
            driverId        = resolution.DriverId?.Value,
            confidence      = resolution.Confidence,
            resolutionReason = resolution.ResolutionReason,
            requiresConfiguration = resolution.RequiresConfiguration,
            trace = resolution.Trace
        },
        activation = activation is null ? null : new
        {
            success          = activation.Success,
            firmware         = activation.DetectedFirmware,
            protocol         = activation.DetectedProtocol,
            capabilities     = activation.LoadedCapabilities,
            latencyMs        = activation.InitialLatencyMs,
            health           = activation.InitialHealth.ToString(),
            warnings         = activation.Warnings,
            summary          = activation.BuildSummary(id),
            activatedAt      = activation.ActivatedAt
        }
    });
});

// ── State Explorer ─────────────────────────────────────────────
// Returns the complete observable state of a device in a single call.
// This is the "State Explorer" — no command execution.
app.MapGet("/devices/{id}/explorer", (
    string id,
    IDeviceRegistry registry,
    DeviceProvisioningStore provisioningStore,
    DriverSessionManager sessionManager,
    InMemoryTelemetryStore telemetryStore,
    AlertEngine alertEngine,
    SessionEventLog eventLog,
    DriverResolutionEngine resolutionEngine) =>
{
    var deviceId = new DeviceId(id);
    var device = registry.TryGet(deviceId);
    // Only a missing device gives 404. Every other section is optional and comes back null or
    // empty when its store has nothing for this device.
    if (device is null)
        return Results.NotFound(new { message = $"Device '{id}' not found." });

    var discovery = device.Discovery;
    var resolution = provisioningStore.GetResolution(deviceId);
    var activation = provisioningStore.GetActivation(deviceId);
    var timeline = provisioningStore.GetTimeline(deviceId);
    var session = sessionManager.GetSession(deviceId);
    var telemetryLatest = telemetryStore.GetLatestAll(deviceId);
    var alerts = alertEngine.GetAllAlerts(deviceId);
    // Recent events are capped at 100 entries for this view.
    var recentEvents = eventLog.GetEntries(deviceId, limit: 100);

    return Results.Ok(new
    {
        // Device record and discovery summary
        device = new
        {
            id = device.Id.Value,
            fingerprint = device.Fingerprint.Value,
            displayName = device.DisplayName,
            manufacturer  = discovery.Manufacturer,
            model         = discovery.Model,
            category      = discovery.Category.ToString(),
            providerName  = discovery.ProviderName
        },

        // Hardware identity
        hardwareIdentity = discovery.HardwareIdentity is null ? null : new
        {
            vendorId    = discovery.HardwareIdentity.VendorId,
            productId   = discovery.HardwareIdentity.ProductId,
            serial      = discovery.HardwareIdentity.Serial,
            usbPath     = discovery.HardwareIdentity.UsbPath,
            manufacturer = discovery.HardwareIdentity.Manufacturer,
            product     = discovery.HardwareIdentity.Product,
            hasSerial   = discovery.HardwareIdentity.HasSerial,
            summary     = discovery.HardwareIdentity.Summary
        },

        // Interfaces
        interfaces = discovery.Interfaces?.Select(iface => new
        {
            interfaceType = iface.InterfaceType,
            transport     = iface.Transport,
            endpointCount = iface.Endpoints.Count,
            endpoints     = iface.Endpoints.Select(ep => new
            {
                endpointType = ep.EndpointType,
                nativeName   = ep.NativeName,
                channels     = ep.Channels,
                deviceIndex  = ep.DeviceIndex
            })
        }),

        // Metadata
        metadata = discovery.Metadata.ToDictionary(),

        // DeviceState
        state = new
        {
            lifecycle      = device.State.Lifecycle.ToString(),
            badge          = device.State.Badge,
            adminState     = device.State.AdminState.ToString(),
            operationalStatus = device.State.OperationalStatus.ToString(),
            isCommandable  = device.State.IsCommandable,
            isReachable    = device.State.IsReachable,
            latencyMs      = device.State.LatencyMs,
            errorCount     = device.State.ErrorCount,
            lastError      = device.State.LastError,
            firstSeenAt    = device.State.FirstSeenAt,
            lastSeenAt     = device.State.LastSeenAt,
            lastConnectedAt = device.State.LastConnectedAt
        },

        // Profile
        profile = device.Profile is null ? null : new
        {
            friendlyName = device.Profile.FriendlyName,
            location     = device.Profile.Location,
            role         = device.Profile.Role,
            tags         = device.Profile.Tags,
            description  = device.Profile.Description
        },

        // Resolution
        resolution = resolution is null ? null : new
        {
            resolved              = resolution.Resolved,
            driverId              = resolution.DriverId?.Value,
            confidence            = resolution.Confidence,
            resolutionReason      = resolution.ResolutionReason,
            requiresConfiguration = resolution.RequiresConfiguration,
            resolvedAt            = resolution.ResolvedAt,
            trace                 = resolution.Trace?.Select(c => new
            {
                driverId          = c.DriverId.Value,
                score             = c.Score,
                vendorMatch       = c.VendorMatch,
                modelMatch        = c.ModelMatch,
                protocolMatch     = c.ProtocolMatch,
                connectionTypeMatch = c.ConnectionTypeMatch,
                eliminated        = c.Eliminated,
                eliminationReason = c.EliminationReason
            })
        },

        // Activation
        activation = activation is null ? null : new
        {
            success            = activation.Success,
            firmware           = activation.DetectedFirmware,
            protocol           = activation.DetectedProtocol,
            initialLatencyMs   = activation.InitialLatencyMs,
            initialHealth      = activation.InitialHealth.ToString(),
            loadedCapabilities = activation.LoadedCapabilities,
            warnings           = activation.Warnings,
            activatedAt        = activation.ActivatedAt
        },

        // Provisioning Timeline
        provisioning = timeline is null ? null : new
        {
            status     = timeline.Status.ToString(),
            startedAt  = timeline.StartedAt,
            completedAt = timeline.CompletedAt,
            totalDurationMs = timeline.TotalDurationMs,
            entries    = timeline.Entries?.Select(e => new
            {
                stepId         = e.StepId,
                label          = e.Label,
                status         = e.Status.ToString(),
                message        = e.Message,
                durationMs     = e.DurationMs,
                startedAt      = e.StartedAt
            })
        },

        // Session Health
        sessionHealth = session?.GetHealthSummary(),

        // Latest Telemetry
        telemetry = telemetryLatest.Select(kv => new
        {
            metric    = kv.Key,
            value     = kv.Value.Value,
            unit      = kv.Value.Metric.Unit,
            timestamp = kv.Value.Timestamp
        }),

        // Active Alerts
        alerts = alerts.Select(a => new
        {
            policy     = a.PolicyId,
            severity   = a.Severity.ToString(),
            message    = a.Message,
            firedAt    = a.FiredAt,
            isActive   = a.IsActive
        }),

        // Recent Events (last 100)
        events = recentEvents.Select(e => new
        {
            category   = e.Category.ToString(),
            severity   = e.Severity.ToString(),
            message    = e.Message,
            occurredAt = e.OccurredAt
        }),

        // Available Driver Manifests
        availableDrivers = resolutionEngine.GetAllManifests().Select(m => new
        {
            driverId              = m.DriverId.Value,
            priority              = m.Priority,
            category              = m.Category.ToString(),
            requiresConfiguration = m.RequiresConfiguration
        })
    });
});

// ── Session management ─────────────────────────────────────────

app.MapGet("/devices/{id}/session", (
    string id,
    DriverSessionManager sessionManager) =>
{
    var deviceId = new DeviceId(id);
    var session  = sessionManager.GetSession(deviceId);
    // Sessions exist only for devices that have an active driver session, so any other device gets
    // 404 here.
    if (session is null)
        return Results.NotFound(new { message = "No active session for this device. Device must be Operational." });

    return Results.Ok(session.GetHealthSummary());
});

app.MapPost("/devices/{id}/reconnect", (
    string id,
    DriverSessionManager sessionManager,
    ReconnectEngine reconnectEngine) =>
{
    var deviceId = new DeviceId(id);
    var session  = sessionManager.GetSession(deviceId);
    if (session is null)
        return Results.NotFound(new { message = "No session found for this device." });

    // Reconnect requires an existing session. The reconnect is only scheduled, and 202 points the
    // caller to the session endpoint to watch the result.
    reconnectEngine.ScheduleReconnect(deviceId);
    return Results.Accepted($"/devices/{id}/session",
        new { deviceId = id, message = "Reconnect scheduled. Monitor GET /devices/{id}/session for status." });
});

app.MapGet("/sessions", (
    DriverSessionManager sessionManager,
    MetricsCollector metricsCollector) =>
{
    // Collects a fresh snapshot for this request rather than waiting for the 5-second interval.
    var snap = metricsCollector.CollectNow();
    return Results.Ok(new
    {
        takenAt  = snap.TakenAt,
        count    = snap.Sessions.Count,
        sessions = snap.Sessions
    });
});

// ── Telemetry history ──────────────────────────────────────────
app.MapGet("/devices/{id}/telemetry", (
    string id,
    string? metric,
    int? limit,
    InMemoryTelemetryStore telemetryStore) =>
{
    var deviceId = new DeviceId(id);
    if (metric is not null)
    {
        // When a metric name is given, the series is capped at 60 points by default. Without one,
        // the latest value of every metric is returned instead.
        var series = telemetryStore.GetSeries(deviceId, metric, limit: limit ?? 60);
        return Results.Ok(new { deviceId = id, metric, points = series });
    }
    var latest = telemetryStore.GetLatestAll(deviceId);
    return Results.Ok(new { deviceId = id, latest });
});

// ── Session event log (dedicated) ─────────────────────────────
app.MapGet("/devices/{id}/events", (
    string id,
    string? category,
    int? limit,
    SessionEventLog eventLog) =>
{
    var deviceId = new DeviceId(id);
    // The category is parsed case-insensitively. An absent or unparseable category is passed as
    // null. Enum.TryParse also accepts numeric text, so "2" parses even if 2 is not a named value.
    SessionEventCategory? cat = category is not null
        && Enum.TryParse<SessionEventCategory>(category, true, out var parsed)
        ? parsed : null;
    // The event list defaults to the last 50 entries when no limit is given.
    var entries = eventLog.GetEntries(deviceId, cat, limit: limit ?? 50);
    return Results.Ok(new { deviceId = id, count = entries.Count, events = entries });
});

// ── Alerts ─────────────────────────────────────────────────────
app.MapGet("/devices/{id}/alerts", (
    string id,
    AlertEngine alertEngine) =>
{
    var deviceId = new DeviceId(id);
    // Returns every alert the engine holds for the device, with the count alongside.
    var alerts   = alertEngine.GetAllAlerts(deviceId);
    return Results.Ok(new { deviceId = id, count = alerts.Count, alerts });
});

// ── Mission Control ───────────────────────────────────────────
// Single-call operational snapshot: health, sessions, alerts, telemetry.
app.MapGet("/mission-control/summary", (ObservabilityEngine observabilityEngine) =>
{
    // Returns the ObservabilityEngine's latest snapshot; no new snapshot is built for the request.
    var snapshot = observabilityEngine.GetLatestSnapshot();
    return Results.Ok(snapshot);
});

app.MapGet("/mission-control/health", (ObservabilityEngine observabilityEngine) =>
{
    var snapshot = observabilityEngine.GetLatestSnapshot();
    // A compact view of the same latest snapshot: counts and the time the snapshot was taken.
    return Results.Ok(new
    {
        operational  = snapshot.OperationalCount,
        warnings     = snapshot.WarningCount,
        offline      = snapshot.OfflineCount,
        activeAlerts = snapshot.ActiveAlerts.Count,
        sessionCount = snapshot.TotalSessionCount,
        lastUpdated  = snapshot.TakenAt
    });
});

// ── SSE: server-sent event stream for conference-room dashboard displays ──
app.MapGet("/runtime/stream", async (
    RuntimeEventStreamHub streamHub,
    HttpResponse response,
    CancellationToken ct) =>
{
    response.Headers["Content-Type"]      = "text/event-stream";
    response.Headers["Cache-Control"]     = "no-cache";
    response.Headers["Connection"]        = "keep-alive";

    // Each client gets its own reader from the hub. The finally block unsubscribes that reader
    // when the client disconnects or the loop ends.
    var reader = streamHub.Subscribe();
    try
    {
        await foreach (var snapshot in reader.ReadAllAsync(ct))
        {
            var json = System.Text.Json.JsonSerializer.Serialize(snapshot);
            // Snapshots use the same SSE framing as the events stream: "data: " plus the JSON and
            // a blank line, flushed after each write.
            await response.WriteAsync($"data: {json}\n\n", ct);
            await response.Body.FlushAsync(ct);
        }
    }
    catch (OperationCanceledException) { }
    finally { streamHub.Unsubscribe(reader); }
});

// ── Device Control Plane ──────────────────────────────────────

app.MapGet("/devices/{id}/commands", (
    string id,
    IDeviceRegistry registry,
    CommandCatalog catalog) =>
{
    var deviceId = new DeviceId(id);
    // The catalog decides which commands apply, using the device's registry record.
    var commands = catalog.GetCommandsForDevice(deviceId, registry);
    return Results.Ok(new { deviceId = id, count = commands.Count, commands });
});

app.MapPost("/devices/{id}/execute", async (
    string id,
    ExecuteCommandRequest? body,
    IDeviceRegistry registry,
    ExecutionEngine executionEngine,
    CancellationToken ct) =>
{
    var deviceId = new DeviceId(id);
    var dev = registry.TryGet(deviceId);
    if (dev is null)
        return Results.NotFound(new { message = $"Device '{id}' not found." });

    // The command type must be non-empty and not only whitespace. Parameters and the correlation
    // id are passed as received, even when null.
    if (body is null || string.IsNullOrWhiteSpace(body.CommandType))
        return Results.BadRequest(new { message = "commandType is required." });

    var command = DeviceCommand.Create(deviceId, body.CommandType,
        body.Parameters, body.CorrelationId);

    var result = await executionEngine.ExecuteAsync(command, ct);

    // Return 200 when completed, 422 when rejected, 504 on timeout, 499 when cancelled
    var statusCode = result.State switch
    {
        ExecutionState.Completed    => 200,
        ExecutionState.Rejected     => 422,
        ExecutionState.TimedOut     => 504,
        ExecutionState.Cancelled    => 499,
        _                           => 500
    };

    return Results.Json(result, statusCode: statusCode);
});

// ── Driver Resolution & Discovery endpoints ──────────────────────────────

app.MapGet("/drivers/manifests", (DriverResolutionEngine engine) =>
{
    // Each manifest's matching rules are listed as kind and pattern pairs, so clients can see how
    // drivers compete during resolution.
    return Results.Ok(engine.GetAllManifests().Select(m => new
    {
        driverId              = m.DriverId.Value,
        version               = m.Version,
        category              = m.Category.ToString(),
        priority              = m.Priority,
        requiresConfiguration = m.RequiresConfiguration,
        vendorRules           = m.VendorRules.Select(r => new { kind = r.Kind.ToString(), pattern = r.Pattern }),
        modelRules            = m.ModelRules.Select(r => new { kind = r.Kind.ToString(), pattern = r.Pattern }),
        protocolRules         = m.ProtocolRules.Select(r => new { kind = r.Kind.ToString(), pattern = r.Pattern }),
        connectionTypes       = m.ConnectionTypes.Select(ct => ct.ToString()),
        capabilities          = m.Capabilities,
        minimumRuntimeVersion = m.MinimumRuntimeVersion
    }));
});

app.MapGet("/discovery/audio-devices", () =>
{
    var inputs = new List<object>();
    var outputs = new List<object>();
    try
    {
        var inCount = WinMm.waveInGetNumDevs();
        // Devices are counted, then each index is queried. A device whose capability query returns
        // non-zero is skipped, so the reported indices can have gaps, for example 0 and 2 with 1
        // missing.
        for (int i = 0; i < inCount; i++)
        {
            var caps = new WaveInCaps();
            if (WinMm.waveInGetDevCapsW(i, ref caps, System.Runtime.InteropServices.Marshal.SizeOf<WaveInCaps>()) == 0)
                inputs.Add(new { index = i, name = caps.szPname, type = "input", channels = caps.wChannels,
                    isProfessional = AudioDeviceClassifier.IsProfessional(caps.szPname),
                    brand = AudioDeviceClassifier.DetectBrand(caps.szPname) });
        }
        var outCount = WinMm.waveOutGetNumDevs();
        for (int i = 0; i < outCount; i++)
        {
            var caps = new WaveOutCaps();
            if (WinMm.waveOutGetDevCapsW(i, ref caps, System.Runtime.InteropServices.Marshal.SizeOf<WaveOutCaps>()) == 0)
                outputs.Add(new { index = i, name = caps.szPname, type = "output", channels = caps.wChannels,
                    isProfessional = AudioDeviceClassifier.IsProfessional(caps.szPname),
                    brand = AudioDeviceClassifier.DetectBrand(caps.szPname) });
        }
    }
    catch (Exception ex)
    {
        // Any exception during enumeration, on either the input or the output pass, discards the
        // partial lists and returns a problem response.
        return Results.Problem(detail: $"Audio device enumeration failed: {ex.Message}");
    }

    return Results.Ok(new { inputs, outputs });
});

app.MapPost("/discovery/audio-devices/connect", (AudioDeviceConnectRequest request, DriverLoader loader) =>
{
    var config   = loader.Config;
    var drivers  = config.Drivers.ToList();
    // The driver id is built from the type and index, so the same device registered twice replaces
    // its earlier entry rather than adding a duplicate.
    var driverId = $"audio-{request.Type}-{request.Index}";
    var existing = drivers.FirstOrDefault(d => d.Id == driverId);
    if (existing != null)
        drivers.Remove(existing);

    drivers.Add(new DriverEntry
    {
        Id       = driverId,
        Consumer = $"audio-{request.Name.ToLowerInvariant().Replace(" ", "-").Replace("(", "").Replace(")", "")}",
        Enabled  = true,
        Endpoint = $"winmm://{request.Type}/{request.Index}",
        Password = ""
    });

    // The new DriverConfig is given only Drivers, so any other setting on the previous config is
    // not carried over. The driver is only added to configuration; nothing is loaded into the
    // runtime here.
    loader.UpdateConfig(new DriverConfig { Drivers = drivers });

    return Results.Ok(new
    {
        driverId,
        name       = request.Name,
        type       = request.Type,
        index      = request.Index,
        status     = "registered",
        message    = "Audio device registered. Install an ASIO/WDM driver plugin to enable full control."
    });
});

app.MapPost("/discovery/scan", async (CancellationToken ct) =>
{
    var candidates = new List<object>();

    // Ports 4455 and 4444 are probed in that order, each with a one-second connect timeout linked
    // to the request token. The first port that accepts a TCP connection adds a suggestable
    // candidate and stops the loop.
    foreach (var port in new[] { 4455, 4444 })
    {
        using var tcp = new System.Net.Sockets.TcpClient();
        try
        {
            using var timeout = new CancellationTokenSource(1000);
            using var linked  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            await tcp.ConnectAsync("127.0.0.1", port, linked.Token);
            candidates.Add(new { type = "obs", driverName = "obs", displayName = "OBS Studio (obs-websocket)",
                endpoint = $"ws://localhost:{port}", consumerName = "obs",
                suggestable = true, port });
            break; // Only need one OBS scan result; protocol choice made at connect time
        }
        catch { continue; }
    }

    // If OBS was not found by the probe above
    if (!candidates.Any(c => ((dynamic)c).type == "obs"))
    {
        // When neither port accepts, a candidate for port 4455 is still listed, but marked not
        // suggestable. The dynamic cast reads the type property of the anonymous objects in the
        // list.
        candidates.Add(new { type = "obs", driverName = "obs", displayName = "OBS Studio (obs-websocket)",
            endpoint = "ws://localhost:4455", consumerName = "obs",
            suggestable = false, port = 4455 });
    }

    // Always suggest the test Fake driver
    candidates.Add(new { type = "fake", driverName = "fake", displayName = "Fake Driver (in-process, for testing)",
        endpoint = "", consumerName = "fake-consumer",
        suggestable = true, port = 0 });

    // The candidate list ends with the in-process fake driver entry, with an empty endpoint and
    // port 0.
    return Results.Ok(new { candidates });
});

// Hands the request to DiscoveryConnectAsync together with the loader, swappable factory, runtime,
// capability registry and descriptor catalog that the reload endpoints also use.
app.MapPost("/discovery/connect", (
    DiscoveryConnectRequest request,
    DriverLoader loader,
    SwappableDriverFactory swappable,
    LocalDriverRuntime runtime,
    InMemoryCapabilityRegistry registry,
    InMemoryDeviceDescriptorCatalog descriptorCatalog,
    CancellationToken ct) => DiscoveryConnectAsync(request, loader, swappable, runtime, registry, descriptorCatalog, ct));

app.MapPost("/drivers/{driverId}/reload", async (
    string driverId,
    DriverLoader loader,
    SwappableDriverFactory swappable,
    LocalDriverRuntime runtime,
    InMemoryCapabilityRegistry registry,
    InMemoryDeviceDescriptorCatalog descriptorCatalog,
    CancellationToken ct) =>
{
    var driverIdTyped = new DriverId(driverId);
    var config = loader.Config;
    var entry = config.Drivers.FirstOrDefault(d => d.Id == driverId);

    // Only ids present in the current configuration can be reloaded. Other ids get 404 even if the
    // runtime has them loaded.
    if (entry is null)
        return Results.NotFound(new { message = $"Driver '{driverId}' not found in config." });

    // Unload + reload endpoint — keeps the same config, just bounces the driver
    if (runtime.LoadedDriverIds.Contains(driverIdTyped))
        await runtime.UnloadDriverAsync(driverIdTyped, ct);

    // A fresh factory is built from the whole current configuration and swapped in. This replaces
    // the factory for every driver, not only the one being reloaded.
    var factory = loader.BuildFactory();
    swappable.Swap(factory);

    // A disabled entry, or one the new factory cannot build, is left unloaded and reported with
    // 200 rather than as an error.
    if (!entry.Enabled || !factory.CanCreate(driverIdTyped))
        return Results.Ok(new { driverId, status = "Unloaded", message = "Driver is disabled or not buildable." });

    try
    {
        // Load, capability registration and descriptor registration run in that order, so the
        // driver's capabilities are added only after it has loaded. An exception at any step
        // becomes a problem response with the driver id and message.
        await runtime.LoadDriverAsync(driverIdTyped, ct);
        await DriverRegistrar.RegisterCapabilitiesAsync(
            runtime, registry, driverIdTyped, entry.Consumer, ct);
        DeviceDescriptorRegistrar.RegisterIfProvided(runtime, descriptorCatalog, driverIdTyped);

        var state = await runtime.GetHealthAsync(driverIdTyped, ct);
        return Results.Ok(new { driverId, status = state.ToString() });
    }
    catch (Exception ex)
    {
        return Results.Problem($"Reload failed for driver '{driverId}': {ex.Message}");
    }
});

app.MapPost("/drivers/config", async (
    DriverConfig config,
    DriverLoader loader,
    SwappableDriverFactory swappable,
    LocalDriverRuntime runtime,
    InMemoryCapabilityRegistry registry,
    InMemoryDeviceDescriptorCatalog descriptorCatalog,
    CancellationToken ct) =>
{
    // Save new config to loader
    loader.UpdateConfig(config);

    // Unload existing drivers
    foreach (var id in runtime.LoadedDriverIds.ToList())
        await runtime.UnloadDriverAsync(id, ct);

    // Re-create factory with new config
    var factory = loader.BuildFactory();
    // Every loaded driver was unloaded first, using a ToList copy of the ids so the runtime's
    // collection is not enumerated while it changes. Only then is the factory for the new
    // configuration swapped in.
    swappable.Swap(factory);

    // Reload enabled drivers; one that fails to load does not keep the others from loading
    var failures = new List<string>();
    // Iterates the configuration supplied in the request, not loader.Config. Entries that are
    // disabled or cannot be built are skipped silently.
    foreach (var entry in config.Drivers)
    {
        if (entry.Enabled && factory.CanCreate(new DriverId(entry.Id)))
        {
            try
            {
                await runtime.LoadDriverAsync(new DriverId(entry.Id), ct);
                await DriverRegistrar.RegisterCapabilitiesAsync(
                    runtime, registry, new DriverId(entry.Id), entry.Consumer, ct);
                DeviceDescriptorRegistrar.RegisterIfProvided(runtime, descriptorCatalog, new DriverId(entry.Id));
            }
            catch (Exception ex)
            {
                failures.Add($"Failed to load driver '{entry.Id}': {ex.Message}");
            }
        }
    }

    // Any failure makes the whole response a problem with the messages joined by spaces, even
    // though the drivers that did load stay loaded.
    if (failures.Count > 0)
        return Results.Problem(string.Join(" ", failures));
    // The loaded-driver count is read after all loads finished.
    return Results.Ok(new { loadedDrivers = runtime.LoadedDriverIds.Count });
});

// ── Node API (capability, health, identity) ────────────────
app.MapNodeApi();

// --- Gateway registration (non-blocking) ---
_ = Task.Run(async () =>
{
    try
    {
        // This background registration runs before app.Run and is not awaited. It needs a stored
        // config with a non-empty team token; otherwise serverRegistered is false and nothing is
        // logged.
        var registration = app.Services.GetRequiredService<INodeRegistration>();
        var config = app.Services.GetRequiredService<GatewayConfigHolder>().Config;
        // The same Guid fallback as the claim endpoint applies: a missing or unparseable
        // organization id is sent as Guid.Empty.
        var serverRegistered = config?.TeamToken is { Length: > 0 } teamToken
            && (await registration.RegisterAsync(
                Guid.TryParse(config.OrganizationId, out var organizationId) ? organizationId : Guid.Empty,
                teamToken, config.ControlPlaneUrl, BuildNodeManifest(app.Services))).Success;
        if (serverRegistered)
            app.Logger.LogInformation("Gateway registered with server successfully");
    }
    catch (Exception ex)
    {
        // Any exception, including a control plane that cannot be reached, is logged as a warning
        // and does not stop the second block below.
        app.Logger.LogWarning(ex, "Gateway registration failed — server may not be running");
    }

    // Capability registration (non-blocking)
    try
    {
        // Builds a fresh manifest only to log how many distinct capabilities the node currently
        // has. The count depends on which drivers have registered capabilities by this moment.
        var caps = BuildNodeManifest(app.Services).Capabilities;
        app.Logger.LogInformation("Registered {Count} capabilities", caps.Count);
    }
    catch (Exception ex)
    {
        app.Logger.LogWarning(ex, "Capability registration failed");
    }
});

_ = Task.Run(async () =>
{
    try
    {
        // The host's registered hosted services are searched for GatewayHostedService, which is
        // asked to register its test driver. Exceptions from this are caught and dropped, so
        // startup continues regardless.
        var services = app.Services.GetServices<IHostedService>();
        foreach (var s in services)
        {
            if (s is GatewayHostedService gs)
                await gs.RegisterTestDriverAsync();
        }
    }
    catch { }
});

// The remaining endpoint groups come from Program's helper methods and must be mapped before
// app.Run starts serving.
Program.MapDriverAndDeviceApi(app);
Program.MapCqrsEndpoints(app);
Program.MapNodeGateway(app);
Program.MapDeviceOnboarding(app);
Program.MapExternalApi(app);
// Blocks until the host shuts down. Everything above, including the queued background tasks, has
// been set up by this point.
app.Run();

// ── Local helpers ──────────────────────────────────────────────

static ICommandPipeline BuildPipeline(
    ConflictValidationMiddleware conflictMw,
    CapabilityResolutionMiddleware capabilityMw,
    PlanAndExecuteTerminal terminal)
{
    // The pipeline is given a fixed middleware list: a new IdempotencyMiddleware, then conflict
    // validation, then capability resolution, with the terminal's InvokeAsync as the terminal
    // delegate.
    return new DefaultCommandPipeline([new IdempotencyMiddleware(), conflictMw, capabilityMw], terminal.InvokeAsync);
}

static IEventStore BuildInMemoryEventStore()
{
    // Returns a new in-memory store each time it is called. The container calls it once, for the
    // IEventStore singleton.
    return new SimpleInMemoryEventStore();
}

static NodeManifest BuildNodeManifest(IServiceProvider services)
{
    // Only enabled configuration entries are listed, by id.
    var drivers = services.GetRequiredService<DriverLoader>().Config.Drivers
        .Where(d => d.Enabled).Select(d => d.Id).ToList();
    // Capability ids are deduplicated across consumers. Two registry records for "volume" under
    // different consumers yield one "volume" entry.
    var capabilities = services.GetRequiredService<InMemoryCapabilityRegistry>().Snapshot()
        .Select(r => r.CapabilityId.Value).Distinct().ToList();
    // Collects the protocol patterns from every driver manifest's protocol rules, deduplicated.
    var protocols = services.GetRequiredService<DriverResolutionEngine>().GetAllManifests()
        .SelectMany(m => m.ProtocolRules.Select(r => r.Pattern)).Distinct().ToList();
    var discoveryProviders = services.GetServices<IDiscoveryProvider>().Select(p => p.ProviderName).ToList();
    // The node identity and the four lists are passed to NodeManifestBuilder.Build. Both the claim
    // endpoint and the background registration use this helper, so they send the same shape of
    // manifest.
    return services.GetRequiredService<NodeManifestBuilder>().Build(
        services.GetRequiredService<NodeIdentity>(), drivers, capabilities, protocols, discoveryProviders);
}
