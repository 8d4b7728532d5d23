using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Messaging;

/// <summary>
/// Represents a fact that has occurred within the system or on the hardware.
/// </summary>
public sealed record EventEnvelope : BaseMessage
{
    /// <summary>Unique identifier for this event instance.</summary>
    public required EventId EventId { get; init; }

    /// <summary>The type of event (e.g. "CommandExecuted").</summary>
    public required string EventType { get; init; }

    /// <summary>Data payload associated with the event.</summary>
    public required IReadOnlyDictionary<string, object> Payload { get; init; }

    /// <summary>True if this event was generated during a Simulated run.</summary>
    public bool IsSimulated { get; init; }

    /// <summary>Associated session identifier, if applicable.</summary>
    public SessionId? SessionId { get; init; }
}
