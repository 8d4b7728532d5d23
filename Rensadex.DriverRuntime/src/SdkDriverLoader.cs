namespace Rensadex.DriverRuntime;

using Rensadex.Contracts.Primitives;

/// <summary>
/// <see cref="IDriverLoader"/> over a <see cref="LocalDriverRuntime"/>: loads the drivers it is
/// given that the runtime has not loaded yet.
/// </summary>
public sealed class SdkDriverLoader(LocalDriverRuntime runtime, params IEnumerable<DriverId> driverIds) : IDriverLoader
{
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        foreach (var driverId in driverIds.Except(runtime.LoadedDriverIds))
            await runtime.LoadDriverAsync(driverId, cancellationToken).ConfigureAwait(false);
    }
}
