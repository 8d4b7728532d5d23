using Rensadex.Node.Security.Manifest;

namespace Rensadex.Node.Security.Registration;

/// <summary>
/// Enrollment contract; the access token is a one-time registration credential, distinct from the
/// local management token.
/// </summary>
public interface INodeRegistration
{
    /// <summary>
    /// One-time enrollment handshake with the control plane: presents the
    /// identity CSR plus the node manifest, and on <c>registered</c> persists
    /// the issued leaf certificate and nodeId.
    /// </summary>
    Task<NodeRegistrationResult> RegisterAsync(
        Guid organizationId,
        string accessToken,
        string controlPlaneUrl,
        NodeManifest manifest,
        CancellationToken cancellationToken = default);
}
