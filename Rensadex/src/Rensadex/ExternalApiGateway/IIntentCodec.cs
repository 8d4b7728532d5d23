namespace Rensadex.ExternalApiGateway;

/// <summary>Encodes and decodes intents for the wire.</summary>
public interface IIntentCodec;
