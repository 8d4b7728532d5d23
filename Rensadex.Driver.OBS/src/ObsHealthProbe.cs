using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.OBS;

/// <summary>Probes OBS by opening its WebSocket and timing the server's Hello.</summary>
public sealed class ObsHealthProbe : IHealthProbe
{
    public DriverId DriverId => ObsDriverManifest.DriverId;

    public async Task<HealthProbeResult> ProbeAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        try
        {
            var (_, latencyMs) = await ObsSessionCheck.RunAsync(profile, identify: false, cancellationToken).ConfigureAwait(false);
            return HealthProbeResult.Healthy(ProbeType.WebSocketPing, latencyMs, "obs-websocket answered with Hello.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return HealthProbeResult.Unreachable(ProbeType.WebSocketPing, ex.Message);
        }
    }
}
