using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.DriverRuntime;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Publishes a "DriverStateChanged" event whenever a driver's state differs from the last check:
/// loaded, changed state, or unloaded (state "Unloaded").
/// </summary>
public sealed class DriverLifecycleMonitor(LocalDriverRuntime runtime, IEventBus eventBus)
{
    private readonly Dictionary<DriverId, string> _states = [];

    public async Task CheckAsync(CancellationToken cancellationToken)
    {
        var current = new Dictionary<DriverId, string>();
        foreach (var driverId in runtime.LoadedDriverIds)
        {
            try
            {
                current[driverId] = (await runtime.GetHealthAsync(driverId, cancellationToken)).ToString();
            }
            catch (KeyNotFoundException)
            {
                // Unloaded since the list was taken.
            }
        }
        foreach (var driverId in _states.Keys.Except(current.Keys))
            current[driverId] = "Unloaded";

        foreach (var (driverId, state) in current)
        {
            var previous = _states.GetValueOrDefault(driverId);
            if (previous == state) continue;
            await eventBus.PublishAsync(new EventEnvelope
            {
                EventId = Rensadex.Contracts.Primitives.EventId.NewId(),
                CorrelationId = CorrelationId.NewId(),
                Timestamp = DateTimeOffset.UtcNow,
                ProducerId = new OperatorId("driver-lifecycle"),
                EventType = "DriverStateChanged",
                Payload = new Dictionary<string, object> { ["driverId"] = driverId.Value, ["state"] = state, ["previousState"] = previous ?? "None" }
            }, cancellationToken);
        }

        _states.Clear();
        foreach (var (driverId, state) in current.Where(s => s.Value != "Unloaded"))
            _states[driverId] = state;
    }
}
