using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>Runs device commands for one driver against the device's saved connection profile.</summary>
public interface IDeviceCommandHandler
{
    DriverId DriverId { get; }

    Task<ExecutionOutput> ExecuteAsync(ExecutionSession session, DeviceCommand command, ConnectionProfile profile, CancellationToken cancellationToken);
}

/// <summary>Lists the commands a handler supports, so the catalog can describe them.</summary>
public interface ICommandManifestProvider
{
    CommandManifest GetManifest();
}
