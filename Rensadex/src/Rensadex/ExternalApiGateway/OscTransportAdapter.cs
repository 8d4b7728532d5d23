namespace Rensadex.ExternalApiGateway;

/// <summary>The OSC transport, with the factory that turns intents into OSC messages.</summary>
public sealed class OscTransportAdapter : ITransportAdapter
{
    private readonly IntentPortOscMessageFactory _messageFactory;
    private readonly ILogger<OscTransportAdapter> _logger;

    public OscTransportAdapter(IntentPortOscMessageFactory messageFactory, ILogger<OscTransportAdapter> logger)
    {
        _messageFactory = messageFactory;
        _logger = logger;
    }

    public string Name => "osc";
}
