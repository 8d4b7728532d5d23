/*
 * Checks health for one driver against a connection profile and returns the result asynchronously.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public interface IHealthProbe
{
    DriverId DriverId { get; }

    Task<HealthProbeResult> ProbeAsync(ConnectionProfile profile, CancellationToken cancellationToken);
}
