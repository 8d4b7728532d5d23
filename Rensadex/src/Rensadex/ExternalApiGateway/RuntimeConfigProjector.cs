namespace Rensadex.ExternalApiGateway;

/// <summary>Projects the runtime's configuration for the services that read it.</summary>
public sealed class RuntimeConfigProjector;
