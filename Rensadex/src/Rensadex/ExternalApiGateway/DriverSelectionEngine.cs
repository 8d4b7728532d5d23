namespace Rensadex.ExternalApiGateway;

/// <summary>The node's <see cref="IDriverSelectionEngine"/>.</summary>
public sealed class DriverSelectionEngine : IDriverSelectionEngine;
