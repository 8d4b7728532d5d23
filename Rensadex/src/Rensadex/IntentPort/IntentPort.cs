using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Gateways;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Services;
using Rensadex.DigitalTwin;

namespace Rensadex.IntentPort;

/// <summary>
/// The one entry for operator intents: normalizes the raw text into commands, runs each through
/// the command pipeline in order, and records every outcome as a CommandExecuted event in the
/// event store and on the event bus.
/// </summary>
public sealed class IntentPort(INormalizer normalizer, ICommandPipeline pipeline, IEventStore eventStore, IEventBus eventBus, PipelineTraceStore? traceStore = null) : IIntentPort
{
    /// <summary>One driver result per command, in the order the intent named them.</summary>
    public async Task<IReadOnlyList<DriverResult>> SubmitAsync(string rawIntent, OperatorId operatorId, CancellationToken cancellationToken)
    {
        var results = new List<DriverResult>();
        foreach (var command in await normalizer.NormalizeAsync(rawIntent, operatorId, cancellationToken).ConfigureAwait(false))
            results.Add(await RunAsync(command, cancellationToken).ConfigureAwait(false));

        return results;
    }

    /// <summary>
    /// Runs one structured intent: the capability with a payload that names the "consumer" and
    /// the "resource" and carries the command's parameters. The run is traced under a new id,
    /// which is also the command's correlation id; an intent without consumer or resource is a
    /// mapping failure and runs nothing.
    /// </summary>
    public async Task<IntentDispatchResult> SubmitSingleAsync(CapabilityId capability, IReadOnlyDictionary<PayloadKey, PayloadValue> payload, OperatorId? operatorId, CancellationToken cancellationToken)
    {
        var traceId = Guid.NewGuid();
        var trace = traceStore is null ? null : new InstrumentedPipeline(traceId.ToString("D"), traceStore);
        trace?.Record("Input", new { capability = capability.Value, payload = payload.ToDictionary(p => p.Key.Value, p => p.Value.Value) });

        var consumer = payload.GetValueOrDefault(new PayloadKey("consumer")).Value as string;
        var resource = payload.GetValueOrDefault(new PayloadKey("resource")).Value as string;
        if (string.IsNullOrWhiteSpace(consumer) || string.IsNullOrWhiteSpace(resource))
        {
            const string missing = "The payload must name the \"consumer\" and the \"resource\".";
            trace?.Fail(missing);
            return new IntentDispatchResult(IntentDispatchStatus.MappingFailure, traceId, missing);
        }

        var command = new CommandEnvelope
        {
            CommandId = CommandId.NewId(),
            CorrelationId = new CorrelationId(traceId),
            Timestamp = DateTimeOffset.UtcNow,
            ProducerId = operatorId ?? new OperatorId("intent"),
            ConsumerId = new ConsumerId(consumer),
            CapabilityId = capability,
            CapabilityVersion = "1.0.0",
            ResourceTarget = resource,
            Parameters = payload.Where(p => p.Key.Value is not ("consumer" or "resource") && p.Value.Value is not null)
                .ToDictionary(p => p.Key.Value, p => p.Value.Value!),
            Criticality = Criticality.Normal,
            IdempotencyKey = traceId.ToString("N")
        };
        trace?.Record("Normalizer", new { consumer, resource });

        var result = await RunAsync(command, cancellationToken).ConfigureAwait(false);
        trace?.Record("Driver", new { status = result.Status.ToString(), result.ErrorMessage });
        if (result.Status == DriverResultStatus.Success)
        {
            trace?.Complete();
            return new IntentDispatchResult(IntentDispatchStatus.Completed, traceId, null);
        }

        trace?.Fail(result.ErrorMessage ?? result.Status.ToString());
        // The conflict check names the twin version of a resource another operator holds.
        var status = result.ErrorMessage?.Contains("twin version", StringComparison.Ordinal) == true
            ? IntentDispatchStatus.RejectedTwinValidation
            : IntentDispatchStatus.Failed;
        return new IntentDispatchResult(status, traceId, result.ErrorMessage);
    }

    /// <summary>Runs one command and records its outcome as a CommandExecuted event.</summary>
    private async Task<DriverResult> RunAsync(CommandEnvelope command, CancellationToken cancellationToken)
    {
        var result = await pipeline.ProcessAsync(command, cancellationToken).ConfigureAwait(false);
        var executed = CommandExecutedEvent.Create(command, result);
        await eventStore.AppendAsync(executed, cancellationToken).ConfigureAwait(false);
        await eventBus.PublishAsync(executed, cancellationToken).ConfigureAwait(false);
        return result;
    }
}
