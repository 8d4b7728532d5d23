namespace Rensadex.ExternalApiGateway;

/// <summary>Connects the gateway to the digital twin.</summary>
public interface IDigitalTwinAdapter;
