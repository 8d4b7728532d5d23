namespace Rensadex.Node.Security.Credentials;

/// <summary>A credential's secret and its kind.</summary>
public sealed record CredentialValue(CredentialType Type, string Secret);
