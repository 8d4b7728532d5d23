/*
 * Loads, health-checks and unloads drivers by id. Loading yields the IDriver instance, and health
 * is reported as a DriverState.
 */
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Integration;

public interface IDriverRuntime
{
    Task<IDriver> LoadDriverAsync(DriverId driverId, CancellationToken cancellationToken);

    Task<DriverState> GetHealthAsync(DriverId driverId, CancellationToken cancellationToken);

    Task UnloadDriverAsync(DriverId driverId, CancellationToken cancellationToken);
}
