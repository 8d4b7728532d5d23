namespace Rensadex.ExternalApiGateway;

/// <summary>The gateway's transports.</summary>
public interface ITransportRouter
{
    IReadOnlyList<ITransportAdapter> Adapters { get; }
}
