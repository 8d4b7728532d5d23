namespace Rensadex.ExternalApiGateway;

/// <summary>The WebSocket transport.</summary>
public sealed class WebSocketTransportAdapter : ITransportAdapter
{
    public string Name => "websocket";
}
