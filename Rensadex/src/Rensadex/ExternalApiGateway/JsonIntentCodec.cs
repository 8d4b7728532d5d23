namespace Rensadex.ExternalApiGateway;

/// <summary>Encodes and decodes intents as JSON.</summary>
public sealed class JsonIntentCodec : IIntentCodec;
