namespace Rensadex.DriverRuntime;

using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Primitives;

/// <summary>
/// Source of drivers for a <see cref="LocalDriverRuntime"/>. It only constructs a driver and knows
/// nothing beyond the driver's identity.
/// </summary>
public interface IDriverFactory
{
    /// <summary>True if this factory knows how to create the driver identified by driverId.</summary>
    public bool CanCreate(DriverId driverId);

    /// <summary>
    /// Creates the driver and its initial context. The runtime initialises the driver against that context.
    /// </summary>
    public Task<(IDriver Driver, IDriverContext Context)> CreateAsync(
        DriverId driverId,
        CancellationToken cancellationToken);
}
