namespace Rensadex.Node.Security.Credentials;

/// <summary>The kind of secret a credential is.</summary>
public enum CredentialType
{
    ApiKey,
}
