namespace Rensadex.Contracts.Transports;

/// <summary>
///     Represents a message to be delivered across a transport (e.g., TCP, WebSocket, Message Queue).
/// </summary>
public sealed record TransportMessage
{
    /// <summary>Gets the binary payload of the message.</summary>
    public ReadOnlyMemory<byte> Payload { get; init; }

    /// <summary>Gets the delivery priority hint for the transport.</summary>
    public TransportPriority Priority { get; init; }

    /// <summary>Gets the destination identifier within the transport context.</summary>
    public string Destination { get; init; }

    /// <summary>Initializes a new instance of the <see cref="TransportMessage"/> class.</summary>
    /// <param name="Payload">The message payload as a read-only memory of bytes.</param>
    /// <param name="Priority">The priority hint for delivery.</param>
    /// <param name="Destination">The destination identifier for the transport.</param>
    public TransportMessage(ReadOnlyMemory<byte> Payload, TransportPriority Priority, string Destination)
    {
        // The constructor performs no validation, so a null Destination or empty Payload passes
        // through unchanged.
        this.Payload = Payload;
        this.Priority = Priority;
        this.Destination = Destination;
    }

    /// <summary>Deconstructs the message into its payload, priority and destination.</summary>
    public void Deconstruct(out ReadOnlyMemory<byte> Payload, out TransportPriority Priority, out string Destination)
    {
        // Out parameters match the constructor parameter names, so positional deconstruction
        // yields the same order: payload, priority, destination.
        Payload = this.Payload;
        Priority = this.Priority;
        Destination = this.Destination;
    }
}
