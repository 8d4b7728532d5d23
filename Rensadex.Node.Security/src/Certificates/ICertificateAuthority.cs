/*
 * Contract for issuing a certificate for a node within an organization, and for checking a
 * certificate's validity.
 */
using System.Security.Cryptography.X509Certificates;

namespace Rensadex.Node.Security.Certificates;

public interface ICertificateAuthority
{
    Task<X509Certificate2> IssueAsync(Guid nodeId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<bool> IsValidAsync(X509Certificate2 certificate, CancellationToken cancellationToken = default);
}
