using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.CapabilityRegistry;

/// <summary>
/// Typed factory and parser for the Driver capabilities-available domain event.
/// Published by any Driver when its capabilities are available.
/// The CapabilityRegistry subscribes and registers all declarations.
///
/// Example producer use:
///   await eventBus.PublishAsync(
///       DriverCapabilitiesAvailableEvent.Create(consumerId, capabilities, producerId, correlationId), ct);
/// </summary>
public static class DriverCapabilitiesAvailableEvent
{
    /// <summary>The DomainEvent.EventType this event is published to.</summary>
    public const string EventType = "DriverCapabilitiesAvailable";

    /// <summary>
    /// Payload keys shared by Create and TryParse; renaming one breaks parsing of events from the
    /// other.
    /// </summary>
    private const string _consumerIdKey = "consumerId";
    private const string _capabilitiesKey = "capabilities";

    /// <summary>
    /// Creates a Driver capabilities-available event envelope.
    /// </summary>
    /// <param name="consumerId">The identifier of this Driver.</param>
    /// <param name="capabilities">All capabilities the Driver supports.</param>
    /// <param name="producerId">The operator publishing this event.</param>
    /// <param name="correlationId">The correlation ID from the originating workflow.</param>
    public static EventEnvelope Create(
        ConsumerId consumerId,
        IReadOnlyCollection<CapabilityOffering> capabilities,
        OperatorId producerId,
        CorrelationId correlationId) => new()
        {
            EventId       = EventId.NewId(),
            CorrelationId = correlationId,
            Timestamp     = DateTimeOffset.UtcNow,
            ProducerId    = producerId,
            EventType     = EventType,
            Payload       = new Dictionary<string, object>()
            {
                { _consumerIdKey, consumerId },
                { _capabilitiesKey, capabilities },
            }
        };

    /// <summary>
    /// Attempts to parse a DomainEvent as a Driver capabilities-available event.
    /// </summary>
    public static bool TryParse(
        EventEnvelope domainEvent,
        out ConsumerId consumerId,
        out IReadOnlyCollection<CapabilityOffering> capabilities)
    {
        // Outputs are set first so the failure paths return defined values.
        consumerId   = default;
        capabilities = [];

        if (domainEvent.EventType != EventType)
            return false;

        // The payload must hold the ConsumerId object itself; a serialized or string form fails
        // the type check.
        if (!domainEvent.Payload.TryGetValue(_consumerIdKey, out var ownerObj) || ownerObj is not ConsumerId existingOwner)
            return false;

        // The stored object must implement IReadOnlyCollection of CapabilityOffering; a collection
        // type that does not, such as one deserialized from a transport, is rejected.
        if (!domainEvent.Payload.TryGetValue(_capabilitiesKey, out var capsObj)
            || capsObj is not IReadOnlyCollection<CapabilityOffering> existingCaps)
            return false;

        consumerId  = existingOwner;
        // The caller gets the same collection instance placed in the payload, not a copy.
        capabilities = existingCaps;
        return true;
    }
}
