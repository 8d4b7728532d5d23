namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Read side of <see cref="GatewayConfigHolder"/>: the runtime's configuration and how often it
/// has changed.
/// </summary>
public interface IGatewayConfigHolder
{
    RuntimeConfig? Config { get; }

    long Revision { get; }
}
