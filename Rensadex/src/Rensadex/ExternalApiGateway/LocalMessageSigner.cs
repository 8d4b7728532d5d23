namespace Rensadex.ExternalApiGateway;

/// <summary>Signs the messages this node sends to its local clients, with the node's signing key.</summary>
public sealed class LocalMessageSigner : ILocalMessageSigner;
