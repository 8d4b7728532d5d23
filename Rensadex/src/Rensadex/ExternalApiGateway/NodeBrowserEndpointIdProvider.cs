namespace Rensadex.ExternalApiGateway;

/// <summary>The <see cref="IEndpointIdProvider"/> for browsers reaching the node over HTTP.</summary>
public sealed class NodeBrowserEndpointIdProvider : IEndpointIdProvider;
