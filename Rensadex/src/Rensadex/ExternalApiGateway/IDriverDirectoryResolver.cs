namespace Rensadex.ExternalApiGateway;

/// <summary>Where the node's driver packages live.</summary>
public interface IDriverDirectoryResolver
{
    string DriversDirectory { get; }
}
