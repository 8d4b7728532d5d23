/*
 * Contract that decides, asynchronously, whether a certificate is trusted for a given
 * organization.
 */
using System.Security.Cryptography.X509Certificates;

namespace Rensadex.Node.Security.Certificates;

public interface ITrustValidator
{
    Task<bool> IsTrustedAsync(X509Certificate2 certificate, Guid organizationId, CancellationToken cancellationToken = default);
}
