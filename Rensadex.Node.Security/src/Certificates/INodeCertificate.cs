/*
 * Read-only view pairing a node id with its certificate, expiry and validity flag.
 */
using System.Security.Cryptography.X509Certificates;

namespace Rensadex.Node.Security.Certificates;

public interface INodeCertificate
{
    Guid NodeId { get; }

    X509Certificate2 Certificate { get; }

    DateTimeOffset ExpiresAt { get; }

    bool IsValid { get; }
}
