using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DigitalTwin;

/// <summary>
/// Typed factory and parser for the event that records one executed command and its driver
/// result; the digital-twin projection replays these.
/// </summary>
public static class CommandExecutedEvent
{
    /// <summary>The EventEnvelope.EventType this event is published to.</summary>
    public const string EventType = "CommandExecuted";

    private const string _consumerIdKey = "consumerId";
    private const string _commandKey = "command";
    private const string _resultKey = "result";

    public static EventEnvelope Create(CommandEnvelope command, DriverResult result) => new()
    {
        EventId = EventId.NewId(),
        CorrelationId = command.CorrelationId,
        Timestamp = DateTimeOffset.UtcNow,
        ProducerId = command.ProducerId,
        SessionId = command.SessionId,
        EventType = EventType,
        Payload = new Dictionary<string, object>
        {
            [_consumerIdKey] = command.ConsumerId,
            [_commandKey] = command,
            [_resultKey] = result,
        }
    };

    /// <summary>
    /// False for any other event type, or when the payload does not hold the typed objects that
    /// <see cref="Create"/> puts there.
    /// </summary>
    public static bool TryParse(EventEnvelope domainEvent, out ConsumerId consumerId, out CommandEnvelope command, out DriverResult result)
    {
        consumerId = default;
        command = null!;
        result = null!;
        if (domainEvent.EventType != EventType
            || !domainEvent.Payload.TryGetValue(_consumerIdKey, out var consumerObj) || consumerObj is not ConsumerId parsedConsumer
            || !domainEvent.Payload.TryGetValue(_commandKey, out var commandObj) || commandObj is not CommandEnvelope parsedCommand
            || !domainEvent.Payload.TryGetValue(_resultKey, out var resultObj) || resultObj is not DriverResult parsedResult)
            return false;

        consumerId = parsedConsumer;
        command = parsedCommand;
        result = parsedResult;
        return true;
    }
}
