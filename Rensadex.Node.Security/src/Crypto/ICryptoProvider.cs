namespace Rensadex.Node.Security.Crypto;

/// <summary>
/// General-purpose cryptographic primitives (hashing, encryption, random
/// generation). Implementations may wrap the platform cryptography library
/// or a hardware-backed provider.
/// </summary>
public interface ICryptoProvider
{
    /// <summary>Cryptographically secure random bytes.</summary>
    byte[] GenerateRandomBytes(int length);

    /// <summary>
    /// The default implementation returns a 32-byte SHA-256 digest.
    /// </summary>
    byte[] Hash(byte[] data);

    /// <summary>
    /// The default implementation uses HMAC-SHA256 and returns 32 bytes.
    /// </summary>
    byte[] ComputeHmac(byte[] key, byte[] data);

    /// <summary>
    /// Callers must check lengths first; the default implementation returns false for unequal
    /// lengths.
    /// </summary>
    bool FixedTimeEquals(byte[] a, byte[] b);

    /// <summary>
    /// Authenticated symmetric encryption. The returned blob carries the
    /// nonce, tag and ciphertext — see DefaultCryptoProvider for the exact
    /// layout used for persisted data.
    /// </summary>
    byte[] EncryptAesGcm(byte[] key, byte[] plaintext);

    /// <summary>
    /// Expects the exact blob produced by EncryptAesGcm with the same key.
    /// </summary>
    byte[] DecryptAesGcm(byte[] key, byte[] combined);
}
