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
        // the failed instance is not shut down here.
        try
        {
            await driver.InitializeAsync(context, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Driver {DriverId} failed to initialize", driverId);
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

    private IDriver GetLoadedDriver(DriverId driverId)
    {
        if (!_loadedDrivers.TryGetValue(driverId, out IDriver? driver))
        {
            throw new KeyNotFoundException($"Driver '{driverId}' is not loaded.");
        }

        return driver;
    }
}
