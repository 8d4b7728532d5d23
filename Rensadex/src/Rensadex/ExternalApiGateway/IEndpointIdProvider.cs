namespace Rensadex.ExternalApiGateway;

/// <summary>Names the endpoint a client reaches this node at.</summary>
public interface IEndpointIdProvider;
