namespace Rensadex.ExternalApiGateway;

/// <summary>Connects the gateway to the in-memory digital twin.</summary>
public sealed class InMemoryDigitalTwinAdapter : IDigitalTwinAdapter;
