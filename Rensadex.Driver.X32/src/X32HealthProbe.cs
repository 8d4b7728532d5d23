using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.X32;

/// <summary>Probes an X32 by timing an "/info" round trip.</summary>
public sealed class X32HealthProbe : IHealthProbe
{
    public DriverId DriverId => X32DriverManifest.DriverId;

    public async Task<HealthProbeResult> ProbeAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        // Cancellation propagates, so a cancelled probe is never reported as an unreachable mixer.
        // Every other failure becomes Unreachable, and the 2 s reply timeout gets its own message.
        try
        {
            var (_, latencyMs) = await X32OscQuery.InfoAsync(profile, cancellationToken).ConfigureAwait(false);
            return HealthProbeResult.Healthy(ProbeType.UdpQuery, latencyMs, "The mixer answered /info.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return HealthProbeResult.Unreachable(ProbeType.UdpQuery, ex is TimeoutException ? "No /info answer from the mixer." : ex.Message);
        }
    }
}
