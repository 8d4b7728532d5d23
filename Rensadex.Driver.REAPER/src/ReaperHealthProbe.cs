using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.REAPER;

/// <summary>Probes REAPER by timing an OSC feedback round trip.</summary>
public sealed class ReaperHealthProbe : IHealthProbe
{
    public DriverId DriverId => ReaperDriverManifest.DriverId;

    public async Task<HealthProbeResult> ProbeAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        try
        {
            var latencyMs = await ReaperOscQuery.RoundTripAsync(profile, cancellationToken).ConfigureAwait(false);
            return HealthProbeResult.Healthy(ProbeType.UdpQuery, latencyMs, "REAPER answered with OSC feedback.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return HealthProbeResult.Unreachable(ProbeType.UdpQuery, ex is TimeoutException ? "No OSC feedback from REAPER." : ex.Message);
        }
    }
}
