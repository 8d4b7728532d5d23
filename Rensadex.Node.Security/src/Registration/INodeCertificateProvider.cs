using System.Security.Cryptography.X509Certificates;

namespace Rensadex.Node.Security.Registration;

/// <summary>
/// Produces the node's own identity certificate for registration. The node
/// generates its keypair locally and never transmits the private key —
/// implementations build a CSR and return the signed leaf, which the control
/// plane issues against the enrollment tenant's CA chain.
/// </summary>
public interface INodeCertificateProvider
{
    /// <summary>
    /// The certificate presented in the registration request's <c>clientCertificate</c>.
    /// Returns null while a certificate is still being issued.
    /// </summary>
    Task<X509Certificate2?> GetCurrentCertificateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates a fresh keypair and CSR, requests a signed certificate carrying
    /// its nodeId, and persists it. Returns the newly issued leaf.
    /// </summary>
    Task<X509Certificate2> RequestCertificateAsync(CancellationToken cancellationToken = default);
}
