using System.Net;
using System.Net.Sockets;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Commands;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.Driver.Fake;
using Rensadex.Driver.OBS;
using Rensadex.Driver.REAPER;
using Rensadex.Driver.X32;
using Rensadex.DeviceRegistry;
using Rensadex.DriverRuntime;
using Rensadex.Transport.OSC;
using Rensadex.Node.Security.Credentials;
using Rensadex.Transport.WebSocket;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Creates a real driver from a <see cref="DriverEntry"/> — no session chaining.
/// The driver owns its transport from the moment the factory returns.
/// </summary>
public sealed class DriverLoader : IDriverLoader
{
    public DriverConfig Config { get; private set; }

    private readonly ICredentialStore _credentialStore;
    private readonly List<Func<DriverConfig, Task>> _watchers = [];

    /// <summary>
    /// Serializes reading and writing rensadex-drivers.json, so a config loaded at start cannot
    /// undo an update made meanwhile (the test driver's entry is added from a background task).
    /// </summary>
    private readonly object _fileLock = new();

    public DriverLoader(ICredentialStore credentialStore)
    {
        _credentialStore = credentialStore;
        Config = DriverConfig.Load();
    }

    /// <summary>
    /// Builds a <see cref="DelegateDriverFactory"/> directly — no session-based setup needed.
    /// The driver creates its own transport and starts during <c>factory.CreateAsync()</c>.
    /// </summary>
    public DelegateDriverFactory BuildFactory()
    {
        var driverFactories = new Dictionary<DriverId, Func<CancellationToken, Task<(IDriver, IDriverContext)>>>();

        foreach (var entry in Config.Drivers)
        {
            if (!entry.Enabled) continue;

            var captured  = entry;
            var driverId  = new DriverId(captured.Id);

            Func<CancellationToken, Task<(IDriver, IDriverContext)>> factory = captured.Id switch
            {
                "obs-websocket" => ct => CreateObsDriverAsync(captured, _credentialStore, ct),
                "reaper-osc"    => ct => CreateReaperDriverAsync(captured, ct),
                "x32-osc"       => ct => CreateX32DriverAsync(captured, ct),
                "fake"          => ct => CreateFakeDriverAsync(captured, ct),
                _               => throw new InvalidOperationException(
                                       $"Unknown driver id '{captured.Id}' in rensadex-drivers.json.")
            };

            driverFactories[driverId] = factory;
        }

        return new DelegateDriverFactory(driverFactories);
    }

    public void UpdateConfig(DriverConfig config)
    {
        lock (_fileLock)
        {
            config.Revision = Config.Revision + 1;
            config.OrganizationId ??= Config.OrganizationId;
            Config = config;
            Config.Save();
        }
        _ = NotifyWatchersAsync();
    }

    /// <summary>
    /// On first run, when the working directory has no rensadex-drivers.json, writes it from the
    /// devices.json shipped next to the program, or empty when that is missing too.
    /// </summary>
    public Task EnsureBootstrapAsync()
    {
        lock (_fileLock)
        {
            var configFile = Path.GetFullPath("rensadex-drivers.json");
            var shipped = Path.Combine(AppContext.BaseDirectory, "devices.json");
            if (!File.Exists(configFile))
                File.WriteAllText(configFile, File.Exists(shipped) ? File.ReadAllText(shipped) : "{ \"drivers\": [] }");
        }
        return Task.CompletedTask;
    }

    /// <summary>Reads rensadex-drivers.json again.</summary>
    public Task LoadAsync(CancellationToken cancellationToken = default)
    {
        lock (_fileLock)
            Config = DriverConfig.Load();
        return Task.CompletedTask;
    }

    /// <summary>Reads rensadex-drivers.json again and tells the watchers.</summary>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        await LoadAsync(cancellationToken);
        await NotifyWatchersAsync();
    }

    /// <summary>Calls <paramref name="onChange"/> with the config now and after every reload or update.</summary>
    public async Task WatchAsync(Func<DriverConfig, Task> onChange)
    {
        lock (_watchers) _watchers.Add(onChange);
        await onChange(Config);
    }

    /// <summary>
    /// Loads every enabled driver of the config that the runtime has not loaded, and registers the
    /// enabled drivers it then runs, against the command catalog, as the runtime's live drivers.
    /// A driver that fails to load (its device is not answering) is left out.
    /// </summary>
    public async Task<IReadOnlyList<RegisteredDriver>> LiveLoadAsync(
        ILocalDriverRuntime runtime, ICommandCatalog catalog, IRegisteredDriverCatalog driverCatalog, CancellationToken cancellationToken)
    {
        (runtime.DriverFactory as SwappableDriverFactory)?.Swap(BuildFactory());
        foreach (var entry in Config.Drivers.Where(d => d.Enabled))
        {
            var driverId = new DriverId(entry.Id);
            if (runtime.LoadedDriverIds.Contains(driverId) || !runtime.DriverFactory.CanCreate(driverId)) continue;
            try
            {
                await runtime.LoadDriverAsync(driverId, cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        var live = Config.Drivers
            .Where(d => d.Enabled && runtime.LoadedDriverIds.Contains(new DriverId(d.Id)))
            .Select(d => new RegisteredDriver(new DriverId(d.Id), d.Consumer, d.Endpoint, d.Enabled))
            .ToList();
        driverCatalog.Register(live, catalog.CatalogRef);
        return live;
    }

    private async Task NotifyWatchersAsync()
    {
        Func<DriverConfig, Task>[] watchers;
        lock (_watchers) watchers = [.. _watchers];
        foreach (var watcher in watchers)
            await watcher(Config);
    }

    // ── Drivers by type and provider ──────────────────────────────────────────

    /// <summary>The drivers <see cref="BuildFactory"/> can build, as type, provider and load type.</summary>
    private static readonly IReadOnlyList<LayeredDriverEntry> _layeredDrivers =
    [
        new("obs", "websocket", "tcp"),
        new("reaper", "osc", "udp"),
        new("x32", "osc", "udp"),
        new("fake", string.Empty, "in-process")
    ];

    private readonly List<LayeredDriverEntry> _recent = [];

    /// <summary>The drivers last configured through <see cref="LoadAndConnectAsync"/>, most recent first, one per driver.</summary>
    public IReadOnlyList<LayeredDriverEntry> RecentDrivers
    {
        get { lock (_recent) return [.. _recent]; }
    }

    public IReadOnlyList<LayeredDriverEntry> DiscoverLayeredDrivers() => _layeredDrivers;

    /// <summary>The recent driver with the instance type ("type-provider"), or null.</summary>
    public LayeredDriverEntry? GetByInstanceType(string instanceType) =>
        RecentDrivers.FirstOrDefault(e => string.Equals(e.InstanceType, instanceType, StringComparison.OrdinalIgnoreCase));

    /// <summary>Splits "type-provider" at its first '-'; false unless both parts are there.</summary>
    public static bool TryParseInstanceType(string instanceType, out string driverType, out string provider)
    {
        var parts = (instanceType ?? string.Empty).Split('-', 2, StringSplitOptions.TrimEntries);
        (driverType, provider) = parts is [{ Length: > 0 } type, { Length: > 0 } name] ? (type, name) : (string.Empty, string.Empty);
        return driverType.Length > 0;
    }

    /// <summary>Each buildable driver with the manifest its driver package ships, if it ships one.</summary>
    public IReadOnlyList<DriverManifestInfo> DiscoverDriverManifests() => _layeredDrivers.Select(entry =>
    {
        IDriverManifestProvider? provider = entry.InstanceType switch
        {
            "obs-websocket" => new ObsDriverManifest(),
            "reaper-osc"    => new ReaperDriverManifest(),
            "x32-osc"       => new X32DriverManifest(),
            _               => null
        };
        var manifest = provider?.GetManifest();
        return new DriverManifestInfo(entry.DriverType, entry.Provider, manifest?.Priority ?? 0, manifest is not null);
    }).ToList();

    /// <summary>
    /// Configures the driver "type-provider" (for no provider or "default", the first of the type)
    /// to connect to the target (keeping its consumer and password, or taking the type as
    /// consumer) and remembers it among the recent drivers; the driver loads when the factory is
    /// next built. The connection type, when known, is the more exact load type. The node's
    /// drivers are built in, so no driver binary is read.
    /// </summary>
    public Task<DriverConfig> LoadAndConnectAsync(string driverType, string provider, string loadType, string? driverBinaryPath,
        string? connectionTarget, string? connectionType, CancellationToken cancellationToken)
    {
        var layered = _layeredDrivers.FirstOrDefault(e => e.DriverType == driverType && (e.Provider == provider || string.IsNullOrEmpty(provider) || provider == "default"))
            ?? throw new InvalidOperationException($"No driver '{driverType}-{provider}' is built into this node.");
        var existing = Config.Drivers.FirstOrDefault(d => d.Id == layered.InstanceType);
        var endpoint = connectionTarget is null ? existing?.Endpoint ?? string.Empty
            : layered.InstanceType == "obs-websocket" && !connectionTarget.Contains("://") ? $"ws://{connectionTarget}"
            : connectionTarget;
        var drivers = Config.Drivers.Where(d => d.Id != layered.InstanceType).ToList();
        drivers.Add(new DriverEntry
        {
            Id       = layered.InstanceType,
            Consumer = existing?.Consumer ?? driverType,
            Enabled  = true,
            Endpoint = endpoint,
            Password = existing?.Password ?? string.Empty
        });
        UpdateConfig(new DriverConfig { Drivers = drivers });

        var used = layered with { LoadType = string.IsNullOrWhiteSpace(connectionType) ? loadType : connectionType };
        lock (_recent)
        {
            _recent.RemoveAll(e => e.InstanceType == used.InstanceType);
            _recent.Insert(0, used);
            if (_recent.Count > 10) _recent.RemoveAt(10);
        }

        return Task.FromResult(new DriverConfig
        {
            Drivers = drivers, DriverType = driverType, Provider = layered.Provider, LoadType = used.LoadType, ConnectionTarget = endpoint
        });
    }

    // ── Factory helpers ───────────────────────────────────────────────────────

    private static async Task<(IDriver Driver, IDriverContext Context)> CreateObsDriverAsync(DriverEntry entry, ICredentialStore credentialStore, CancellationToken ct)
    {
        var endpoint = string.IsNullOrWhiteSpace(entry.Endpoint)
            ? "ws://localhost:4455"
            : entry.Endpoint;

        var transport = new WebSocketTransport(new Uri(endpoint));
        await transport.ConnectAsync(ct);

        try
        {
            var password = await CredentialResolver.ResolveAsync(credentialStore, entry.Password, ct) ?? string.Empty;
            await ObsHandshake.PerformAsync(transport, password, ct);
        }
        catch
        {
            await transport.DisposeAsync();
            throw;
        }

        var driver  = new ObsWebSocketDriver();
        var context = new SimpleDriverContext(transport);
        return (driver, context);
    }

    /// <summary>An endpoint's host as an IPv4 address: a numeric one as written, a host name looked up.</summary>
    private static IPAddress ResolveHost(string host) =>
        host == "localhost" ? IPAddress.Loopback
        : IPAddress.TryParse(host, out var address) ? address
        : Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);

    private static Task<(IDriver Driver, IDriverContext Context)> CreateReaperDriverAsync(DriverEntry entry, CancellationToken ct)
    {
        var parts = (string.IsNullOrWhiteSpace(entry.Endpoint) ? "localhost:8000" : entry.Endpoint).Split(':');
        var host  = parts.Length > 0 ? parts[0] : "localhost";
        var port  = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 8000;

        var transport = new OscUdpTransport(new IPEndPoint(ResolveHost(host), port), 9000);
        transport.ConnectAsync(ct).GetAwaiter().GetResult();

        var driver  = new ReaperOscDriver();
        var context = new SimpleDriverContext(transport);
        return Task.FromResult((Driver: (IDriver)driver, Context: (IDriverContext)context));
    }

    private static Task<(IDriver Driver, IDriverContext Context)> CreateX32DriverAsync(DriverEntry entry, CancellationToken ct)
    {
        var parts = (string.IsNullOrWhiteSpace(entry.Endpoint) ? "192.168.0.64:10023" : entry.Endpoint).Split(':');
        var host  = parts.Length > 0 ? parts[0] : "192.168.0.64";
        var port  = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 10023;

        var transport = new OscUdpTransport(new IPEndPoint(ResolveHost(host), port), 10024);
        transport.ConnectAsync(ct).GetAwaiter().GetResult();

        var driver  = new X32OscDriver();
        var context = new SimpleDriverContext(transport);
        return Task.FromResult((Driver: (IDriver)driver, Context: (IDriverContext)context));
    }

    private static Task<(IDriver Driver, IDriverContext Context)> CreateFakeDriverAsync(DriverEntry entry, CancellationToken cancellationToken)
    {
        var driverId  = new DriverId(entry.Id);
        var driver    = new FakeDriver(driverId);
        // FakeDriver doesn't use the transport — a null context is fine since it
        // never touches ctx.Transport.
        var context   = new NullDriverContext();
        return Task.FromResult((Driver: (IDriver)driver, Context: (IDriverContext)context));
    }
}

/// <summary>A driver by type and provider; its instance type "type-provider" (or "type") is its driver id.</summary>
public sealed record LayeredDriverEntry(string DriverType, string Provider, string LoadType)
{
    public string InstanceType => Provider.Length == 0 ? DriverType : $"{DriverType}-{Provider}";

    public override string ToString() => $"{InstanceType} ({LoadType})";
}

/// <summary>A buildable driver and whether its package ships a manifest (with the manifest's priority).</summary>
public sealed record DriverManifestInfo(string DriverName, string Provider, int Priority, bool HasManifest);

// ── Minimal driver context ──────────────────────────────────────────────────

/// <summary>Minimal IDriverContext wrapping a transport — no session state or endpoint normalisation.</summary>
internal sealed class SimpleDriverContext(Rensadex.Contracts.Transports.ITransport transport) : Rensadex.Contracts.Drivers.IDriverContext
{
    public Rensadex.Contracts.Transports.ITransport Transport { get; } = transport;
}

// ── Null driver context ─────────────────────────────────────────────────────

/// <summary>
/// Null-object <see cref="IDriverContext"/> for drivers that do not use a transport
/// (FakeDriver). Throws on any transport access so nobody accidentally
/// relies on it via the base interface.
/// </summary>
internal sealed class NullDriverContext : Rensadex.Contracts.Drivers.IDriverContext
{
    /// <summary>Always throws.</summary>
    public Rensadex.Contracts.Transports.ITransport Transport => throw new InvalidOperationException(
        "This driver does not use a transport (FakeDriver/NullDriverContext).");
}
