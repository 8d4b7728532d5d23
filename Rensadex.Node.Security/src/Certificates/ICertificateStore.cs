/*
 * Contract for a store of a single certificate addressed without a key; get may return null, set
 * saves one, delete removes it.
 */
using System.Security.Cryptography.X509Certificates;

namespace Rensadex.Node.Security.Certificates;

public interface ICertificateStore
{
    Task<X509Certificate2?> GetAsync(CancellationToken cancellationToken = default);

    Task SetAsync(X509Certificate2 certificate, CancellationToken cancellationToken = default);

    Task DeleteAsync(CancellationToken cancellationToken = default);
}
