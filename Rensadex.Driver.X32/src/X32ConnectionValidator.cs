using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.X32;

/// <summary>Validates an X32 profile by asking the mixer for "/info" and reading its model and firmware.</summary>
public sealed class X32ConnectionValidator : IConnectionValidator
{
    public DriverId DriverId => X32DriverManifest.DriverId;

    public async Task<ConnectionValidationResult> ValidateAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        try
        {
            var (info, latencyMs) = await X32OscQuery.InfoAsync(profile, cancellationToken).ConfigureAwait(false);
            // "/info" answers: server version, server name, console model, console firmware.
            return ConnectionValidationResult.Success(latencyMs,
                firmware: info.Arguments.ElementAtOrDefault(3) as string,
                protocol: "OSC",
                model: info.Arguments.ElementAtOrDefault(2) as string);
        }
        catch (TimeoutException)
        {
            return ConnectionValidationResult.Failure("The mixer did not answer /info; check its address.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ConnectionValidationResult.Failure($"Cannot reach the mixer: {ex.Message}");
        }
    }
}
