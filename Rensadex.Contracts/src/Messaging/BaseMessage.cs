namespace Rensadex.Contracts.Messaging;

/// <summary>
/// Foundation for all messages in the Rensadex system (Commands, Events, and Queries).
/// Provides common metadata for tracking, correlation, and causality.
/// </summary>
public abstract record BaseMessage
{
    /// <summary>Gets the correlation identifier used to track a conversation across service boundaries.</summary>
    public required Primitives.CorrelationId CorrelationId { get; init; }
    
    /// <summary>Gets the unique identifier of the message that triggered this one (for causality tracking).</summary>
    public Guid? CausationId { get; init; }
    
    /// <summary>Gets the UTC timestamp indicating when the message was created.</summary>
    public required DateTimeOffset Timestamp { get; init; }
    
    /// <summary>Gets the identifier of the component or user that produced this message.</summary>
    public required Primitives.OperatorId ProducerId { get; init; }
}
