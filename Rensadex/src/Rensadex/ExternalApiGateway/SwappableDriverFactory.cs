using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Primitives;
using Rensadex.DriverRuntime;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// An <see cref="IDriverFactory"/> whose inner factory can be replaced at runtime.
/// Until a factory is swapped in, no drivers can be created.
/// </summary>
public sealed class SwappableDriverFactory : IDriverFactory
{
    /// <summary>
    /// Volatile, so a Swap on one thread is seen by callers on other threads.
    /// </summary>
    private volatile IDriverFactory _inner = EmptyDriverFactory.Instance;

    /// <summary>
    /// A CreateAsync already running keeps the factory it started with.
    /// </summary>
    public void Swap(IDriverFactory next) => _inner = next;

    public bool CanCreate(DriverId driverId) => _inner.CanCreate(driverId);

    public Task<(IDriver Driver, IDriverContext Context)> CreateAsync(
        DriverId driverId, CancellationToken cancellationToken)
        => _inner.CreateAsync(driverId, cancellationToken);
}

internal sealed class EmptyDriverFactory : IDriverFactory
{
    public static readonly EmptyDriverFactory Instance = new();

    /// <summary>
    /// Answers false for every id, so callers that check CanCreate first never reach the throw
    /// below.
    /// </summary>
    public bool CanCreate(DriverId driverId) => false;

    public Task<(IDriver Driver, IDriverContext Context)> CreateAsync(DriverId driverId, CancellationToken cancellationToken)
        => throw new KeyNotFoundException("No drivers configured.");
}
