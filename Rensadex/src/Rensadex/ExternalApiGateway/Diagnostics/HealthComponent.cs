namespace Rensadex.ExternalApiGateway.Diagnostics;

/// <summary>One probed component of the Runtime health report. Immutable value object.</summary>
public sealed record HealthComponent(string Name, HealthStatus Status, string Detail);
