namespace Rensadex.DriverRuntime;

using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Primitives;

/// <summary>
/// <see cref="IDriverFactory"/> built from an explicit map of driver identity to a creation factory.
/// Takes ownership of the factories dictionary without copying: mutating the dictionary after passing
/// it in is undefined.
/// </summary>
public sealed class DelegateDriverFactory : IDriverFactory
{
    private readonly IReadOnlyDictionary<DriverId, Func<CancellationToken, Task<(IDriver, IDriverContext)>>> _factories;

    public DelegateDriverFactory(
        IReadOnlyDictionary<DriverId, Func<CancellationToken, Task<(IDriver, IDriverContext)>>> factories)
    {
        ArgumentNullException.ThrowIfNull(factories);
        _factories = factories;
    }

    public bool CanCreate(DriverId driverId) => _factories.ContainsKey(driverId);

    public Task<(IDriver, IDriverContext)> CreateAsync(DriverId driverId, CancellationToken cancellationToken)
    {
        // An unmapped id throws here rather than returning a failed task, so the caller sees the
        // exception synchronously; LocalDriverRuntime checks CanCreate first and normally never
        // reaches this.
        if (!_factories.TryGetValue(driverId, out Func<CancellationToken, Task<(IDriver, IDriverContext)>>? factory))
        {
            throw new KeyNotFoundException(
                $"No driver factory is registered for driver '{driverId}'.");
        }

        // The returned task is passed through unawaited, so cancellation and faults surface
        // exactly as the registered delegate produces them.
        return factory(cancellationToken);
    }
}
