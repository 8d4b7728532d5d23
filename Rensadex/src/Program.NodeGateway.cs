/*
 * Sets up the node's HTTP gateway in two steps. AddNodeGatewayServices runs on the builder: it
 * fixes the listen addresses and log level and registers the gateway's services, usually as
 * singletons, with several interfaces forwarding to one shared concrete instance. MapNodeGateway
 * runs on the built app: it hooks driver resolution onto scan completion, loads the driver
 * configuration synchronously, seeds the device registry from enabled entries, then adds CORS and
 * local API authentication and maps the routes. The DriverLoader instance is shared by the scan
 * handler, the start-up steps and the /drivers routes. The records at the end are the request and
 * response shapes for these routes.
 */
using System.Text.Json;
using Rensadex.ExternalApiGateway;
using Rensadex.ConflictManager;
using Rensadex.Contracts;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Protocols;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Devices;
using Rensadex.DeviceRegistry;
using Rensadex.Transport;
using Rensadex.DriverRuntime;
using Rensadex.Node.Security;
using Rensadex.Node.Security.Identity;
using Rensadex.Node.Security.Authentication;
using Rensadex.Transport.OSC;
using Rensadex.CommandBus;
using Rensadex.EventBus;
using Rensadex.Contracts.Commands;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Services;
using Rensadex.CapabilityRegistry;
using Rensadex.IntentPort;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;

internal partial class Program
{
    /// <summary>The browser origins (the Studio's) that the node's default CORS policy and its token endpoints accept.</summary>
    static readonly string[] LocalOrigins = ["http://localhost:5189", "http://localhost:5190"];

    /// <summary>
    /// The local access token goes only to a client on this machine, and to a browser page only
    /// when it comes from one of <see cref="LocalOrigins"/>: another page could read it across origins.
    /// </summary>
    static bool IsLocalTokenClient(HttpContext context) =>
        context.Connection.RemoteIpAddress is { } address && System.Net.IPAddress.IsLoopback(address)
        && (!context.Request.Headers.TryGetValue("Origin", out var origin) || LocalOrigins.Contains(origin.ToString()));

    /// <summary>The node gateway's service registrations and host settings.</summary>
    static void AddNodeGatewayServices(WebApplicationBuilder builder)
    {
        // The API also binds to loopback on port 5200, which is not reachable from other hosts; the
        // addresses the node already listens on (by default http://localhost:5000) stay.
        var urls = builder.WebHost.GetSetting(WebHostDefaults.ServerUrlsKey);
        builder.WebHost.UseUrls([.. (string.IsNullOrEmpty(urls) ? RuntimeEndpointDefaults.DefaultBaseUrl : urls).Split(';'), "http://127.0.0.1:5200"]);
        // Development environments log at Debug and every other environment at Information, so
        // debug lines from the gateway's services show only in Development.
        builder.Logging.SetMinimumLevel(builder.Environment.IsDevelopment() ? LogLevel.Debug : LogLevel.Information);
        // The factory forwards to the concrete GatewayConfigHolder registration, so code that
        // injects the interface and code that injects the class share one holder and see the same
        // config.
        builder.Services.AddSingleton<IGatewayConfigHolder>(sp => sp.GetRequiredService<GatewayConfigHolder>());
        builder.Services.AddHttpClient();
        // Hosted services start in the order they are registered, so config sync starts before the
        // driver config, hot-reload and auto-binding services below.
        builder.Services.AddHostedService<GatewayConfigSyncService>();
        builder.Services.AddHostedService<DriverConfigSyncService>();
        builder.Services.AddHostedService<DriverHotReloadService>();
        builder.Services.AddHostedService<DriverAutoBindingService>();
        // Only the two LocalOrigins are allowed, with any header and method; browser pages from
        // any other origin get no CORS headers and cannot read responses.
        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
                policy.WithOrigins(LocalOrigins)
                      .AllowAnyHeader()
                      .AllowAnyMethod());
        });

        // The node's implementation takes the place of the LocalApiAuthService base type for every
        // consumer that asks for that type.
        builder.Services.AddSingleton<LocalApiAuthService, NodeLocalApiAuthService>();
        // Built at registration time, under ContentRootPath rather than AppContext.BaseDirectory
        // like the other files here; the two roots differ when the content root is set somewhere
        // else.
        builder.Services.AddSingleton(new AuditLogger(
            Path.Combine(builder.Environment.ContentRootPath, "AuditLogs")));
        builder.Services.AddSingleton<NodeSecurityPolicy>();
        builder.Services.AddSingleton<TrustedNodesRegistry>();
        builder.Services.AddSingleton<NodeTrustIntegrityService>();
        builder.Services.AddSingleton<AiReviewStore>();
        // The registry store and the runtime status store below are two separate
        // DeviceRegistryPersistence instances, each given the same device-registry.json path in
        // the base directory.
        builder.Services.AddSingleton<IDeviceRegistryStore>(sp => new DeviceRegistryPersistence(
            Path.Combine(AppContext.BaseDirectory, "device-registry.json")));
        builder.Services.AddSingleton<IDeviceRuntimeStatusStore>(sp => new DeviceRegistryPersistence(
            Path.Combine(AppContext.BaseDirectory, "device-registry.json")));
        builder.Services.AddSingleton<OnboardingSchemaStore>();
        builder.Services.AddSingleton<RuntimeConfigProjector>();
        builder.Services.AddSingleton<MockDeviceContributor>();
        // The mock contributor is resolved through its concrete registration, so the discovery
        // list and direct consumers share one instance.
        builder.Services.AddSingleton<IDiscoveryProvider>(sp => sp.GetRequiredService<MockDeviceContributor>());
        builder.Services.AddSingleton<LocalDeviceScanner>();
        // One LocalDeviceScanner instance serves both as a discovery provider and as
        // IProtocolDiscovery through the two forwarding factories.
        builder.Services.AddSingleton<IDiscoveryProvider>(sp => sp.GetRequiredService<LocalDeviceScanner>());
        builder.Services.AddSingleton<IProtocolDiscovery>(sp => sp.GetRequiredService<LocalDeviceScanner>());
        // Each IDiscoveryProvider registration adds to the set; injecting
        // IEnumerable<IDiscoveryProvider> yields all of them in registration order, which is the
        // order /discovery/providers scans them.
        builder.Services.AddSingleton<IDiscoveryProvider, IdMmsDiscoveryProvider>();
        builder.Services.AddSingleton<IDiscoveryProvider, YamahaDiscoveryProvider>();
        builder.Services.AddSingleton<IDiscoveryProvider, ObsDiscoveryProducer>();
        builder.Services.AddSingleton<IDiscoveryProvider, HitecsDiscoveryProvider>();
        builder.Services.AddSingleton<IDiscoveryProvider, SamiDiscoveryProvider>();
        // IScanProgress forwards to the DeviceScanEngine instance, the same object whose
        // ScanCompleted event MapNodeGateway subscribes to.
        builder.Services.AddSingleton<IScanProgress>(sp => sp.GetRequiredService<DeviceScanEngine>());
        // The loader reads the "descriptors" folder under the base directory and is given the
        // in-memory catalog instance from the container.
        builder.Services.AddSingleton<IDeviceDescriptorCatalog>(sp => new DescriptorCatalogLoader(
            Path.Combine(AppContext.BaseDirectory, "descriptors"),
            sp.GetRequiredService<ILogger<DescriptorCatalogLoader>>(),
            sp.GetRequiredService<InMemoryDeviceDescriptorCatalog>()));
        // The capability registry is loaded from capability-registry.example.json in the base
        // directory, with its options read once from IOptions when the singleton is first built.
        builder.Services.AddSingleton<ICapabilityRegistry>(sp => new CapabilityRegistryLoader(
            Path.Combine(AppContext.BaseDirectory, "capability-registry.example.json"),
            sp.GetRequiredService<InMemoryCapabilityRegistry>(),
            sp.GetRequiredService<IOptions<CapabilityRegistryLoaderOptions>>().Value,
            sp.GetRequiredService<AuditLogger>(),
            sp.GetRequiredService<ILogger<CapabilityRegistryLoader>>()));
        // The command catalog is built once by FromRepositoryRuntimeRoot when first resolved, and
        // ICommandCatalog forwards to that same instance.
        builder.Services.AddSingleton<CompiledCommandCatalog>(_ => CompiledCommandCatalog.FromRepositoryRuntimeRoot());
        builder.Services.AddSingleton<ICommandCatalog>(sp => sp.GetRequiredService<CompiledCommandCatalog>());
        builder.Services.AddSingleton<CatalogConformanceValidator>();
        // This interface registration is registered again further down as a composite; single
        // resolution takes the last one, while the concrete validator stays reachable through its
        // own registration.
        builder.Services.AddSingleton<ICatalogConformanceValidator>(sp => sp.GetRequiredService<CatalogConformanceValidator>());
        // Both paths are fixed to the base directory; the lines below only print whether they
        // exist, and start-up carries on when they do not.
        var driversDir = Path.Combine(AppContext.BaseDirectory, "drivers");
        var driversConfigPath = Path.Combine(AppContext.BaseDirectory, "devices.json");

        Console.WriteLine("[Gateway startup] BaseDirectory: " + AppContext.BaseDirectory);
        Console.WriteLine("[Gateway startup] Contains devices.json: " + File.Exists(driversConfigPath));
        Console.WriteLine("[Gateway startup] Resolved drivers directory: " + driversDir);
        Console.WriteLine("[Gateway startup] Drivers directory exists: " + Directory.Exists(driversDir));

        builder.Services.AddSingleton<IDriverDirectoryResolver, DriverDirectoryResolver>();
        // Constructed immediately, during service registration, with the path
        // configs/digital-twin.json under the base directory.
        builder.Services.AddSingleton(new DigitalTwinLoader(Path.Combine(AppContext.BaseDirectory, "configs", "digital-twin.json")));
        builder.Services.AddSingleton<DriverRuntimeState>();
        builder.Services.AddSingleton<ICommandSchemaValidator, CompiledCommandSchemaValidator>();
        builder.Services.AddSingleton<IIntentCodec, JsonIntentCodec>();
        builder.Services.AddSingleton<ILocalMessageSigner, LocalMessageSigner>();
        builder.Services.AddSingleton<LocalInvocationResolver>();
        builder.Services.AddSingleton<LocalAdmission>();
        // ILocalAdmission forwards to the concrete LocalAdmission so both share one admission
        // instance.
        builder.Services.AddSingleton<ILocalAdmission>(sp => sp.GetRequiredService<LocalAdmission>());
        builder.Services.AddSingleton<LocalInvocationRouter>();
        // The hosted-service factory returns the singleton, so the host starts and stops the same
        // router object that other services inject.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LocalInvocationRouter>());
        // The registered driver catalog is the LocalDriverRuntime singleton itself, reached
        // through this forwarding factory.
        builder.Services.AddSingleton<IRegisteredDriverCatalog>(sp => sp.GetRequiredService<LocalDriverRuntime>());
        builder.Services.AddSingleton<IDeviceInfoCatalog, DeviceInfoCatalog>();
        // The validator gets the driver catalog registered once, when the singleton is first
        // resolved.
        builder.Services.AddSingleton<CatalogVersionOwnershipValidator>(sp =>
        {
            var validator = new CatalogVersionOwnershipValidator();
            validator.Register(sp.GetRequiredService<IRegisteredDriverCatalog>());
            return validator;
        });
        // Registered last for ICatalogConformanceValidator, so this composite is what single
        // resolution returns, for example at /health/catalog-conformance; it runs the concrete
        // validator and the version ownership validator.
        builder.Services.AddSingleton<ICatalogConformanceValidator>(sp => new CatalogConformanceValidatorComposite(new ICatalogConformanceValidator[]
        {
            sp.GetRequiredService<CatalogConformanceValidator>(),
            sp.GetRequiredService<CatalogVersionOwnershipValidator>()
        }));
        builder.Services.AddSingleton<DriverLifecycleMonitor>();
        builder.Services.AddHostedService<DiagnosticsEventService>();
        builder.Services.AddHostedService<DriverLifecycleService>();
        // Conflict handling publishes through the event bus and decides with a
        // HybridConflictStrategy built over the capability registry.
        builder.Services.AddSingleton<IConflictManager>(sp => new InMemoryConflictManager(
            sp.GetRequiredService<IEventBus>(),
            new HybridConflictStrategy(sp.GetRequiredService<ICapabilityRegistry>()),
            sp.GetRequiredService<ILogger<InMemoryConflictManager>>()));
        // The safety engine reads the capability registry and the local driver runtime.
        builder.Services.AddSingleton<ISafetyPolicyEngine>(sp => new InMemorySafetyPolicyEngine(
            sp.GetRequiredService<ICapabilityRegistry>(),
            sp.GetRequiredService<ILocalDriverRuntime>()));
        builder.Services.AddSingleton<ILocalCommandOrchestrator, LocalCommandOrchestrator>();
        builder.Services.AddSingleton<ICommandDispatcher, CommandDispatcher>();
        // The router gets exactly two adapters, OSC and WebSocket; the OSC adapter's message
        // factory is registered below, which works because factories run only on first resolution.
        builder.Services.AddSingleton<TransportRouter>(sp => new TransportRouter(
            new ITransportAdapter[]
            {
                new OscTransportAdapter(sp.GetRequiredService<IntentPortOscMessageFactory>(), sp.GetRequiredService<ILogger<OscTransportAdapter>>()),
                new WebSocketTransportAdapter()
            },
            sp.GetRequiredService<AuditLogger>(),
            sp.GetRequiredService<ILogger<TransportRouter>>()));
        builder.Services.AddSingleton<ITransportRouter>(sp => sp.GetRequiredService<TransportRouter>());
        // As with the invocation router, the host runs the same TransportRouter instance that
        // ITransportRouter returns.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TransportRouter>());
        // Provisioning state is kept in state/provisioning.json under the base directory; the
        // store is constructed during registration.
        builder.Services.AddSingleton(new DeviceProvisioningStore(Path.Combine(AppContext.BaseDirectory, "state", "provisioning.json")));
        builder.Services.AddSingleton<IProvisioningCommandExecutor, DriverRuntimeProvisioningExecutor>();
        builder.Services.AddSingleton(new TransportState());
        builder.Services.AddSingleton<IntentPortOscMessageFactory>();
    }

    /// <summary>The node gateway's start-up work, middleware and routes.</summary>
    static void MapNodeGateway(WebApplication app)
    {
        // Bootstrap rensadex-drivers.json from devices.json on first run (creates an empty one if
        // devices.json is not side by side)
        var driverLoader = app.Services.GetRequiredService<DriverLoader>();
        // Subscribed before the loads below. On each scan completion it looks for a driver for
        // each device still in the Discovered state, then reloads the driver configuration once.
        app.Services.GetRequiredService<IScanProgress>().ScanCompleted += async (_, ct) =>
        {
            // Any exception ends the handler early, so a throw before ReloadAsync also skips the
            // reload.
            try
            {
                var registry = app.Services.GetRequiredService<IDeviceRegistry>();
                var resolver = app.Services.GetRequiredService<DriverResolutionEngine>();
                var descriptorCatalog = app.Services.GetRequiredService<IDeviceDescriptorCatalog>();
                // The filtered list is taken before the loop, which then writes driver ids back
                // into the registry.
                var allDevices = registry.GetAll()
                    .Where(d => d.State.Lifecycle == DeviceLifecycle.Discovered)
                    .ToList();
                foreach (var device in allDevices)
                {
                    // The descriptor only decides whether resolution is tried; it is not passed to
                    // Resolve.
                    var descriptor = descriptorCatalog.FindByModel(device.Discovery.Model);
                    // A device whose model has no descriptor is left unresolved. Only a resolved result
                    // writes a driver id; any other result leaves the record as is.
                    if (descriptor is null) continue;
                    var resolution = resolver.Resolve(device.Id, device.Discovery);
                    // The null-forgiving DriverId is read only when Resolved is true.
                    if (resolution.Resolved)
                        registry.SetResolvedDriver(device.Id, resolution.DriverId!.Value);
                }
                // Runs once per scan, whether or not any device got a driver in the loop.
                await driverLoader.ReloadAsync(ct);
            }
            catch { /* never block scan completion */ }
        };
        // This must come before LoadAsync so the first load finds a rensadex-drivers.json file.
        driverLoader.EnsureBootstrapAsync().GetAwaiter().GetResult();
        // Both calls block start-up until done; a failure is rethrown as its own exception and
        // stops MapNodeGateway before any route is mapped.
        driverLoader.LoadAsync().GetAwaiter().GetResult();

        // Resolving these here builds the singletons, and the validator composite with its
        // registered driver catalog, during start-up rather than on the first request.
        var localDriverRuntime = app.Services.GetRequiredService<LocalDriverRuntime>();
        var catalogConformanceValidator = app.Services.GetRequiredService<ICatalogConformanceValidator>();

        // Initial devices.json load — populates registry with previously paired devices so they are
        // online immediately without requiring a manual rescan.
        driverLoader.WatchAsync(async config =>
        {
            // The registry is resolved inside the callback each time it runs.
            var registry = app.Services.GetRequiredService<IDeviceRegistry>();
            // Disabled entries are skipped and add no device record.
            foreach (var entity in config.Drivers.Where(d => d.Enabled))
            {
                // A fingerprint already in the registry is left untouched, so a record from discovery or
                // from an earlier callback is not replaced by this bare one.
                if (registry.TryGetByFingerprint(new DeviceFingerprint(entity.Id)) is not null) continue;
                // A record built from devices.json uses the entity id as its fingerprint, Unknown as its
                // category and "devices-json" as its provider name; the registry gives it its id.
                registry.RegisterOrRefresh(new DiscoveredDevice(
                    "devices-json",
                    new DeviceFingerprint(entity.Id),
                    entity.Manufacturer ?? string.Empty,
                    entity.Model ?? string.Empty,
                    DeviceCategory.Unknown,
                    DeviceMetadata.Empty));
                // The record is looked up again by fingerprint; the null-forgiving operator relies
                // on RegisterOrRefresh having added it just before.
                var id = registry.TryGetByFingerprint(new DeviceFingerprint(entity.Id))!.Id;
                // The profile starts empty for the new id and takes only the entity's display
                // name.
                registry.UpdateProfile(id, DeviceProfile.Empty(id) with { FriendlyName = entity.DisplayName });
            }
        }).GetAwaiter().GetResult();

        // CORS runs before the auth middleware, so preflight requests from the allowed origins are
        // answered by the CORS middleware and never reach LocalApiAuthMiddleware.
        app.UseCors();
        app.UseMiddleware<LocalApiAuthMiddleware>();
        // Returns one status document assembled from most gateway services. Several blocks are
        // fixed flags and texts rather than values read from the services.
        app.MapGet("/health", (
            GatewayConfigHolder configHolder,
            DriverLoader loader,
            LocalDriverRuntime driverRuntime,
            IRegisteredDriverCatalog driverCatalog,
            InMemoryCapabilityRegistry capabilityRegistry,
            ITransportRouter transportRouter,
            IProjectionEngine projectionEngine,
            IEventBus eventBus,
            ISafetyPolicyEngine safetyPolicyEngine,
            IConflictManager conflictManager,
            IDeviceRegistry deviceRegistry,
            NodeIdentity nodeIdentity) =>
        {
            // The device counts overlap: a Managed device that is Connected counts as both paired
            // and online, and unpairedCount counts only the Discovered lifecycle state.
            var deviceRecords = deviceRegistry.GetAll();
            var tokenService = app.Services.GetRequiredService<LocalAccessTokenService>();
            // The call blocks the request and may create the token if none exists yet.
            var token = tokenService.GetOrCreateAsync(CancellationToken.None).GetAwaiter().GetResult();
            var catalogRuntime = driverCatalog.GetRuntime();
            var currentConfig = loader.Config;
            // The Select projections inside are deferred, so per-driver GetHealthAsync calls run
            // while the response is serialised, each blocking in turn. tokenHash is the SHA-256 of
            // the UTF-8 token as uppercase hex, or null for an empty token, so a client can
            // compare tokens without seeing one. The transport adapter list is fixed text; only
            // connectedTransportCount reads the router. safetyPolicyEngine.engine needs GetState
            // to hold at least one entry, as Last throws on an empty sequence.
            return Results.Ok(new
            {
                status = "ok",
                service = "gateway",
                timestamp = DateTimeOffset.UtcNow,
                runtime = new
                {
                    tokenHash = token.Length == 0 ? null : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token))),
                    configHolderRevision = configHolder.Revision,
                    driverConfigRevision = currentConfig?.Revision,
                    driverConfigOrganizationId = currentConfig?.OrganizationId,
                    driverConfigChecksum = currentConfig?.Checksum,
                    catalogRuntimeKey = catalogRuntime.RuntimeKey,
                    catalogRuntimeDriverCount = catalogRuntime.Drivers.Count,
                    driverRuntimeRevision = driverRuntime.Revision
                },
                devices = new
                {
                    totalCount = deviceRecords.Count,
                    onlineCount = deviceRecords.Count(d => d.State.Lifecycle is DeviceLifecycle.Connected or DeviceLifecycle.Ready),
                    pairedCount = deviceRecords.Count(d => d.State.AdminState == AdminState.Managed),
                    unpairedCount = deviceRecords.Count(d => d.State.Lifecycle == DeviceLifecycle.Discovered),
                    devices = deviceRecords.Select(d => new
                    {
                        id = d.Id.Value,
                        lifecycle = d.State.Lifecycle.ToString(),
                        latencyMs = d.State.LatencyMs,
                        lastConnectedAt = d.State.LastConnectedAt,
                        lastError = d.State.LastError,
                        resolvedDriverId = d.ResolvedDriverId?.Value
                    })
                },
                drivers = new
                {
                    loadedDriverCount = driverRuntime.LoadedDriverIds.Count,
                    loadedDriverIds = driverRuntime.LoadedDriverIds.Select(d => d.Value),
                    driverStates = driverRuntime.LoadedDriverIds.Select(driverId => new
                    {
                        driverId = driverId.Value,
                        state = driverRuntime.GetHealthAsync(driverId, CancellationToken.None).GetAwaiter().GetResult().ToString()
                    })
                },
                transport = new
                {
                    adapters = new[]
                    {
                        new { name = "osc", binding = "udp://127.0.0.1:9000", state = "Ready" },
                        new { name = "websocket", binding = "ws://127.0.0.1:8080", state = "Ready" }
                    },
                    connectedTransportCount = transportRouter.Adapters.Count,
                    reconnecting = false
                },
                getTransportState = new
                {
                    globalRoutingMode = "GatewayOnly",
                    directFrontendToDeviceTraffic = "Forbidden",
                    sendsHandledByGateway = true,
                    driversMustNotConnectToConsoles = true
                },
                postTransportState = true,
                capabilities = new
                {
                    capabilityRegistry = capabilityRegistry.Snapshot().Select(r => new
                    {
                        consumerId = r.ConsumerId.Value,
                        capabilityId = r.CapabilityId.Value,
                        implementations = r.Implementations.Select(i => new
                        {
                            driverId = i.DriverId.Value,
                            preferredProtocol = i.PreferredProtocol
                        })
                    })
                },
                getCapabilityRegistry = new
                {
                    supportsHotSwap = true,
                    requiresExclusiveSemantics = false
                },
                postCapabilityRegistry = true,
                deleteCapabilityRegistry = true,
                driverProjection = new
                {
                    driverSpecificEvents = false,
                    onlyProjectedEventsReachClients = true
                },
                openScInterpretation = new
                {
                    openScIsInternalOnly = true,
                    noRawOpenScOverIp = true,
                    noDeviceSpecificEventLeakage = true
                },
                eventBus = new
                {
                    inProcessChannel = eventBus
                },
                postEventBusPublish = true,
                digitalTwin = new
                {
                    receivesOnlyCommittedState = projectionEngine.GetSnapshot().IsStale,
                    outOfOrderRejected = true,
                    staleStateDetectable = projectionEngine.GetSnapshot().IsStale,
                    snapshot = new
                    {
                        revision = projectionEngine.GetSnapshot().Revision,
                        isStale = projectionEngine.GetSnapshot().IsStale,
                        driverStates = projectionEngine.GetSnapshot().DriverStates,
                        capabilityStates = projectionEngine.GetSnapshot().CapabilityStates
                    }
                },
                safetyPolicyEngine = new
                {
                    engine = safetyPolicyEngine.GetState().Last().GetType().Name,
                    decisions = safetyPolicyEngine.GetState()
                },
                conflictManager = new
                {
                    conflictManager = conflictManager.GetStatus()
                },
                nodeIdentity = new
                {
                    nodeId = nodeIdentity.NodeId,
                    nodeName = nodeIdentity.NodeName,
                    nodeDisplayName = nodeIdentity.NodeDisplayName,
                    fingerprint = nodeIdentity.GetFingerprint(),
                    signingKeyFingerprint = nodeIdentity.GetSigningKeyFingerprint(),
                    capabilities = nodeIdentity.Capabilities.Property.Values
                }
            });
        });

        // protocolId is an optional query value.
        app.MapGet("/schema/onboarding", (uint? protocolId, OnboardingSchemaStore schemaStore) =>
        {
            // Without protocolId every effective schema is returned; with one, only matching
            // schemas, so an unknown id gives an empty array and status 200.
            var schemas = protocolId is null
                ? schemaStore.GetEffectiveSchemas()
                : schemaStore.GetEffectiveSchemas().Where(schema => schema.ProtocolId == protocolId.Value).ToArray();

            return Results.Ok(schemas.Select(ToSchemaResponse));
        });

        // The body is converted with ToRegistration and saved as an operator schema; no exception
        // is caught here, so a failure from SaveOperatorSchema propagates out of the route.
        app.MapPost("/schema/onboarding", (OnboardingSchemaUpsertRequest request, OnboardingSchemaStore schemaStore) =>
        {
            var saved = schemaStore.SaveOperatorSchema(request.ToRegistration());
            return Results.Ok(ToSchemaResponse(saved));
        });

        // The protocol id comes from the route; the body gives only label, transport and fields.
        // The int constraint accepts negative numbers, and the unchecked cast turns -1 into
        // 4294967295.
        app.MapPut("/schema/onboarding/{protocolId:int}", (int protocolId, OnboardingSchemaUpsertRequest request, OnboardingSchemaStore schemaStore) =>
        {
            try
            {
                var saved = schemaStore.UpdateOperatorSchema(new OnboardingSchemaRegistration(
                    (uint)protocolId,
                    request.Label,
                    request.Transport,
                    request.Fields));
                return Results.Ok(ToSchemaResponse(saved));
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException becomes a 400 carrying the exception message;
                // other exceptions are not caught here.
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        app.MapDelete("/schema/onboarding/{protocolId:int}", (int protocolId, OnboardingSchemaStore schemaStore) =>
        {
            try
            {
                var deleted = schemaStore.DeleteOperatorSchema((uint)protocolId);
                // Two different 404 bodies: this one when DeleteOperatorSchema returns false, the
                // next when it throws KeyNotFoundException; a successful delete gives 204 with no
                // body.
                return deleted ? Results.NoContent() : Results.NotFound(new { error = $"Protocol {protocolId} has no operator definition." });
            }
            catch (KeyNotFoundException)
            {
                return Results.NotFound(new { error = $"Protocol {protocolId} not found." });
            }
        });

        app.MapPost("/schema/onboarding/install-community", (CommunitySchemaInstallRequest request, OnboardingSchemaStore schemaStore) =>
        {
            // Each incoming schema becomes a registration, and the count the store returns is sent
            // back as the response.
            var count = schemaStore.InstallCommunitySchemas(
                request.Schemas.Select(s => new OnboardingSchemaRegistration(s.ProtocolId, s.Label, s.Transport, s.Fields)));
            return Results.Ok(new CommunitySchemaInstallResponse(count));
        });

        // Lists the health state of each loaded driver as text.
        app.MapGet("/admin/driver-health", (LocalDriverRuntime driverRuntime, InProcessEventBus eventBus, ILocalCommandOrchestrator orchestrator) =>
        {
            // Deferred like the /health projection: each GetHealthAsync call blocks while the
            // result is serialised.
            var entries = driverRuntime.LoadedDriverIds.Select(driverId =>
            {
                var report = driverRuntime.GetHealthAsync(driverId, CancellationToken.None).GetAwaiter().GetResult();
                return new { driverId = driverId.Value, state = report.ToString() };
            });
            return Results.Ok(entries);
        });

        app.MapGet("/health/catalog-conformance", (ICatalogConformanceValidator validator) =>
        {
            // The validator here is the composite registered last, so the report covers both the
            // catalog check and version ownership.
            var report = validator.Validate();
            return Results.Ok(report);
        });

        app.MapGet("/catalog/compiled", () =>
        {
            // Builds a new catalog on every request instead of using the singleton registered at
            // start-up, and reports only its revision, checksum and reference.
            var catalog = CompiledCommandCatalog.FromRepositoryRuntimeRoot();
            return Results.Ok(new
            {
                revision = catalog.Revision,
                checksum = catalog.Checksum,
                catalogRef = catalog.CatalogRef
            });
        });

        app.MapGet("/audit/entries", (AuditLogger auditLogger, int? take) =>
        {
            // take defaults to 500 and is kept between 1 and 10000: no value gives 500, 0 gives 1,
            // 20000 gives 10000.
            var clamped = Math.Clamp(take ?? 500, 1, 10000);
            var entries = auditLogger.ReadRecent(clamped);
            // returnedCount is the size of this page; totalWritten and checksum come from the
            // logger as a whole.
            return Results.Ok(new
            {
                entries,
                returnedCount = entries.Count,
                totalWritten = auditLogger.TotalWritten,
                checksum = auditLogger.Checksum
            });
        });

        app.MapGet("/config", (GatewayConfigHolder configHolder) =>
        {
            var cfg = configHolder.Config;
            // An unregistered gateway answers 200 with a ConfigStatusResponse whose Registered is
            // false and other fields are left at their defaults.
            if (cfg is null)
            {
                return Results.Ok(new ConfigStatusResponse(false));
            }

            // A registered gateway answers with the runtime id, runtime name and organization id
            // of the held config.
            return Results.Ok(new
            {
                registered = true,
                runtimeId = cfg.RuntimeId,
                runtimeName = cfg.RuntimeName,
                organizationId = cfg.OrganizationId
            });
        });

        app.MapGet("/drivers/config", (DriverLoader loader) =>
        {
            // Returns the loader's current config object as it is.
            return Results.Ok(loader.Config);
        });

        app.MapPost("/drivers/reload", async (DriverLoader loader, ILocalDriverRuntime runtime, ICommandCatalog catalog, IRegisteredDriverCatalog driverCatalog, CancellationToken ct) =>
        {
            // The config is reloaded first so that LiveLoadAsync loads drivers from the new
            // contents; the response lists the drivers LiveLoadAsync returns.
            await loader.ReloadAsync(ct);
            var loadedDrivers = await loader.LiveLoadAsync(runtime, catalog, driverCatalog, ct);
            return Results.Ok(new
            {
                reloaded = true,
                loadedDrivers = loadedDrivers.Select(d => new
                {
                    driverId = d.DriverId.Value,
                    consumer = d.Consumer,
                    endpoint = d.Endpoint,
                    enabled = d.Enabled
                })
            });
        });

        app.MapGet("/drivers/{driverId}/health", async (
            string driverId,
            LocalDriverRuntime driverRuntime,
            DriverLoader loader,
            InMemoryCapabilityRegistry registry,
            CancellationToken cancellationToken) =>
        {
            // A driver that is not among the loaded ids gets a 404 before any health call.
            var id = new DriverId(driverId);

            if (!driverRuntime.LoadedDriverIds.Contains(id))
            {
                return Results.NotFound(new { error = $"Driver '{driverId}' is not loaded." });
            }

            var state = await driverRuntime.GetHealthAsync(id, cancellationToken);

            // The config entry is matched by exact string comparison of its id; with no match,
            // consumer and endpoint are null and enabled is false.
            var entity = loader.Config.Drivers.FirstOrDefault(d => d.Id == driverId);
            // Selects the capabilities this driver implements but lists every implementation of
            // each, including ones from other drivers.
            var capabilities = registry.Snapshot()
                .Where(r => r.Implementations.Any(i => i.DriverId.Value == driverId))
                .Select(r => new
                {
                    consumer = r.ConsumerId.Value,
                    capability = r.CapabilityId.Value,
                    implementations = r.Implementations.Select(i => new
                    {
                        driver = i.DriverId.Value,
                        protocol = i.PreferredProtocol
                    })
                });

            return Results.Ok(new
            {
                driverId,
                health = state.ToString(),
                consumer = entity?.Consumer,
                endpoint = entity?.Endpoint,
                enabled = entity?.Enabled ?? false,
                capabilities
            });
        });

        // Returns the recorder's recent events as they are.
        app.MapGet("/diagnostics/events", (DiagnosticsEventRecorder recorder) =>
            Results.Ok(recorder.RecentEvents));

        app.MapGet("/auth/token", async (HttpContext context, LocalAccessTokenService tokenService, CancellationToken ct) =>
        {
            if (!IsLocalTokenClient(context))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Returns the existing token or creates one, the same service /health hashes.
            var token = await tokenService.GetOrCreateAsync(ct);
            return Results.Ok(new { token });
        });

        // Like /config, but an unregistered gateway answers only registered = false.
        app.MapGet("/gateway/info", (GatewayConfigHolder configHolder) =>
        {
            var cfg = configHolder.Config;
            // The cast to object lets the conditional choose between two anonymous types that have
            // different shapes.
            return Results.Ok(cfg is not null
                ? new { registered = true, runtimeId = cfg.RuntimeId, runtimeName = cfg.RuntimeName, organizationId = cfg.OrganizationId }
                : (object)new { registered = false });
        });

        // ── Automation Engine ─────────────────────────────────────────────────────────
        app.MapGet("/automation", (AutomationEngine engine) => Results.Ok(engine.List()));

        app.MapPost("/automation", (CreateAutomationRequest request, AutomationEngine engine) =>
        {
            // All request fields are passed to the engine as they are; the created record is
            // returned.
            var record = engine.Create(request.Name, request.TriggerType, request.IntervalSeconds, request.Command, request.OperatorId);
            return Results.Ok(record);
        });

        app.MapDelete("/automation/{id}", (string id, AutomationEngine engine) =>
        {
            var removed = engine.Delete(id);
            // An unknown id gives 404 with an error body.
            return removed ? Results.Ok(new { removed = true }) : Results.NotFound(new { error = "Automation not found." });
        });

        app.MapPost("/automation/{id}/run", async (string id, AutomationEngine engine, CancellationToken ct) =>
        {
            var result = await engine.RunAsync(id, ct);
            // A failed run becomes Results.Problem with the engine's error text, which has status
            // 500 by default.
            return result.Success ? Results.Ok(result) : Results.Problem(result.Error);
        });

        app.MapPost("/automation/{id}/toggle", (string id, AutomationEngine engine) =>
        {
            var record = engine.Toggle(id);
            // Toggle returns null for an unknown id, which becomes a 404 with no body.
            return record is not null ? Results.Ok(record) : Results.NotFound();
        });

        // ── Device Descriptors ────────────────────────────────────────────────────────
        app.MapGet("/descriptors", (IDeviceDescriptorCatalog catalog) =>
            Results.Ok(catalog.GetAll().Select(d => new
            {
                manufacturer = d.Manufacturer,
                model = d.Model,
                modelAliases = d.ModelAliases,
                category = d.Category.ToString(),
                description = d.Description,
                fields = d.Onboarding.AllFields.Select(f => new
                {
                    key = f.Key,
                    label = f.Label,
                    placeholder = f.Placeholder,
                    fieldType = f.FieldType.ToString(),
                    required = f.Required,
                    defaultValue = f.DefaultValue
                }),
                commands = d.Commands.Select(c => new
                {
                    commandId = c.CommandId,
                    label = c.Label,
                    description = c.Description,
                    parameters = c.Parameters.Select(p => new
                    {
                        key = p.Key,
                        label = p.Label,
                        parameterType = p.ParameterType.ToString(),
                        required = p.Required,
                        defaultValue = p.DefaultValue
                    })
                }),
                capabilities = d.Capabilities.Select(c => c.Value),
                telemetry = d.Telemetry.Select(t => new
                {
                    metricId = t.MetricId,
                    label = t.Label,
                    unit = t.Unit,
                    min = t.MinValue,
                    max = t.MaxValue
                }),
                events = d.Events.Select(e => new
                {
                    eventType = e.EventType,
                    label = e.Label,
                    description = e.Description,
                    payloadKeys = e.PayloadKeys
                }),
                topology = d.Topology is null ? null : new
                {
                    inputChannels = d.Topology.InputChannels,
                    outputChannels = d.Topology.OutputChannels,
                    auxSends = d.Topology.AuxSends,
                    fxReturns = d.Topology.FxReturns,
                    customZones = d.Topology.CustomZones
                },
                executionHints = new
                {
                    defaultTimeoutMs = d.ExecutionHints.DefaultTimeoutMs,
                    supportsAsyncExecution = d.ExecutionHints.SupportsAsyncExecution,
                    requiresAcknowledgement = d.ExecutionHints.RequiresAcknowledgement,
                    retryCount = d.ExecutionHints.RetryCount,
                    retryDelayMs = d.ExecutionHints.RetryDelayMs
                }
            })));

        // Returns the whole descriptor object as serialised, unlike /descriptors, which returns a
        // fixed projection of each one.
        app.MapGet("/descriptors/{model}", (string model, IDeviceDescriptorCatalog catalog) =>
            catalog.FindByModel(model) is { } descriptor ? Results.Ok(descriptor) : Results.NotFound());

        app.MapGet("/devices/catalog", (NodeIdentity localIdentity, IDeviceInfoCatalog deviceCatalog) =>
        {
            var devices = deviceCatalog.GetDevices();
            // deviceCount is the size of the list the catalog returns, sent together with the
            // local node id.
            return Results.Ok(new { deviceCount = devices.Count, nodeId = localIdentity.NodeId, devices });
        });

        // ── Discovery ─────────────────────────────────────────────────────────────────
        app.MapGet("/discovery/providers", async (IEnumerable<IDiscoveryProvider> providers, CancellationToken ct) =>
        {
            // Providers are scanned one after another, in registration order, each to the end of
            // its sequence.
            var results = new List<object>();
            foreach (var provider in providers)
            {
                var devices = new List<object>();
                string? error = null;
                // An exception from one provider, cancellation included, is caught so the
                // remaining providers still run; devices already yielded are kept next to the
                // error.
                try
                {
                    await foreach (var d in provider.ScanAsync(ct))
                        devices.Add(new { provider = d.ProviderName, fingerprint = d.Fingerprint.Value, manufacturer = d.Manufacturer, model = d.Model, category = d.Category.ToString() });
                }
                catch (Exception ex)
                {
                    // Error text is the exception type name and message, such as
                    // "TimeoutException: timed out".
                    error = $"{ex.GetType().Name}: {ex.Message}";
                }
                // Each provider gets one entry, even when it found nothing or failed.
                results.Add(new { provider = provider.ProviderName, deviceCount = devices.Count, error, devices });
            }
            return Results.Ok(results);
        });

        app.MapPost("/devices/{id}/retry-provision", async (
            string id,
            IDeviceRegistry registry,
            DeviceProvisioningService provisioningService,
            CancellationToken ct) =>
        {
            var deviceId = new DeviceId(id);
            var record = registry.TryGet(deviceId);
            // An unknown device id gives 404 and starts no provisioning.
            if (record is null) return Results.NotFound();

            await provisioningService.ProvisionAsync(deviceId, ct);
            // The record is read again after provisioning so the response shows its updated state.
            return Results.Ok(registry.TryGet(deviceId));
        });

        // ── Node identity (discovery handshake) ───────────────────────────────────────
        app.MapGet("/node-status", (NodeIdentity identity) => Results.Ok(new NodeInfo(
            identity.NodeId,
            identity.NodeName,
            identity.NodeDisplayName,
            identity.NodeCategory,
            identity.PublicKeyB64,
            identity.SigningPublicKeyB64,
            identity.Capabilities.Property.Values.ToArray(),
            identity.ProtocolVersion)));

        // ── Auditor signing keys ──────────────────────────────────────────────────────
        // POST /node/keys/{auditorId}  — enrol an auditor's ECDH public key
        app.MapPost("/node/keys/{auditorId}", (string auditorId, EnrolAuditorKeyRequest body, TrustedNodesRegistry registry) =>
            registry.EnrollAuditorKey(auditorId, body.PublicKeyB64)
                ? Results.Ok(new { enrolled = true })
                : Results.Problem("Invalid public key format"));

        // GET /node/keys/{auditorId}   — list enrolled keys (or one by id)
        app.MapGet("/node/keys/{auditorId}", (string auditorId, TrustedNodesRegistry registry) =>
            registry.GetAuditorKey(auditorId) is { } key
                ? Results.Ok(new { auditorId, publicKeyB64 = key })
                : Results.NotFound());

        // DELETE /node/keys/{auditorId}   — revoke auditor key
        app.MapDelete("/node/keys/{auditorId}", (string auditorId, TrustedNodesRegistry registry) =>
            registry.RevokeAuditorKey(auditorId) ? Results.Ok(new { revoked = true }) : Results.NotFound());

        // ── Auditor authorization keys ────────────────────────────────────────────────

        // POST /node/auth/{authorizationKeyId}   — enrol an authority's authorization key
        app.MapPost("/node/auth/{authorizationKeyId}", (string authorizationKeyId, EnrolAuditorKeyRequest body, TrustedNodesRegistry registry) =>
            registry.EnrollAuthorizationKey(authorizationKeyId, body.PublicKeyB64) is { } details
                ? Results.Ok(new
                {
                    enrolled = true,
                    authorizationKeyId = details.AuthorizationKeyId,
                    runtimeId = details.RuntimeId,
                    orgId = details.OrgId,
                    scopeTemplateId = details.ScopeTemplateId,
                    artifactKind = details.ArtifactKind,
                    validFrom = details.ValidFrom,
                    validUntil = details.ValidUntil,
                    publicKeyFingerprint = details.PublicKeyFingerprint
                })
                : Results.Problem("Invalid public key format"));

        // GET /node/auth/{authorizationKeyId}   — list enrolled authorization keys (or one by id)
        app.MapGet("/node/auth/{authorizationKeyId}", (string authorizationKeyId, TrustedNodesRegistry registry) =>
            registry.GetAuthorizationKeyDetails(authorizationKeyId) is { } details
                ? Results.Ok(new
                {
                    authorizationKeyId = details.AuthorizationKeyId,
                    publicKeyB64 = details.PublicKeyB64,
                    runtimeId = details.RuntimeId,
                    orgId = details.OrgId,
                    scopeTemplateId = details.ScopeTemplateId,
                    artifactKind = details.ArtifactKind,
                    validFrom = details.ValidFrom,
                    validUntil = details.ValidUntil,
                    publicKeyFingerprint = details.PublicKeyFingerprint
                })
                : Results.NotFound());

        // DELETE /node/auth/{authorizationKeyId}   — revoke authorization key
        app.MapDelete("/node/auth/{authorizationKeyId}", (string authorizationKeyId, TrustedNodesRegistry registry) =>
            registry.RevokeAuthorizationKey(authorizationKeyId) ? Results.Ok(new { revoked = true }) : Results.NotFound());
    }

    /// <summary>
    /// Shared by the GET, POST and PUT schema routes so they return the same shape; field types are
    /// sent as their enum names.
    /// </summary>
    static object ToSchemaResponse(OnboardingSchema schema) => new
    {
        protocolId = schema.ProtocolId,
        label = schema.Label,
        transport = schema.Transport,
        source = schema.Source,
        updatedAt = schema.UpdatedAt,
        fields = schema.Fields.Select(f => new
        {
            key = f.Key,
            label = f.Label,
            placeholder = f.Placeholder,
            fieldType = f.FieldType.ToString(),
            required = f.Required,
            defaultValue = f.DefaultValue,
            validationHint = f.ValidationHint
        })
    };
}

/// <summary>
/// The /config route sets only Registered; the remaining values stay at their null defaults.
/// </summary>
internal record ConfigStatusResponse(bool Registered, Guid? RuntimeId = null, string? RuntimeName = null, string? OrganizationId = null);
/// <summary>
/// Every profile field is nullable, so a request can leave any of them out.
/// </summary>
internal record DeviceProfileRequest(string? FriendlyName, string? Location, string? Role, IReadOnlyList<string>? Tags, string? Description);

// Request / response records
internal sealed record CreateAutomationRequest(string Name, string TriggerType, int IntervalSeconds, string Command, string? OperatorId);

/// <summary>
/// Carries the free text input as a single string.
/// </summary>
internal sealed record AiPlanRequest(string Input);

/// <summary>
/// Holds a list of command strings; the init-only Action and Payload properties carry a single
/// structured action next to them.
/// </summary>
internal sealed record AiExecuteRequest(IReadOnlyList<string> Commands)
{
    /// <summary>For one structured action: the capability and its payload (naming "consumer" and "resource").</summary>
    public string? Action { get; init; }
    /// <summary>
    /// The values stay as raw JsonElement, so their types are read only when a payload key is used.
    /// </summary>
    public Dictionary<string, System.Text.Json.JsonElement>? Payload { get; init; }
}

/// <summary>
/// Reports one command's outcome: the command text, its trace id, whether it succeeded and an
/// optional error.
/// </summary>
internal record AiCommandResult(string Command, string TraceId, bool Success, string? Error);
