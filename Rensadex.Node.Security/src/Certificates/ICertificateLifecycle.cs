/*
 * Contract for revoking a node's certificate with a stated reason, rotating or renewing it into a
 * new certificate, and testing expiry.
 */
using System.Security.Cryptography.X509Certificates;

namespace Rensadex.Node.Security.Certificates;

public interface ICertificateLifecycle
{
    Task RevokeAsync(Guid nodeId, string reason, CancellationToken cancellationToken = default);

    Task<X509Certificate2> RotateAsync(Guid nodeId, CancellationToken cancellationToken = default);

    Task<X509Certificate2> RenewAsync(Guid nodeId, CancellationToken cancellationToken = default);

    bool HasExpired(X509Certificate2 certificate);
}
