namespace Rensadex.ExternalApiGateway;

/// <summary>Chooses the driver for a device.</summary>
public interface IDriverSelectionEngine;
