/*
 * Encrypts and decrypts byte arrays bound to a caller-supplied entropy value, choosing the backend
 * by platform on each call. Protect and Unprotect make the same platform test, so a blob is read
 * back through the backend that wrote it.
 */
using System.Security.Cryptography;

namespace Dallenex.Windows.Services;

// Windows uses DPAPI; other platforms fall back to AES-256-GCM keyed by the SHA-256 of the entropy.
public static class DataProtection
{
    public static byte[] Protect(byte[] plain, byte[] entropy) =>
        OperatingSystem.IsWindows() ? ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser)
                                    : FallbackTransform(plain, entropy, true);

    public static byte[] Unprotect(byte[] blob, byte[] entropy) =>
        OperatingSystem.IsWindows() ? ProtectedData.Unprotect(blob, entropy, DataProtectionScope.CurrentUser)
                                    : FallbackTransform(blob, entropy, false);

    private static byte[] FallbackTransform(byte[] input, byte[] entropy, bool encrypt)
    {
        var key = SHA256.HashData(entropy);
        using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        int nonceSize = AesGcm.NonceByteSizes.MaxSize;
        int tagSize = AesGcm.TagByteSizes.MaxSize;
        if (encrypt)
        {
            // A fresh random nonce per call makes equal plaintexts encrypt differently. It is
            // stored in the blob so decryption can reuse it.
            var nonce = RandomNumberGenerator.GetBytes(nonceSize);
            var cipher = new byte[input.Length];
            var tag = new byte[tagSize];
            aes.Encrypt(nonce, input, cipher, tag);
            // Layout is nonce (12 bytes), tag (16), ciphertext; a 5-byte input gives a 33-byte
            // blob.
            var result = new byte[nonceSize + tagSize + cipher.Length];
            nonce.CopyTo(result, 0);
            tag.CopyTo(result, nonceSize);
            cipher.CopyTo(result, nonceSize + tagSize);
            return result;
        }
        // A blob shorter than 28 bytes makes these slices throw.
        var n = input.AsSpan(0, nonceSize);
        var t = input.AsSpan(nonceSize, tagSize);
        var c = input.AsSpan(nonceSize + tagSize);
        var plain = new byte[c.Length];
        // A tag mismatch from a different entropy or an altered blob throws here rather than
        // returning data.
        aes.Decrypt(n, c, t, plain);
        return plain;
    }
}
