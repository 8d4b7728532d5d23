using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.Fake;

/// <summary>The fake driver runs in process, so it is always reachable.</summary>
public sealed class FakeHealthProbe : IHealthProbe
{
    public DriverId DriverId { get; } = new("fake");

    public Task<HealthProbeResult> ProbeAsync(ConnectionProfile profile, CancellationToken cancellationToken) =>
        Task.FromResult(HealthProbeResult.Healthy(ProbeType.Synthetic, 0, "In-process fake driver."));
}
