using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Gateways;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Services;
using Rensadex.DigitalTwin;

namespace Rensadex.IntentPort;

/// <summary>
/// The one entry for operator intents: normalizes the raw text into commands, runs each through
/// the command pipeline in order, and records every outcome as a CommandExecuted event in the
/// event store and on the event bus.
/// </summary>
public sealed class IntentPort(INormalizer normalizer, ICommandPipeline pipeline, IEventStore eventStore, IEventBus eventBus) : IIntentPort
{
    /// <summary>One driver result per command, in the order the intent named them.</summary>
    public async Task<IReadOnlyList<DriverResult>> SubmitAsync(string rawIntent, OperatorId operatorId, CancellationToken cancellationToken)
    {
        var results = new List<DriverResult>();
        foreach (var command in await normalizer.NormalizeAsync(rawIntent, operatorId, cancellationToken).ConfigureAwait(false))
        {
            var result = await pipeline.ProcessAsync(command, cancellationToken).ConfigureAwait(false);
            var executed = CommandExecutedEvent.Create(command, result);
            await eventStore.AppendAsync(executed, cancellationToken).ConfigureAwait(false);
            await eventBus.PublishAsync(executed, cancellationToken).ConfigureAwait(false);
            results.Add(result);
        }

        return results;
    }
}
