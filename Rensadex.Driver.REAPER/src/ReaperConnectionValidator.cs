using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.REAPER;

/// <summary>Validates a REAPER profile by asking its OSC control surface for feedback.</summary>
public sealed class ReaperConnectionValidator : IConnectionValidator
{
    public DriverId DriverId => ReaperDriverManifest.DriverId;

    public async Task<ConnectionValidationResult> ValidateAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        try
        {
            var latencyMs = await ReaperOscQuery.RoundTripAsync(profile, cancellationToken).ConfigureAwait(false);
            return ConnectionValidationResult.Success(latencyMs, protocol: "OSC", model: "REAPER");
        }
        catch (TimeoutException)
        {
            return ConnectionValidationResult.Failure("REAPER sent no OSC feedback; check its control surface ports.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ConnectionValidationResult.Failure($"Cannot reach REAPER: {ex.Message}");
        }
    }
}
