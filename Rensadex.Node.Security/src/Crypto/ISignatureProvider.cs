namespace Rensadex.Node.Security.Crypto;

/// <summary>
/// Payload signing. Kept separate from <see cref="ICryptoProvider"/> because
/// verifying a signature must never require the signing key — so remote-control
/// payload verification should depend on this interface alone, not on a
/// provider that also holds encryption and random-generation primitives.
/// </summary>
public interface ISignatureProvider
{
    /// <summary>
    /// Signing needs the private key; keep it out of verification-only code paths.
    /// </summary>
    byte[] Sign(byte[] payload, byte[] signingKey);

    /// <summary>
    /// Returns false rather than throwing is the expected contract for a bad signature.
    /// </summary>
    bool Verify(byte[] payload, byte[] signature, byte[] verificationKey);
}
