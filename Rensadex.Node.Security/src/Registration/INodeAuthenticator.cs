namespace Rensadex.Node.Security.Registration;

/// <summary>
/// Resolves the enrollment credential (access/registration token) a node
/// presents during the registration handshake. Credentials live in the
/// node's credential store, not in configuration.
/// </summary>
public interface INodeAuthenticator
{
    /// <summary>
    /// Null means no enrollment credential is available yet, so registration cannot proceed.
    /// </summary>
    Task<string?> GetCredentialAsync(CancellationToken cancellationToken = default);
}
