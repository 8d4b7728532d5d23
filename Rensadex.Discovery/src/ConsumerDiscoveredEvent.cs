/*
 * Builds the envelope that announces a discovered consumer and reads it back, storing the id under
 * one payload key so TryParse can recover ids from envelopes made by Create.
 */
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Discovery;

public static class ConsumerDiscoveredEvent
{
    public const string EventType = "ConsumerDiscovered";

    private const string _consumerIdKey = "consumerId";

    public static EventEnvelope Create(ConsumerId consumerId, OperatorId producerId, CorrelationId correlationId) =>
        new()
        {
            EventId = EventId.NewId(),
            CorrelationId = correlationId,
            Timestamp = DateTimeOffset.UtcNow,
            ProducerId = producerId,
            EventType = EventType,
            Payload = new Dictionary<string, object?>
            {
                [_consumerIdKey] = consumerId,
            },
        };

    public static bool TryParse(EventEnvelope domainEvent, out ConsumerId consumerId)
    {
        consumerId = default;
        // Envelopes of any other type are rejected before the payload is read.
        if (domainEvent.EventType != EventType)
        {
            return false;
        }

        // Fails if the key is missing or holds anything other than a ConsumerId, such as a string
        // form of the id.
        if (!domainEvent.Payload.TryGetValue(_consumerIdKey, out var raw) || raw is not ConsumerId parsed)
        {
            return false;
        }

        consumerId = parsed;
        return true;
    }
}
