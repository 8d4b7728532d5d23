/*
 * A gateway message pairs one of four distinct kind values with a string payload.
 */
namespace Rensadex.RuntimeGateway;

public enum GatewayMessageKind
{
    Handshake = 0,
    Heartbeat = 1,
    CommandRelay = 2,
    EventRelay = 3,
    /// <summary>
    /// Aliases reuse the values above, so each compares equal to its counterpart.
    /// </summary>
    Authenticate = Handshake,
    ExecuteCommand = CommandRelay,
    DomainEvent = EventRelay
}

public sealed record GatewayMessage(GatewayMessageKind Kind, string Payload);
