namespace Rensadex.ExternalApiGateway;

/// <summary>The gateway's identity: its id, role and environment, as first recorded.</summary>
public sealed record FileNodeIdentity(string Id, string Role, string Environment, DateTimeOffset CreatedAt);
