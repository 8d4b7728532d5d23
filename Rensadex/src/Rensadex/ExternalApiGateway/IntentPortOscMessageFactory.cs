namespace Rensadex.ExternalApiGateway;

/// <summary>Turns intents from the intent port into OSC messages for the OSC transport.</summary>
public sealed class IntentPortOscMessageFactory;
