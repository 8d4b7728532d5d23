namespace Rensadex.ExternalApiGateway;

/// <summary>Signs the messages this node sends to its local clients.</summary>
public interface ILocalMessageSigner;
