namespace Rensadex.ExternalApiGateway;

/// <summary>The state of the gateway's transports, shared by the services that use them.</summary>
public sealed class TransportState;
