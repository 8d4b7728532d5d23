/*
 * Builds the runtime host's external HTTP surface in three steps, called in this order:
 * RunCommandLineModes may end the process before any host exists, AddExternalApiServices registers
 * services, HTTP clients, listen URLs, CORS and the node security objects, and MapExternalApi
 * installs middleware and maps endpoints. The app.Use stages run per request in the order they are
 * added. The first stage tries the full security pipeline and stamps node headers. OPTIONS
 * requests are answered before authentication, and non-public paths must pass the identity gate or
 * get a 401. The driver endpoints share DriverLoader, SwappableDriverFactory and
 * LocalDriverRuntime: they update config, unload, swap in a rebuilt factory, then load and
 * register capabilities.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text.Json;
using Rensadex.CapabilityRegistry;
using Rensadex.CommandPipeline;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Services;
using Rensadex.DeviceRegistry;
using Rensadex.DigitalTwin;
using Rensadex.DriverRuntime;
using Rensadex.EventBus;
using Rensadex.Platform.Windows;
using Rensadex.Platform.Linux;
using Rensadex.Platform.macOS;
using Rensadex.ExecutionFabric;
using Rensadex.ExternalApiGateway;
using Rensadex.IntentPort;
using Rensadex.Node.Security.Identity;
using Rensadex.QueryPipeline;
using Rensadex.RuntimeGateway;
using Rensadex.SolutionSDK;
using Rensadex.Transport.WebSocket;
using Microsoft.AspNetCore.Http.Features;
using Rensadex.Contracts.Events;
using System.Security.Cryptography;
using System.Text;
using Rensadex.Managed.PolicyAuthority.Engine;
using Rensadex.ExternalApiGateway.Security;
using IRGraph.API.Features.Studio;
using IRGraph.API.Filters;

internal partial class Program
{
    /// <summary>
    /// Both the AddCors registration and app.UseCors refer to this one constant, so the registered
    /// policy and the applied policy cannot drift apart by name.
    /// </summary>
    const string OpenCorsPolicy = "AllowAll";

    /// <summary>Paths the external API lets through without authentication (and everything under /api/discovery/).</summary>
    static readonly HashSet<string> ExternalApiPublicPaths = new()
    {
        "/api/status",
        "/api/v2/status",
        "/api/discovery/scan",
        "/api/discovery/candidates",
        "/api/drivers/catalog",
        "/api/intent/submit",
        "/api/intent/state",
        "/api/env/discover",
        "/api/migration/analyze",
        "/api/system/pause",
        "/api/system/resume",
        "/api/system/shutdown",
        "/openapi.json",
        "/openapi",
        "/health",
    };

    /// <summary>
    /// The exact check uses the HashSet's default comparer, which is ordinal and case-sensitive,
    /// while the prefix check ignores case. So "/api/status" passes, "/API/STATUS" does not, and
    /// "/API/Discovery/x" does. "/api/discovery" with no trailing slash matches neither test, and
    /// neither does "/health/". The query string is not part of Request.Path, so "/health?x=1"
    /// arrives here as "/health" and passes.
    /// </summary>
    internal static bool IsExternalApiPublicPath(string path) =>
        ExternalApiPublicPaths.Contains(path) || path.StartsWith("/api/discovery/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The command-line modes (--selftest, --help, --net.install-service, --net.uninstall-service),
    /// run from the top of Program.cs before anything starts; true when one ran and the process ends.
    /// </summary>
    internal static bool RunCommandLineModes(string[] args)
    {
        // Enumerable.Contains matches whole elements only, so "--selftest=true" does not trigger
        // this branch. Self-test is checked first, so if both --selftest and --help are given,
        // only the self-tests run. The closing "passed" line is reached only if every RunSelfTest
        // call returns; an exception propagates out of this method instead.
        if (args.Contains("--selftest"))
        {
            Console.WriteLine("External API Gateway self-test");
            Console.WriteLine("Running ConflictManager self-test...");
            Rensadex.ConflictManager.ConflictManagerSpec.RunSelfTest();
            Console.WriteLine("Running EventStore self-test...");
            Rensadex.EventStore.EventStoreSpec.RunSelfTest();
            Console.WriteLine("Running SimulationEngine self-test...");
            Rensadex.SimulationEngine.SimulationEngineSpec.RunSelfTest();
            Console.WriteLine("Running UIRuntime self-test...");
            Rensadex.UIRuntime.UIRuntimeSpec.RunSelfTest();
            Console.WriteLine("Running OperatorConsole self-test...");
            Rensadex.OperatorConsole.OperatorConsoleSpec.RunSelfTest();
            Console.WriteLine("All subsystem self-tests passed.");
            return true;
        }

        // Help returns before any configuration is built, so it works even when environment or
        // command-line settings are malformed.
        if (args.Contains("--help") || args.Contains("-h"))
        {
            Console.WriteLine("External API Gateway — Rensadex Runtime HTTP Server");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("  ExternalApiGateway                       Start runtime server (foreground)");
            Console.WriteLine("  ExternalApiGateway --selftest             Run subsystem self-tests and exit");
            Console.WriteLine("  ExternalApiGateway --net.install-service  Install as systemd/launchd service");
            Console.WriteLine("  ExternalApiGateway --net.uninstall-service Remove system service");
            Console.WriteLine("  ExternalApiGateway --help                 Show this help");
            return true;
        }

        // Configuration is built by hand because no host exists yet. The command-line provider is
        // added after environment variables, so for the same key a command-line value wins over an
        // environment value.
        var configuration = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();

        // Install is checked before uninstall, so if both flags are passed only Install runs.
        // Returning false tells the caller to continue and start the server.
        if (args.Contains("--net.install-service"))
        {
            ServiceInstaller.Install(configuration);
            return true;
        }
        if (args.Contains("--net.uninstall-service"))
        {
            ServiceInstaller.Uninstall(configuration);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Everything MapExternalApi resolves from the container is registered here, for example
    /// FileNodeIdentity, IdentityGate and AuthorizationGate, all as singletons. It also fixes the
    /// server's listen URLs, so it must run before the builder is built.
    /// </summary>
    static void AddExternalApiServices(WebApplicationBuilder builder)
    {
        // UpdateKey is read once, when the builder is set up. The resolver closure captures this
        // string, so later configuration changes are not seen by it.
        var completeKeyB64 = builder.Configuration["UpdateKey"];
        // Only one fixed key id resolves. Its key is the SHA-256 of the base64-decoded UpdateKey,
        // so the result is always 32 bytes whatever the decoded length. Invalid base64 is caught
        // and yields null, as does any other kid or a missing UpdateKey.
        Func<string, byte[]?> keyResolver = kid =>
        {
            if (kid == "key-1exs7bjlaw8ab" && completeKeyB64 is not null)
                try { return SHA256.HashData(Convert.FromBase64String(completeKeyB64)); } catch { return null; }
            return null;
        };
        // The resolver must be configured before app.UseMiddleware<ActualizeMiddleware>() runs in
        // MapExternalApi, which builds on the same static setup.
        ActualizeMiddleware.Configure(keyResolver);
        var completeKeyDb = CompleteKeyDatabase.Instance;

        // Only whether the ArcoAi token is present is printed, never its value; the URL is printed
        // as configured and is empty when unset.
        Console.WriteLine($"[DEBUG] ArcoAi env={(string.IsNullOrEmpty(builder.Configuration["ArcoAi"]) ? "unset" : "set")} url={builder.Configuration["ARCO_URL"]}");
        // The configure delegate runs when IHttpClientFactory creates an "arco" client, not at
        // startup. A malformed ARCO_URL therefore throws UriFormatException on first use. The
        // token header is added only for a non-empty token.
        builder.Services.AddHttpClient("arco", client =>
        {
            var url = builder.Configuration["ARCO_URL"] ?? "https://text-service.example";
            client.BaseAddress = new Uri(url);
            var token = builder.Configuration["ArcoAi"];
            if (!string.IsNullOrEmpty(token))
                client.DefaultRequestHeaders.Add("X-Arco-Token", token);
        });

        // Added to the node's other addresses, with the WebSocket transport's own (WebSocket:Listen).
        var urls = $"{builder.WebHost.GetSetting(WebHostDefaults.ServerUrlsKey) ?? RuntimeEndpointDefaults.DefaultBaseUrl};http://{builder.Configuration["WebSocket:Listen"] ?? "0.0.0.0:3000"}";
        if (builder.Environment.IsProduction())
            builder.WebHost.UseUrls($"{urls};http://0.0.0.0:53738");
        else
            builder.WebHost.UseUrls($"{urls};http://localhost:53738");

        // SetIsOriginAllowed(_ => true) accepts every origin, and the CORS middleware echoes the
        // request's Origin back rather than sending "*". Any header and any method are allowed.
        builder.Services.AddCors(options =>
        {
            options.AddPolicy(OpenCorsPolicy, policy =>
            {
                policy.SetIsOriginAllowed(_ => true)
                    .AllowAnyHeader()
                    .AllowAnyMethod();
            });
        });

        builder.Services.AddSingleton<IEndpointIdProvider, NodeBrowserEndpointIdProvider>();
        builder.Services.AddInfrastructure();
        builder.Services.AddOpenTelemetry("external-api-gateway");
        builder.Services.AddDeviceRegistry();
        builder.Services.AddDigitalTwin();

        SolutionLoader.Apply(builder.Services, builder.Configuration);
        builder.Services.AddExecutionFabric();
        builder.Services.AddRuntimeGateway();
        builder.Services.AddIntentPortService();
        builder.Services.AddRuntimeManagement();
        builder.Services.AddWebSocketTransport();

        builder.Services.AddSingleton<ThreadOwnershipGuard>();
        // Forwarding to the concrete singleton makes IDriverRuntime and LocalDriverRuntime resolve
        // to the same instance. GetRequiredService throws at resolution if no LocalDriverRuntime
        // is registered.
        builder.Services.AddSingleton<Rensadex.Contracts.Integration.IDriverRuntime>(sp => sp.GetRequiredService<LocalDriverRuntime>());

        // The Configure delegate runs when RuntimeGatewayOptions is first resolved. The default
        // NSS path therefore depends on the working directory at that moment. For example, with a
        // working directory of /opt/app the path becomes
        // /opt/app/solutions/RENSADEX/Rensadex.Solutions.RENSADEX.Drivers.Fake/nss.yaml,
        // normalised by GetFullPath.
        builder.Services.Configure<RuntimeGatewayOptions>(options =>
        {
            var projectRoot = Directory.GetCurrentDirectory();
            options.DefaultNssPath = Path.Combine(projectRoot, "solutions", "RENSADEX", "Rensadex.Solutions.RENSADEX.Drivers.Fake", "nss.yaml");
            options.DefaultNssPath = Path.GetFullPath(options.DefaultNssPath);
        });

        builder.Services.AddSingleton<Rensadex.DigitalTwin.OperatorPresenceManager>();
        // The interface is forwarded to the concrete singleton so that both service types share
        // one presence manager rather than getting two separate instances.
        builder.Services.AddSingleton<Rensadex.DigitalTwin.IOperatorPresenceManager>(sp => sp.GetRequiredService<Rensadex.DigitalTwin.OperatorPresenceManager>());
        // IIntentPort resolves to the concrete IntentPort service, so callers of either type share
        // the same object.
        builder.Services.AddSingleton<IIntentPort>(sp => sp.GetRequiredService<Rensadex.IntentPort.IntentPort>());
        builder.Services.AddSingleton<Rensadex.IntentPort.SchemaValidationGate>();
        builder.Services.AddSingleton<Rensadex.IntentPort.ConfirmationGate>();
        builder.Services.AddSingleton<Rensadex.IntentPort.ConflictValidationMiddleware>();
        builder.Services.AddSingleton<Rensadex.IntentPort.AuthorizationGate>();
        builder.Services.AddSingleton<Rensadex.IntentPort.AuthorizationService>();

        // A factory delegate is used so the engine receives the container's own runtime, registry
        // and the ThreadOwnershipGuard singleton registered just above.
        builder.Services.AddSingleton(sp =>
            new DriverManagementEngine(
                sp.GetRequiredService<LocalDriverRuntime>(),
                sp.GetRequiredService<InMemoryCapabilityRegistry>(),
                sp.GetRequiredService<ThreadOwnershipGuard>()));
        // The self-heal policy ignores its inputs: every driver id and every exception, including
        // null, maps to Restart.
        builder.Services.AddSingleton<Func<DriverId, Exception?, SelfHealAction>>(sp =>
            (id, ex) => SelfHealAction.Restart);
        builder.Services.AddSingleton<IDriverSelectionEngine, DriverSelectionEngine>();


        // --- Node.Security: Authentication & Authorization Gates ---
        var dataDirectory = builder.Configuration["Security:DataDirectory"] ?? "/var/lib/rensadex";
        // The identity store and identity are created eagerly, outside DI, while services are
        // still being registered, so LoadOrCreate touches the data directory (default
        // /var/lib/rensadex) during startup. When Node:Id is unset, a machine named "Build.Host"
        // gives the id "gateway-build-host".
        var identityStore = new FileNodeIdentityStore(dataDirectory);
        var nodeIdentity = identityStore.LoadOrCreate(
            builder.Configuration["Node:Id"] ?? $"gateway-{Environment.MachineName.ToLowerInvariant().Replace(".", "-")}",
            "controller",
            builder.Environment.EnvironmentName);

        // The policy authority is bound to the loaded node identity's id, so decisions it makes
        // carry this node's id.
        var authority = new Rensadex.Node.Security.Authorization.PolicyAuthorityAdapter(
            new Rensadex.Managed.PolicyAuthority.Engine.PolicyAuthorityEngine(),
            nodeIdentity.Id);

        var consumerRegistry = new Rensadex.Managed.PolicyAuthority.Engine.InMemoryConsumerRegistry();
        var statusEngine = new Rensadex.Managed.PolicyAuthority.Engine.StatusEngine();

        // The manifest is registered before the consumer that points to it through manifestRef.
        // The consumer allows 10 concurrent sessions and has a 15000 ms heartbeat timeout, which
        // is three 5000 ms intervals.
        var rensadexManifest = CapabilityManifest.Create(
            id: CapabilityManifestId.Create("rensadex-main"),
            streamingCapability: StreamingCapability.Create(1000, 16),
            poolingCapability: PoolingCapability.Create(16)
        );

        var rensadexConsumer = ConsumerDefinition.Create(
            id: new ConsumerId("rensadex-main"),
            manifestRef: rensadexManifest.Id,
            heartbeatIntervalMs: 5000,
            heartbeatTimeoutMs: 15000,
            maxConcurrentSessions: 10
        );

        consumerRegistry.RegisterManifest(rensadexManifest);
        consumerRegistry.Register(rensadexConsumer);
        // The interval and timeout are read back from the consumer definition rather than repeated
        // as literals, so the status engine and registry hold the same values.
        statusEngine.RegisterConsumer(rensadexConsumer.Id.Value, rensadexConsumer.HeartbeatIntervalMs, rensadexConsumer.HeartbeatTimeoutMs);

        // Only tokens flagged as local pass. Every other token fails with the TokenExpired code
        // and the message "Only local tokens accepted". No authentication adapter is supplied.
        var identityGate = new Rensadex.Node.Security.Gate.IdentityGate(
            connectionTokenValidator: token => token.IsLocalToken
                ? CustodyResult.Success()
                : CustodyResult.Failure(CustodyValidationError.TokenExpired, "Only local tokens accepted"),
            authenticationAdapter: null);

        // The authorization gate is built from the same authority, consumer registry and status
        // engine instances that are registered below. Code that resolves them from DI therefore
        // sees the objects the gate uses.
        var authorizationGate = new Rensadex.Node.Security.Gate.AuthorizationGate(authority, consumerRegistry, statusEngine);

        // AddSingleton(instance) registers under the variable's compile-time type and always
        // returns this exact object. That is the type MapExternalApi must request, for example
        // FileNodeIdentity for the identity.
        builder.Services.AddSingleton(nodeIdentity);
        builder.Services.AddSingleton(identityStore);
        builder.Services.AddSingleton(authority);
        builder.Services.AddSingleton(consumerRegistry);
        builder.Services.AddSingleton(statusEngine);
        builder.Services.AddSingleton(identityGate);
        builder.Services.AddSingleton(authorizationGate);


        // The hosted service is started and stopped with the host, independently of any request.
        builder.Services.AddHostedService<HardwareMonitorService>();

        // --- N8N + Grafana ---
        builder.Services.AddHttpClient("grafana", client =>
        {
            // Basic auth is added only when both user and password are non-empty. It is
            // "user:pass" encoded as ASCII and then base64. ASCII encoding turns any non-ASCII
            // character into '?', so such credentials are sent altered. The default base address
            // uses port 3000, the same as the WebSocket listen default.
            client.BaseAddress = new Uri(builder.Configuration["GRAFANA_URL"] ?? "http://localhost:3000");
            var user = builder.Configuration["GRAFANA_USER"];
            var pass = builder.Configuration["GRAFANA_PASS"];
            if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pass))
            {
                var creds = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{user}:{pass}"));
                client.DefaultRequestHeaders.Add("Authorization", $"Basic {creds}");
            }
        });

        builder.Services.AddHttpClient("n8n", client =>
        {
            // The API key header is added only for a non-empty N8N_API_KEY. The base address falls
            // back to localhost:5678.
            client.BaseAddress = new Uri(builder.Configuration["N8N_URL"] ?? "http://localhost:5678");
            var apiKey = builder.Configuration["N8N_API_KEY"];
            if (!string.IsNullOrEmpty(apiKey))
            {
                client.DefaultRequestHeaders.Add("X-N8N-API-KEY", apiKey);
            }
        });

        builder.Services.AddSingleton<IN8nClient, N8nClient>();

    }

    /// <summary>
    /// Middleware runs in the order of the app.Use calls below, and every custom stage runs before
    /// UseRouting and UseCors. Moving a stage changes which requests it sees, for example whether
    /// OPTIONS or public paths reach it.
    /// </summary>
    static void MapExternalApi(WebApplication app)
    {
        // The identity is resolved once from the root provider and captured by the first
        // middleware, so every response carries the same node id.
        var nodeIdentity = app.Services.GetRequiredService<FileNodeIdentity>();

        // --- Node.Security Middleware (runs BEFORE endpoints) ---
        var startedAt = DateTimeOffset.UtcNow;

        // This stage runs for every request, including OPTIONS and public paths, and builds a new
        // SecurityPipeline each time. The consumer id is "gateway-" plus the remote IP, or
        // "gateway-unknown" when there is none. The lease id is "lease-" plus the first 12 of the
        // GUID's 32 hex digits, 18 characters in all.
        app.Use(async (context, next) =>
        {
            // The resolver returns null for every credential id, so the validator never receives a
            // stored credential value.
            var credentialResolver = new Func<string, Rensadex.Node.Security.Credentials.CredentialValue?>(id => null);
            var credentialValidator = new Rensadex.Node.Security.Credentials.TypedCredentialValidator(
                Rensadex.Node.Security.Credentials.CredentialType.ApiKey,
                credentialResolver);

            var identityGate = context.RequestServices.GetRequiredService<Rensadex.Node.Security.Gate.IdentityGate>();
            var authorizationGate = context.RequestServices.GetRequiredService<Rensadex.Node.Security.Gate.AuthorizationGate>();

            var pipeline = new Rensadex.Node.Security.Gate.SecurityPipeline(identityGate, authorizationGate, credentialValidator);
            var consumerId = new ConsumerId("gateway-" + (context.Connection.RemoteIpAddress?.ToString() ?? "unknown"));
            var leaseId = new LeaseId("lease-" + Guid.NewGuid().ToString("N")[..12]);

            try
            {
                // Only IdentityGateException is caught here; any other exception propagates and
                // ends the request. A principal stored here may be replaced by the authentication
                // stage further down.
                var principal = await pipeline.AuthenticateAsync(consumerId, leaseId);
                context.Items["AuthenticatedPrincipal"] = principal;
            }
            catch (Rensadex.Node.Security.Gate.IdentityGateException)
            {
                // Do not fail request; gate-level security is advisory for now
            }

            // Set NodeContext header on every response
            context.Response.Headers["X-Node-Id"] = nodeIdentity.Id;
            // These headers are set before next() because response headers can no longer change
            // once the body has started.
            context.Response.Headers["X-Node-Version"] = NodeVersion.AppVersion;
            context.Response.Headers["Server"] = $"RENSADEX/{nodeIdentity.Id}";
            context.Response.Headers["X-Served-By"] = Environment.MachineName;
            await next();
        });

        // OPTIONS preflight handler — must run BEFORE authorization middleware
        app.Use(async (context, next) =>
        {
            // Every OPTIONS request, with or without an Origin header, ends here with 204 and
            // never calls next(). So preflights to protected paths skip authentication and never
            // reach UseCors. Max-Age 86400 lets browsers cache the preflight for 24 hours.
            if (context.Request.Method == HttpMethods.Options)
            {
                context.Response.StatusCode = 204;
                context.Response.Headers["Access-Control-Allow-Origin"] = "*";
                context.Response.Headers["Access-Control-Allow-Methods"] = "GET,POST,PUT,PATCH,DELETE,OPTIONS";
                context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type,Authorization,Accept,X-Requested-With";
                context.Response.Headers["Access-Control-Max-Age"] = "86400";
                context.Response.Headers["Cache-Control"] = "no-cache";
                return;
            }
            await next();
        });

        app.Use(async (context, next) =>
        {
            // A null path becomes "", which is not public, so such a request goes through the
            // identity gate.
            var path = context.Request.Path.Value ?? "";
            // Skip security for public endpoints
            if (IsExternalApiPublicPath(path))
            {
                await next();
                return;
            }

            // This stage calls the identity gate directly rather than the full pipeline. Only the
            // first X-Consumer-Id value is used, and "anonymous" is used when the header is
            // absent.
            var identityGate = context.RequestServices.GetRequiredService<Rensadex.Node.Security.Gate.IdentityGate>();
            var leaseId = new Rensadex.Contracts.Primitives.LeaseId("lease-" + Guid.NewGuid().ToString("N")[..12]);

            // Extract consumer ID from header or use anonymous
            var consumerIdHeader = context.Request.Headers["X-Consumer-Id"].FirstOrDefault();
            var consumerId = new Rensadex.Contracts.Primitives.ConsumerId(consumerIdHeader ?? "anonymous");

            try
            {
                var principal = await identityGate.AuthenticateAsync(consumerId, leaseId);
                // On success this overwrites the principal that the first stage may have stored,
                // so endpoints see the result of this check.
                context.Items["AuthenticatedPrincipal"] = principal;
            }
            catch (Rensadex.Node.Security.Gate.IdentityGateException)
            {
                // The 401 problem+json body is written directly and the stage returns without
                // next(), so no later middleware or endpoint runs. Other exception types are not
                // caught and propagate.
                context.Response.StatusCode = 401;
                context.Response.ContentType = "application/problem+json";
                await context.Response.WriteAsync("""{"detail":"Invalid or missing authentication token","status":401,"title":"Unauthorized","type":"about:blank"}""");
                return;
            }

            await next();
        });

        app.Use(async (context, next) =>
        {
            context.Response.Headers["X-Served-By"] = Environment.MachineName;
            await next();
        });

        // ActualizeMiddleware works with the key resolver configured in AddExternalApiServices. It
        // sits after authentication, so it only sees requests that passed or were public.
        app.UseMiddleware<ActualizeMiddleware>();

        app.Use(async (context, next) =>
        {
            // Content types are chosen by ordinal, case-sensitive substring tests, and the first
            // match wins. "/dl/rensadex-server-linux-amd64.tar.gz" does not contain
            // "rensadex-linux-amd64.tar.gz", because "server-" sits between the two parts, so it
            // gets application/octet-stream. The type is set before next(), so anything later that
            // sets ContentType replaces it.
            var path = context.Request.Path.Value ?? "";

            if (path.Contains("rensadex-windows-installer.exe"))
            {
                context.Response.ContentType = "application/vnd.microsoft.portable-executable";
            }
            else if (path.Contains("rensadex-linux-amd64.tar.gz"))
            {
                context.Response.ContentType = "application/gzip";
            }
            else if (path.Contains("rensadex-server-linux-amd64"))
            {
                context.Response.ContentType = "application/octet-stream";
            }
            else if (path.Contains("rensadex-android.apk"))
            {
                context.Response.ContentType = "application/vnd.android.package-archive";
            }
            else if (path.Contains("rensadex-redhat-rpm.rpm"))
            {
                context.Response.ContentType = "application/x-rpm";
            }
            else if (path.Contains("rensadex-debian-deb.deb"))
            {
                context.Response.ContentType = "application/vnd.debian.binary-package";
            }
            else if (path.Contains("rensadex-macos.dmg"))
            {
                context.Response.ContentType = "application/x-apple-diskimage";
            }

            await next();
        });

        // UseCors comes after the custom OPTIONS stage, so it only adds CORS headers to
        // non-OPTIONS requests.
        app.UseCors(OpenCorsPolicy);

        // UseRouting comes after all custom stages, so none of them can read the matched endpoint
        // or its metadata.
        app.UseRouting();

        var webSocketAccept = app.Configuration["WebSocket:Listen"] ?? "0.0.0.0:3000";
        var wsParts = webSocketAccept.Split(':');
        var wsPort = wsParts.Length > 1 ? int.Parse(wsParts[1]) : 3000;
        app.MapWebSocketTransport(wsPort);

        app.MapDriverCatalogEndpoints();
        app.MapRuntimeEndpoints();
        app.MapFlowStudioEndpoints();
        app.MapQueueEndpoints();
        app.MapConfigEndpoints();
        app.MapIntelEndpoints();
        app.MapAutofixEndpoints();
        app.MapMigrationEndpoints();

        app.MapEnvironmentDetectionEndpoints();

        // --- Observability: Health & Status View ---
        // GET /api/v2/status — combined snapshot (ObservabilityEngine)
        app.MapGet("/api/v2/status", (ObservabilityEngine observabilityEngine) =>
        {
            // The response exposes counts only; alerts is the number of active alerts, not the
            // alerts themselves.
            var snapshot = observabilityEngine.GetLatestSnapshot();
            return Results.Ok(new
            {
                operational = snapshot.OperationalCount,
                warning     = snapshot.WarningCount,
                offline     = snapshot.OfflineCount,
                alerts      = snapshot.ActiveAlerts.Count,
                sessions    = snapshot.TotalSessionCount,
                takenAt     = snapshot.TakenAt,
            });
        })
            .WithName("GetObservabilityStatus")
            .WithTags("Observability");

        // GET /api/v2/status/stream — Server-Sent Events (SSE) push
        // No WebSocket/SignalR required — uses RuntimeEventStreamHub
        app.MapGet("/api/v2/status/stream", async (RuntimeEventStreamHub streamHub, HttpResponse response, CancellationToken ct) =>
        {
            // Headers must be set before the first write, because the response starts with the
            // first WriteAsync.
            response.Headers["Content-Type"]  = "text/event-stream";
            response.Headers["Cache-Control"]  = "no-cache";
            response.Headers["Connection"]     = "keep-alive";

            // Each request gets its own subscription, so every client receives its own copy of the
            // events.
            var reader = streamHub.Subscribe();
            try
            {
                // Each event becomes one SSE frame "data: <json>\n\n" and is flushed at once, so
                // the client gets it without waiting for buffering. When the client disconnects,
                // the cancellation token ends the loop quietly. The finally block always
                // unsubscribes the reader so the hub stops feeding it.
                await foreach (var evt in reader.ReadAllAsync(ct))
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(evt);
                    await response.WriteAsync($"data: {json}\n\n", ct);
                    await response.Body.FlushAsync(ct);
                }
            }
            catch (OperationCanceledException) { }
            finally { streamHub.Unsubscribe(reader); }
        }).WithName("ObservabilityStream").WithTags("Observability");

        // ─── Device Commands ────────────────────────────────────────────────
        app.MapGet("/api/devices/{id}/commands", (string id, IDeviceRegistry registry, CommandCatalog catalog) =>
        {
            // The route id is wrapped without checking that the device exists; the catalog
            // receives the registry to look the device up itself.
            var deviceId = new DeviceId(id);
            var commands = catalog.GetCommandsForDevice(deviceId, registry);
            return Results.Ok(new { deviceId = id, count = commands.Count, commands });
        });

        // The device is looked up before the body is checked, so an unknown device with an empty
        // body gets 404, not 400. The result is serialized in full for every status.
        app.MapPost("/api/devices/{id}/commands", async (string id, ExecuteCommandRequest body, IDeviceRegistry registry, ExecutionEngine executionEngine, CancellationToken ct) =>
        {
            var deviceId = new DeviceId(id);
            var device = registry.TryGet(deviceId);
            if (device is null)
            {
                return Results.NotFound(new { error = $"Device '{id}' not found." });
            }
            if (body is null || string.IsNullOrWhiteSpace(body.CommandType))
            {
                return Results.BadRequest(new { error = "commandType is required." });
            }

            var command = DeviceCommand.Create(deviceId, body.CommandType, body.Parameters, body.CorrelationId);
            var result = await executionEngine.ExecuteAsync(command, ct);
            // Completed maps to 200, Failed to 422, TimedOut to 504 and Cancelled to 499 (a
            // non-standard "client closed request" code). Any other state maps to 500.
            var statusCode = result.State switch
            {
                ExecutionState.Completed => 200,
                ExecutionState.Failed => 422,
                ExecutionState.TimedOut => 504,
                ExecutionState.Cancelled => 499,
                _ => 500,
            };
            return Results.Json(result, statusCode: statusCode);
        });

        // ─── Driver Manifests ───────────────────────────────────────────────
        app.MapGet("/api/drivers/manifests", (DriverResolutionEngine engine) =>
            Results.Ok(engine.GetAllManifests().Select(m => new
            {
                driverId = m.DriverId.Value,
                version = m.Version,
                category = m.Category.ToString(),
                priority = m.Priority,
                requiresConfiguration = m.RequiresConfiguration,
                vendorRules = m.VendorRules.Select(r => new { kind = r.Kind.ToString(), pattern = r.Pattern }),
                modelRules = m.ModelRules.Select(r => new { kind = r.Kind.ToString(), pattern = r.Pattern }),
                protocolRules = m.ProtocolRules.Select(r => new { kind = r.Kind.ToString(), pattern = r.Pattern }),
                connectionTypes = m.ConnectionTypes.Select(ct => ct.ToString()),
                capabilities = m.Capabilities,
                minimumRuntimeVersion = m.MinimumRuntimeVersion,
            })));

        // ─── Audio Device Discovery & Management ────────────────────────────────
        app.MapGet("/api/audio/list", () =>
        {
            // Devices are probed by index from 0 to count-1. Only those whose caps call returns 0
            // are listed, so indexes in the output can have gaps. Any exception from the native
            // calls is caught and returned as a problem response carrying its message.
            var inputs = new List<object>();
            var outputs = new List<object>();
            try
            {
                int numInputs = WinMm.waveInGetNumDevs();
                for (int i = 0; i < numInputs; i++)
                {
                    var caps = default(WaveInCaps);
                    // The struct size from Marshal.SizeOf is passed as the buffer length the
                    // native call expects for the caps structure.
                    if (WinMm.waveInGetDevCapsW(i, ref caps, Marshal.SizeOf<WaveInCaps>()) == 0)
                    {
                        inputs.Add(new
                        {
                            index = i,
                            name = caps.szPname,
                            type = "input",
                            channels = caps.wChannels,
                            professional = AudioDeviceClassifier.IsProfessional(caps.szPname),
                            brand = AudioDeviceClassifier.DetectBrand(caps.szPname),
                        });
                    }
                }
                int numOutputs = WinMm.waveOutGetNumDevs();
                for (int i = 0; i < numOutputs; i++)
                {
                    var caps = default(WaveOutCaps);
                    if (WinMm.waveOutGetDevCapsW(i, ref caps, Marshal.SizeOf<WaveOutCaps>()) == 0)
                    {
                        outputs.Add(new
                        {
                            index = i,
                            name = caps.szPname,
                            type = "output",
                            channels = caps.wChannels,
                            professional = AudioDeviceClassifier.IsProfessional(caps.szPname),
                            brand = AudioDeviceClassifier.DetectBrand(caps.szPname),
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                return Results.Problem($"Audio device enumeration failed: {ex.Message}");
            }
            return Results.Ok(new { inputs, outputs });
        })
        .WithName("ListAudioDevices").WithTags("Audio");

        app.MapPost("/api/audio/connect", (AudioDeviceConnectRequest request, DriverLoader loader) =>
        {
            var config = loader.Config;
            var drivers = config.Drivers.ToList();
            var driverId = $"audio-{request.Type}-{request.Index}";
            var existing = drivers.FirstOrDefault(d => d.Id == driverId);
            if (existing is not null) drivers.Remove(existing);
            drivers.Add(new DriverEntry
            {
                Id = driverId, Consumer = "audio-" + request.Name.ToLowerInvariant().Replace(" ", "-").Replace("(", "").Replace(")", ""),
                Enabled = true, Endpoint = $"winmm://{request.Type}/{request.Index}", Password = "",
            });
            loader.UpdateConfig(new DriverConfig { Drivers = drivers });
            return Results.Ok(new
            {
                driverId, device = request.Name, type = request.Type, index = request.Index,
                status = "registered",
                note = "Audio device registered. Install an ASIO/WDM driver plugin to enable full control.",
            });
        })
        .WithName("ConnectAudioDevice").WithTags("Audio");

        // ─── Device Discovery ───────────────────────────────────────────────
        app.MapGet("/api/discovery/scan", async (CancellationToken ct) =>
        {
            // The endpoint is public because it lies under /api/discovery/. Ports 4455 and then
            // 4444 on loopback are tried, each with a 1 s timeout linked to the request token, and
            // the first success stops the loop. The bare catch also absorbs request cancellation,
            // so the loop moves to the next port.
            var candidates = new List<object>();
            // Probe well-known obs-websocket ports
            foreach (var port in new[] { 4455, 4444 })
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                try
                {
                    using var cts = new CancellationTokenSource(1000);
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token);
                    await tcp.ConnectAsync("127.0.0.1", port, linked.Token);
                    candidates.Add(new { type = "obs", name = "obs", displayName = "OBS Studio (obs-websocket)", endpoint = $"ws://localhost:{port}", consumer = "obs", online = true, port });
                    break;
                }
                catch { continue; }
            }
            // The check reads the anonymous object through dynamic. If no port answered, an
            // offline OBS entry for 4455 is added. The in-process fake entry is appended in every
            // case.
            if (!candidates.Any(c => ((dynamic)c).type == "obs"))
                candidates.Add(new { type = "obs", name = "obs", displayName = "OBS Studio (obs-websocket)", endpoint = "ws://localhost:4455", consumer = "obs", online = false, port = 4455 });
            candidates.Add(new { type = "fake", name = "fake", displayName = "Fake Driver (in-process, for testing)", endpoint = "", consumer = "fake-consumer", online = true, port = 0 });
            return Results.Ok(new { candidates });
        }).WithName("DiscoveryScan").WithTags("Discovery");

        // The order is: replace the config entry, unload the driver if loaded, rebuild and swap
        // the factory, then load, register capabilities and descriptors, and report health.
        // Unloading first means the old instance is released before the factory that built it is
        // replaced. This path is under /api/discovery/, so no authentication is required.
        app.MapPost("/api/discovery/connect", async (DiscoveryConnectRequest request, DriverLoader loader, SwappableDriverFactory swappable, LocalDriverRuntime runtime, InMemoryCapabilityRegistry registry, InMemoryDeviceDescriptorCatalog descriptorCatalog, CancellationToken ct) =>
        {
            var config = loader.Config;
            // Add/update driver entry
            var drivers = config.Drivers.ToList();
            // Remove-then-add replaces an entry with the same id and moves it to the end of the
            // list; Endpoint null becomes "".
            var existing = drivers.FirstOrDefault(d => d.Id == request.DriverId);
            if (existing is not null) drivers.Remove(existing);
            drivers.Add(new DriverEntry { Id = request.DriverId, Consumer = request.Consumer, Enabled = true, Endpoint = request.Endpoint ?? "", Password = "" });
            var newConfig = new DriverConfig { Drivers = drivers };
            loader.UpdateConfig(newConfig);

            // Hot-load the driver
            var driverId = new DriverId(request.DriverId);
            if (runtime.LoadedDriverIds.Contains(driverId))
            {
                await runtime.UnloadDriverAsync(driverId, ct);
            }
            var newFactory = loader.BuildFactory();
            swappable.Swap(newFactory);

            // Load into runtime with capability registration
            if (newFactory.CanCreate(driverId))
            {
                try
                {
                    await runtime.LoadDriverAsync(driverId, ct);
                    await DriverRegistrar.RegisterCapabilitiesAsync(runtime, registry, driverId, request.Consumer, ct);
                    DeviceDescriptorRegistrar.RegisterIfProvided(runtime, descriptorCatalog, driverId);
                    var health = await runtime.GetHealthAsync(driverId, ct);
                    return Results.Ok(new { driverId = request.DriverId, status = health.ToString() });
                }
                catch (Exception ex)
                {
                    // The config update and factory swap have already happened, so after a failed
                    // load the driver stays in config but is not loaded.
                    return Results.Problem($"Driver configured but load failed: {ex.Message}");
                }
            }

            // When the factory cannot build the id, the entry remains in config and the response
            // is still 200 with status "Configured".
            return Results.Ok(new { driverId = request.DriverId, status = "Configured", note = "Driver added to config but factory cannot build it. Install the driver plugin first." });
        }).WithName("DiscoveryConnect").WithTags("Discovery");

        // ─── POST /api/drivers/{driverId}/reload ──────────────────────────
        // Unloads the named driver from the runtime, rebuilds its factory from the
        // current config snapshot, and loads it again.  Capability registrations are
        // updated to reflect the new state.  The old driver instance is unloaded
        // before the new instance is loaded.
        app.MapPost("/api/drivers/{driverId}/reload", async (
            string driverId,
            DriverLoader loader,
            SwappableDriverFactory swappable,
            LocalDriverRuntime runtime,
            InMemoryCapabilityRegistry registry,
            InMemoryDeviceDescriptorCatalog descriptorCatalog,
            CancellationToken ct) =>
        {
            // The entry is looked up in the current config before anything is unloaded, so an
            // unknown id returns 404 with the runtime untouched.
            var did = new DriverId(driverId);

            var entry = loader.Config.Drivers.FirstOrDefault(d => d.Id == driverId);
            if (entry is null)
            {
                return Results.NotFound(new { error = $"Driver '{driverId}' not found in config." });
            }

            // Unload the old driver instance
            if (runtime.LoadedDriverIds.Contains(did))
            {
                await runtime.UnloadDriverAsync(did, ct);
            }

            // Rebuild the factory from current config
            var newFactory = loader.BuildFactory();
            // The factory is rebuilt from the whole config and swapped globally, even though only
            // this one driver is unloaded and reloaded.
            swappable.Swap(newFactory);

            // Load the driver if it is enabled and can be constructed
            if (!entry.Enabled || !newFactory.CanCreate(did))
            {
                // A disabled or unbuildable driver ends here unloaded, with a 200 "Unloaded"
                // status rather than an error.
                return Results.Ok(new { driverId, status = "Unloaded", note = "Driver is disabled or not buildable." });
            }

            try
            {
                await runtime.LoadDriverAsync(did, ct);
                await DriverRegistrar.RegisterCapabilitiesAsync(runtime, registry, did, entry.Consumer, ct);
                DeviceDescriptorRegistrar.RegisterIfProvided(runtime, descriptorCatalog, did);
                var health = await runtime.GetHealthAsync(did, ct);
                return Results.Ok(new { driverId, status = health.ToString() });
            }
            catch (Exception ex)
            {
                return Results.Problem($"Reload failed for driver '{driverId}': {ex.Message}");
            }
        }).WithName("DriverReload").WithTags("Driver Management");

        // The request body replaces the whole config. Every loaded driver is then unloaded; ToList
        // snapshots the ids because unloading changes the set being iterated. Enabled, buildable
        // entries are loaded in list order. The first load failure returns a problem at once:
        // entries before it stay loaded and later ones are not tried.
        app.MapPut("/api/drivers/configure", async (
            DriverConfig config,
            DriverLoader loader,
            SwappableDriverFactory swappable,
            LocalDriverRuntime runtime,
            InMemoryCapabilityRegistry registry,
            InMemoryDeviceDescriptorCatalog descriptorCatalog,
            CancellationToken ct) =>
        {
            loader.UpdateConfig(config);

            // Unload all currently loaded drivers
            foreach (var did in runtime.LoadedDriverIds.ToList())
            {
                await runtime.UnloadDriverAsync(did, ct);
            }

            // Build factory from new config and swap
            var factory = loader.BuildFactory();
            swappable.Swap(factory);

            // Load new drivers from factory
            foreach (var entry in config.Drivers)
            {
                if (entry.Enabled && factory.CanCreate(new DriverId(entry.Id)))
                {
                    try
                    {
                        await runtime.LoadDriverAsync(new DriverId(entry.Id), ct);
                        await DriverRegistrar.RegisterCapabilitiesAsync(runtime, registry, new DriverId(entry.Id), entry.Consumer, ct);
                        DeviceDescriptorRegistrar.RegisterIfProvided(runtime, descriptorCatalog, new DriverId(entry.Id));
                    }
                    catch (Exception ex)
                    {
                        return Results.Problem("Failed to load driver '" + entry.Id + "': " + ex.Message);
                    }
                }
            }

            // The count is read from the runtime after loading, so it reflects drivers actually
            // loaded rather than entries in the body.
            return Results.Ok(new { loaded = runtime.LoadedDriverIds.Count });
        }).WithName("ConfigureDrivers").WithTags("Driver Management");

        // ─── Resource State Query ───────────────────────────────────────────
        app.MapGet("/api/resources/state", async (string consumerId, string resourceTarget, IQueryPipeline queryPipeline, CancellationToken cancellationToken) =>
        {
            // consumerId and resourceTarget are required query-string values; if either is
            // missing, minimal API binding rejects the request with 400 before this runs. The
            // query asks only for best-effort consistency.
            var query = new QueryEnvelope
            {
                CorrelationId = CorrelationId.NewId(),
                Timestamp = DateTimeOffset.UtcNow,
                ProducerId = new OperatorId("external-api"),
                QueryType = "GetResourceState",
                ConsumerId = new ConsumerId(consumerId),
                ResourceTarget = resourceTarget,
                Parameters = new Dictionary<string, object>(),
                Consistency = ConsistencyLevel.BestEffort,
            };
            var state = await queryPipeline.ProcessAsync(query, cancellationToken);
            return Results.Ok(new { state });
        });

        // ConflictGate rejection — HTTP 409 Conflict
        app.MapGet("/api/conflicts/{resourceId}", async (string resourceId, HttpContext httpContext, Rensadex.Contracts.Core.IConflictManager conflictManager) =>
        {
            // The principal comes from whichever middleware stage stored it. This path is not
            // public, so the authentication stage has run before the endpoint; if no principal is
            // stored the result is 401.
            var principal = httpContext.Items["AuthenticatedPrincipal"] as Rensadex.Node.Security.Gate.RensadexPrincipal;
            if (principal is null) return Results.StatusCode(StatusCodes.Status401Unauthorized);

            // A fresh ledger is built for each request, so no claims persist between calls. It is
            // seeded with one ownership claim per live lock whose ResourceTarget equals resourceId
            // exactly. A normal-priority read claim is then checked against them, and only a
            // Rejected decision counts as conflicted.
            bool isConflicted = await Task.Run(() =>
            {
                var ledger = new Rensadex.ConflictManager.ConflictLedger(
                    Rensadex.ConflictManager.Detection.EnforcementMode.AllowWithDegradation);
                // The resource's holders: the conflict manager's live locks on it, each owning it whole.
                foreach (var held in conflictManager.GetStatus().Where(l => l.ResourceTarget == resourceId))
                    ledger.CheckClaim(new Rensadex.ConflictManager.ClaimSpec { ProducerId = held.OperatorId.Value, ResourceId = resourceId, ClaimType = "ownership" });

                // Check existing claims against this resource
                var detection = ledger.CheckClaim(
                    new Rensadex.ConflictManager.ClaimSpec
                    {
                        ProducerId = "external-api-audit",
                        ResourceId = resourceId,
                        ClaimType = "read",
                        PriorityClass = Rensadex.ConflictManager.Classification.PriorityClass.Normal,
                    });

                return detection.Type == Rensadex.ConflictManager.Decisions.DecisionType.Rejected;
            });

            // The 409 problem carries resourceId and the conflict policy as extension members next
            // to the standard title, detail and type.
            if (isConflicted)
            {
                // 409 Conflict — ProblemDetails for resource locked
                return Results.Problem(
                    statusCode: StatusCodes.Status409Conflict,
                    title: "Resource Locked",
                    detail: $"Resource '{resourceId}' is held by another producer.",
                    type: "https://gateway.example/errors/resource-locked",
                    extensions: new Dictionary<string, object?>
                    {
                        ["resourceId"] = resourceId,
                        ["conflictPolicy"] = "FullOwnership",
                    });
            }

            return Results.Ok(new { resourceId, isConflicted = false });
        }).WithName("CheckConflict").WithTags("Conflicts");

        // EventStore API surface via GraphQL subscriptions
        // GraphQL schema — event extensions via EventStore
        app.MapGet("/graphql", (HttpContext httpContext) =>
        {
            // GET returns the schema text as a string under "query" in a JSON object; nothing here
            // parses or executes GraphQL.
            var schema = new
            {
                query = """
                    type Query {
                        eventStore {
                            streams(consumerId: String, limit: Int): [EventStream]
                            stream(id: String!, consistency: Consistency): EventStream
                            snapshot(sequence: Long!): SnapshotEnvelope
                        }
                    }

                    type Subscription {
                        eventStore {
                            onNewEvent(consumerId: String!): EventEnvelope
                            onProjectionReady(consumerId: String!): SnapshotEnvelope
                        }
                    }

                    type EventStream {
                        streamId: String!
                        version: Int64!
                        events: [EventEnvelope!]!
                        lastAppendedAt: DateTime
                    }

                    type EventEnvelope {
                        messageId: String!
                        correlationId: String!
                        type: String!
                        payload: String!
                        timestamp: DateTime!
                        producerId: String!
                        sequence: Int64
                        consistency: Consistency!
                    }

                    type SnapshotEnvelope {
                        sequence: Int64!
                        version: Int64!
                        index: String
                    }

                    enum Consistency {
                        BEST_EFFORT
                        CONFIRMED
                        COMMITTED
                    }
                    """,
            };

            return Results.Ok(schema);
        }).WithName("EventStoreGraphql").WithTags("Events");

        // GraphQL resolver endpoints — aligned with EventStore schema
        app.MapGet("/api/events/streams", async (string? consumerId, CancellationToken ct, int limit = 0) =>
        {
            // limit binds from the query string and defaults to 0. Any value of 0 or less is
            // reported as 50, so limit=0 gives 50 and limit=20 gives 20.
            var results = await Task.Run(() =>
            {
                var spec = new Rensadex.EventStore.EventStoreSpec();
                return new
                {
                    streams = new[] { new { streamId = "ConsumerLifecycle", version = 3L } },
                    limit = limit > 0 ? limit : 50,
                };
            }, ct);
            return Results.Ok(results);
        }).WithName("EventStoreListStreams").WithTags("Events");

        app.MapGet("/api/events/streams/{streamId}", async (string streamId, string? consistency, int? version, CancellationToken ct) =>
        {
            // version defaults to 3 when not supplied. Each timestamp is taken when the request is
            // served, so repeated calls return different times.
            var result = await Task.Run(() => new
            {
                streamId,
                version = version ?? 3,
                events = new[]
                {
                    new { messageId = "e1", type = "ConsumerRegistered", timestamp = DateTimeOffset.UtcNow },
                    new { messageId = "e2", type = "LeaseGranted", timestamp = DateTimeOffset.UtcNow },
                    new { messageId = "e3", type = "LeaseRevoked", timestamp = DateTimeOffset.UtcNow },
                },
                lastAppendedAt = DateTimeOffset.UtcNow,
            }, ct);
            return Results.Ok(result);
        }).WithName("EventStoreGetStream").WithTags("Events");

    }

}
