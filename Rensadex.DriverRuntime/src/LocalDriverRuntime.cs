namespace Rensadex.DriverRuntime;

using System.Collections.Concurrent;

using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Integration;
using Rensadex.Contracts.Primitives;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// <see cref="IDriverRuntime"/> running drivers inside their host process. Talks to drivers only
/// through <see cref="IDriver"/>. It also keeps the catalog of drivers registered as live.
/// </summary>
public sealed class LocalDriverRuntime : ILocalDriverRuntime, IRegisteredDriverCatalog
{
    private readonly IDriverFactory _driverFactory;
    private readonly ILogger<LocalDriverRuntime> _logger;
    private readonly ConcurrentDictionary<DriverId, IDriver> _loadedDrivers = new();
    private readonly ConcurrentDictionary<string, DriverInstance> _instances = new();

    /// <summary>Drivers that <see cref="RunSnapshotAsync"/> loaded, and that it may therefore unload again.</summary>
    private readonly ConcurrentDictionary<DriverId, bool> _loadedForInstances = new();

    private RegisteredDriverRuntime _registered = new("none", null, []);
    private long _revision;

    public LocalDriverRuntime(IDriverFactory driverFactory, ILogger<LocalDriverRuntime>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(driverFactory);
        _driverFactory = driverFactory;
        _logger = logger ?? NullLogger<LocalDriverRuntime>.Instance;
    }

    /// <summary>
    /// Returns a snapshot array, so callers can enumerate it while drivers are loaded or unloaded
    /// concurrently.
    /// </summary>
    public IReadOnlyCollection<DriverId> LoadedDriverIds => _loadedDrivers.Keys.ToArray();

    public IDriverFactory DriverFactory => _driverFactory;

    /// <summary>Counts the loads, unloads and registrations this runtime has made.</summary>
    public long Revision => Interlocked.Read(ref _revision);

    public RegisteredDriverRuntime GetRuntime() => _registered;

    public void Register(IReadOnlyList<RegisteredDriver> drivers, string catalogRef)
    {
        var revision = Interlocked.Increment(ref _revision);
        _registered = new RegisteredDriverRuntime($"{catalogRef}#{revision}", catalogRef, drivers);
    }

    public async Task<IDriver> LoadDriverAsync(DriverId driverId, CancellationToken cancellationToken)
    {
        // This check is only a fast path; two concurrent loads can both pass it, and TryAdd below
        // is the real guard against duplicates.
        if (_loadedDrivers.ContainsKey(driverId))
        {
            throw new InvalidOperationException($"Driver '{driverId}' is already loaded.");
        }

        if (!_driverFactory.CanCreate(driverId))
        {
            throw new KeyNotFoundException(
                $"Driver '{driverId}' is not known to this runtime's driver factory.");
        }

        _logger.LogInformation("Loading driver {DriverId}", driverId);

        (IDriver driver, IDriverContext context) =
            await _driverFactory.CreateAsync(driverId, cancellationToken).ConfigureAwait(false);
        // If initialisation fails the driver is never added to the map, so a later load can retry;
        // the failed instance is shut down, so what it acquired is released, and its error is the one thrown.
        try
        {
            await driver.InitializeAsync(context, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Driver {DriverId} failed to initialize", driverId);
            await driver.ShutdownAsync(CancellationToken.None).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
            throw;
        }

        // A concurrent LoadDriverAsync for the same driver may have won the race while this one was
        // initialising; the driver it created is the duplicate and is shut down rather than leaked.
        if (!_loadedDrivers.TryAdd(driverId, driver))
        {
            // If this shutdown throws, its exception replaces the already-loaded error, and the
            // duplicate is still never registered.
            await driver.ShutdownAsync(cancellationToken).ConfigureAwait(false);

            throw new InvalidOperationException($"Driver '{driverId}' is already loaded.");
        }

        Interlocked.Increment(ref _revision);
        _logger.LogInformation("Driver {DriverId} loaded, state {DriverState}", driverId, driver.State);

        return driver;
    }

    public Task<DriverState> GetHealthAsync(DriverId driverId, CancellationToken cancellationToken)
    {
        // Reads State synchronously; an unloaded id throws KeyNotFoundException instead of
        // returning a faulted task.
        return Task.FromResult(GetLoadedDriver(driverId).State);
    }

    public IDriver GetDriver(DriverId driverId)
    {
        return GetLoadedDriver(driverId);
    }

    public async Task UnloadDriverAsync(DriverId driverId, CancellationToken cancellationToken)
    {
        // The driver is removed before shutdown, so even if ShutdownAsync throws it is no longer
        // listed as loaded and cannot be unloaded twice.
        if (!_loadedDrivers.TryRemove(driverId, out IDriver? driver))
        {
            throw new KeyNotFoundException($"Driver '{driverId}' is not loaded.");
        }

        Interlocked.Increment(ref _revision);
        _logger.LogInformation("Unloading driver {DriverId}", driverId);

        try
        {
            await driver.ShutdownAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Driver {DriverId} failed to shut down cleanly", driverId);
            throw;
        }

        _logger.LogInformation("Driver {DriverId} unloaded", driverId);
    }

    /// <summary>The state of every loaded driver, by driver id.</summary>
    public IReadOnlyDictionary<string, DriverState> GetDriverSessionSnapshots() =>
        _loadedDrivers.ToDictionary(entry => entry.Key.Value, entry => entry.Value.State);

    /// <summary>
    /// Runs the driver of the given type and provider (the driver "type-provider", or "type" when
    /// there is no provider): loads it unless it is loaded already, and records an instance of it.
    /// </summary>
    public async Task<DriverInstance> RunSnapshotAsync(string driverType, string provider, string loadType, string? connectionTarget, CancellationToken cancellationToken)
    {
        var driverId = new DriverId(string.IsNullOrWhiteSpace(provider) ? driverType : $"{driverType}-{provider}");
        if (!_loadedDrivers.ContainsKey(driverId))
        {
            await LoadDriverAsync(driverId, cancellationToken).ConfigureAwait(false);
            _loadedForInstances[driverId] = true;
        }

        var instance = new DriverInstance(Guid.NewGuid().ToString("N")[..12], driverId, driverType, provider ?? string.Empty,
            loadType, connectionTarget, DateTimeOffset.UtcNow, _loadedDrivers[driverId].State);
        _instances[instance.InstanceId] = instance;
        return instance;
    }

    /// <summary>The recorded instances, oldest first, each with its driver's current state.</summary>
    public Task<IReadOnlyList<DriverInstance>> GetCurrentDriverStateAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<DriverInstance>>(_instances.Values.OrderBy(i => i.LoadedAt)
            .Select(i => i with { State = _loadedDrivers.TryGetValue(i.DriverId, out var driver) ? driver.State : DriverState.Stopped })
            .ToList());

    /// <summary>Forgets one instance; false when there is none with that id. Its driver stays loaded.</summary>
    public bool UnloadInstance(string instanceId) => _instances.TryRemove(instanceId, out _);

    /// <summary>Unloads the drivers loaded for instances that no instance uses any more.</summary>
    public async Task CloseIfNoWorkAsync(CancellationToken cancellationToken)
    {
        foreach (var driverId in _loadedForInstances.Keys.Where(id => _instances.Values.All(i => i.DriverId != id)).ToList())
        {
            _loadedForInstances.TryRemove(driverId, out _);
            if (_loadedDrivers.ContainsKey(driverId))
                await UnloadDriverAsync(driverId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Forgets every instance and unloads the drivers that were loaded for them.</summary>
    public Task UnloadSnapshotAsync(CancellationToken cancellationToken)
    {
        _instances.Clear();
        return CloseIfNoWorkAsync(cancellationToken);
    }

    private IDriver GetLoadedDriver(DriverId driverId)
    {
        if (!_loadedDrivers.TryGetValue(driverId, out IDriver? driver))
        {
            throw new KeyNotFoundException($"Driver '{driverId}' is not loaded.");
        }

        return driver;
    }
}
