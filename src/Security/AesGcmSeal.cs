/*
 * Seals byte payloads with AES-256-GCM into one self-contained blob and opens them again. Encrypt
 * draws a fresh random nonce on each call, and Decrypt splits the blob back into its parts.
 * MemoryMasterKeyStore supplies a random key that lives only in process memory.
 */
using System.Security.Cryptography;

namespace Cyrifen.Core.Security;

public static class AesGcmSeal
{
    public const int KeySize = 32;
    public const int NonceSize = 12;
    public const int TagSize = 16;

    public static byte[] Encrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad = default)
    {
        if (key.Length != KeySize)
        {
            throw new ArgumentException("Master key must be 32 bytes.", nameof(key));
        }

        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        using var aes = new AesGcm(key.ToArray(), TagSize);
        aes.Encrypt(nonce, plaintext, ciphertext, tag, aad);

        // The blob layout is nonce, then tag, then ciphertext. A 5-byte plaintext gives 12 + 16 +
        // 5 = 33 bytes.
        var blob = new byte[NonceSize + TagSize + ciphertext.Length];
        nonce.CopyTo(blob, 0);
        tag.CopyTo(blob, NonceSize);
        ciphertext.CopyTo(blob, NonceSize + TagSize);
        return blob;
    }

    public static byte[] Decrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> blob, ReadOnlySpan<byte> aad = default)
    {
        // Anything shorter than 28 bytes cannot hold a nonce and a tag. A wrong key, a changed
        // blob or different aad makes aes.Decrypt throw instead of returning data.
        if (blob.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Ciphertext too short.");
        }

        var nonce = blob[..NonceSize];
        var tag = blob.Slice(NonceSize, TagSize);
        var ciphertext = blob[(NonceSize + TagSize)..];
        var plaintext = new byte[ciphertext.Length];

        using var aes = new AesGcm(key.ToArray(), TagSize);
        aes.Decrypt(nonce, ciphertext, tag, plaintext, aad);
        return plaintext;
    }
}

public sealed class MemoryMasterKeyStore : IMasterKeyStore
{
    private byte[]? _key;

    public Task<byte[]> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        // The key is created on the first call and the same array is returned afterwards. Blobs
        // sealed with it cannot be opened once the instance is gone.
        _key ??= RandomNumberGenerator.GetBytes(AesGcmSeal.KeySize);
        return Task.FromResult(_key);
    }
}
