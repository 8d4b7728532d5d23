namespace Rensadex.DriverRuntime;

using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Integration;
using Rensadex.Contracts.Primitives;

/// <summary>
/// The surface of a <see cref="LocalDriverRuntime"/> beyond <see cref="IDriverRuntime"/>: the
/// loaded drivers themselves.
/// </summary>
public interface ILocalDriverRuntime : IDriverRuntime
{
    IReadOnlyCollection<DriverId> LoadedDriverIds { get; }

    IDriver GetDriver(DriverId driverId);
}
