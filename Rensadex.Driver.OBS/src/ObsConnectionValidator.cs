using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.OBS;

/// <summary>
/// Validates an OBS profile by completing the obs-websocket handshake with its host, port and
/// password.
/// </summary>
public sealed class ObsConnectionValidator : IConnectionValidator
{
    public DriverId DriverId => ObsDriverManifest.DriverId;

    public async Task<ConnectionValidationResult> ValidateAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        try
        {
            var (hello, latencyMs) = await ObsSessionCheck.RunAsync(profile, identify: true, cancellationToken).ConfigureAwait(false);
            return ConnectionValidationResult.Success(latencyMs,
                firmware: hello["obsWebSocketVersion"]?.ToString(),
                protocol: $"obs-websocket rpc {hello["rpcVersion"]}",
                model: "OBS Studio");
        }
        catch (TimeoutException)
        {
            return ConnectionValidationResult.Failure("OBS did not complete the handshake; check the password.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ConnectionValidationResult.Failure($"Cannot reach OBS: {ex.Message}");
        }
    }
}
