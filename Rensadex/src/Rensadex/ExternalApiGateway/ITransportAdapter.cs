namespace Rensadex.ExternalApiGateway;

/// <summary>One transport the gateway routes through, by name.</summary>
public interface ITransportAdapter
{
    string Name { get; }
}
