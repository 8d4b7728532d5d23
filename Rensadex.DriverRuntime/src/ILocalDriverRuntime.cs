namespace Rensadex.DriverRuntime;

using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Integration;
using Rensadex.Contracts.Primitives;

/// <summary>
/// The in-process driver runtime: <see cref="IDriverRuntime"/> plus the loaded drivers and the
/// factory that creates them.
/// </summary>
public interface ILocalDriverRuntime : IDriverRuntime
{
    IReadOnlyCollection<DriverId> LoadedDriverIds { get; }

    IDriver GetDriver(DriverId driverId);

    IDriverFactory DriverFactory { get; }
}
