/*
 * Wraps System.Security.Cryptography for random bytes, SHA-256, HMAC-SHA256, constant-time
 * comparison and AES-GCM. Encryption draws a fresh 12-byte nonce each call and returns one blob
 * laid out as nonce, then 16-byte tag, then ciphertext; decryption slices those same offsets back
 * out, so the two methods must keep the layout in step.
 */
using System.Security.Cryptography;

namespace Rensadex.Node.Security.Crypto;

/// <summary>
/// <see cref="ICryptoProvider"/> implemented with the platform's standard
/// cryptography library (System.Security.Cryptography).
/// </summary>
public sealed class DefaultCryptoProvider : ICryptoProvider
{
    private const int TagSizeBytes = 16;
    private const int NonceSizeBytes = 12;

    public byte[] GenerateRandomBytes(int length) => RandomNumberGenerator.GetBytes(length);

    public byte[] Hash(byte[] data) => SHA256.HashData(data);

    public byte[] ComputeHmac(byte[] key, byte[] data) => HMACSHA256.HashData(key, data);

    public bool FixedTimeEquals(byte[] a, byte[] b) => CryptographicOperations.FixedTimeEquals(a, b);

    public byte[] EncryptAesGcm(byte[] key, byte[] plaintext)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSizeBytes];

        using var aesGcm = new AesGcm(key, TagSizeBytes);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // Example: a 5-byte plaintext gives 12 + 16 + 5 = 33 bytes, with the ciphertext starting
        // at offset 28.
        var combined = new byte[nonce.Length + tag.Length + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, combined, nonce.Length, tag.Length);
        Buffer.BlockCopy(ciphertext, 0, combined, nonce.Length + tag.Length, ciphertext.Length);
        return combined;
    }

    public byte[] DecryptAesGcm(byte[] key, byte[] combined)
    {
        var nonce = combined[..NonceSizeBytes];
        var tag = combined[NonceSizeBytes..(NonceSizeBytes + TagSizeBytes)];
        var ciphertext = combined[(NonceSizeBytes + TagSizeBytes)..];
        var plaintext = new byte[ciphertext.Length];

        using var aesGcm = new AesGcm(key, TagSizeBytes);
        // Decrypt throws when the tag does not match, so tampered data or a wrong key fails rather
        // than returning garbage.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }
}
