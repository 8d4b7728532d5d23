namespace Rensadex.DriverRuntime;

using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.Discovery;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// Loads a consumer's driver when that consumer is discovered on the bus, using a statically-known
/// consumer-to-driver mapping. This wiring lives here rather than inside LocalDriverRuntime, so
/// LocalDriverRuntime never depends on discovery.
/// Unloading on device removal is not triggered; unload stays an explicit action.
/// </summary>
public sealed class DiscoveryDrivenDriverLoader : IDisposable
{
    private readonly LocalDriverRuntime _runtime;
    private readonly IReadOnlyDictionary<ConsumerId, DriverId> _consumerToDriver;
    private readonly ILogger<DiscoveryDrivenDriverLoader> _logger;
    private readonly IDisposable _subscription;

    public DiscoveryDrivenDriverLoader(
        IEventBus eventBus,
        LocalDriverRuntime runtime,
        IReadOnlyDictionary<ConsumerId, DriverId> consumerToDriver,
        ILogger<DiscoveryDrivenDriverLoader>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(eventBus);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(consumerToDriver);

        _runtime = runtime;
        _consumerToDriver = consumerToDriver;
        _logger = logger ?? NullLogger<DiscoveryDrivenDriverLoader>.Instance;

        // The subscription starts inside the constructor, so events may arrive before construction
        // returns; every field the handler reads is assigned above this line.
        _subscription = eventBus.Subscribe(HandleEventAsync);
    }

    private async Task HandleEventAsync(EventEnvelope domainEvent, CancellationToken cancellationToken)
    {
        // Every bus event reaches this handler, so anything other than a consumer-discovered event
        // is dropped without logging.
        if (!ConsumerDiscoveredEvent.TryParse(domainEvent, out ConsumerId consumerId))
        {
            return;
        }

        // Consumers with no mapping are expected and logged only at debug level, keeping them out
        // of error logs.
        if (!_consumerToDriver.TryGetValue(consumerId, out DriverId driverId))
        {
            _logger.LogDebug(
                "No driver mapped for discovered consumer {ConsumerId}; ignoring",
                consumerId);
            return;
        }

        // A pre-check to avoid a needless create and the error log for the common repeat
        // discovery; a concurrent load can still race past it, and the resulting already-loaded
        // exception is only logged below.
        if (_runtime.LoadedDriverIds.Contains(driverId))
        {
            return;
        }

        try
        {
            await _runtime.LoadDriverAsync(driverId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Logged, not rethrown: a failed auto-load has no caller to report it to, and killing the
            // subscription would be worse than one consumer going without its driver until the next
            // discovery.
            _logger.LogError(
                exception,
                "Failed to auto-load driver {DriverId} for discovered consumer {ConsumerId}",
                driverId,
                consumerId);
        }
    }

    public void Dispose()
    {
        // Only the subscription is released; drivers already loaded stay loaded in the runtime.
        _subscription.Dispose();
    }
}
