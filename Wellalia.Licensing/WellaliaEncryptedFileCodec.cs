/*
 * Encrypts a JSON-serializable value into a self-describing byte blob and decrypts it back, with
 * file read and write helpers on top. Protect always writes the V2 layout: a header giving the
 * key-derivation id, the iteration count and the salt, nonce and tag sizes, followed by the
 * AES-GCM tag and the ciphertext. The header is bound as associated data. Unprotect picks a reader
 * from the leading magic bytes, reading V2 blobs or V1 blobs, whose key is a plain SHA-256 of the
 * secret.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Wellalia.Licensing;

public static class WellaliaEncryptedFileCodec
{
    /// <summary>
    /// Both markers are 15 bytes and differ only in their last byte, so the prefix alone selects
    /// the reader.
    /// </summary>
    private static readonly byte[] MagicV1 = "WELLALIA-LIC-V1"u8.ToArray();
    private static readonly byte[] MagicV2 = "WELLALIA-LIC-V2"u8.ToArray();
    /// <summary>
    /// Web defaults write camelCase names and match names case-insensitively on read; compact
    /// output keeps the payload smaller.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };
    private const int SaltLength = 32;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const int KeyLength = 32;
    private const int Pbkdf2Iterations = 310_000;
    private const byte Pbkdf2Sha256Kdf = 1;

    /// <summary>
    /// Each call draws a fresh salt and nonce, so protecting the same value twice gives different
    /// bytes. The output is a 67-byte header (15 magic, 1 id, 4 iterations, 3 size bytes, 32 salt,
    /// 12 nonce), then a 16-byte tag, then the ciphertext; 100 bytes of JSON gives 183 bytes.
    /// </summary>
    public static byte[] Protect<T>(T value, string sharedSecret)
    {
        if (string.IsNullOrWhiteSpace(sharedSecret))
        {
            throw new InvalidOperationException("A Wellalia encryption secret is required.");
        }

        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var key = DeriveKey(sharedSecret, salt, Pbkdf2Iterations);
        var json = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        var cipher = new byte[json.Length];
        var tag = new byte[TagLength];
        // The header is built before encrypting because it is the associated data, so changing any
        // header byte afterwards makes decryption fail.
        var header = CreateV2Header(salt, nonce);
        try
        {
            using var aesGcm = new AesGcm(key, tag.Length);
            aesGcm.Encrypt(nonce, json, cipher, tag, header);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        using var payload = new MemoryStream();
        payload.Write(header);
        payload.Write(tag);
        payload.Write(cipher);
        return payload.ToArray();
    }

    /// <summary>
    /// Returns the value or throws, never null, because both readers turn a null JSON result into
    /// an exception; a wrong secret or altered bytes fail inside the AES-GCM decryption.
    /// </summary>
    public static T? Unprotect<T>(byte[] protectedBytes, string sharedSecret)
    {
        if (string.IsNullOrWhiteSpace(sharedSecret))
        {
            throw new InvalidOperationException("A Wellalia encryption secret is required.");
        }

        if (protectedBytes.AsSpan().StartsWith(MagicV2))
        {
            return UnprotectV2<T>(protectedBytes, sharedSecret);
        }

        if (protectedBytes.AsSpan().StartsWith(MagicV1))
        {
            return UnprotectV1<T>(protectedBytes, sharedSecret);
        }

        throw new InvalidOperationException("Wellalia license file format is invalid.");
    }

    /// <summary>
    /// Checks only the magic prefix, so true doesn't mean the rest of the blob is well formed or
    /// decryptable.
    /// </summary>
    public static bool IsProtected(ReadOnlySpan<byte> bytes)
    {
        return bytes.StartsWith(MagicV2) || bytes.StartsWith(MagicV1);
    }

    private static byte[] CreateV2Header(byte[] salt, byte[] nonce)
    {
        using var header = new MemoryStream();
        header.Write(MagicV2);
        header.WriteByte(Pbkdf2Sha256Kdf);
        Span<byte> iterations = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(iterations, Pbkdf2Iterations);
        header.Write(iterations);
        header.WriteByte((byte)salt.Length);
        header.WriteByte((byte)nonce.Length);
        header.WriteByte(TagLength);
        header.Write(salt);
        header.Write(nonce);
        return header.ToArray();
    }

    private static T? UnprotectV2<T>(byte[] protectedBytes, string sharedSecret)
    {
        // The extra 8 covers the id byte, the 4-byte iteration count and the three size bytes, so
        // these fixed fields can be read before any sizes are known.
        if (protectedBytes.Length < MagicV2.Length + 8)
        {
            throw new InvalidOperationException("Wellalia license file is incomplete.");
        }

        var offset = MagicV2.Length;
        if (protectedBytes[offset++] != Pbkdf2Sha256Kdf)
        {
            throw new InvalidOperationException("Wellalia license file uses an unsupported key format.");
        }

        var iterations = BinaryPrimitives.ReadInt32LittleEndian(protectedBytes.AsSpan(offset, sizeof(int)));
        offset += sizeof(int);
        if (iterations < 100_000)
        {
            throw new InvalidOperationException("Wellalia license file key strength is invalid.");
        }

        var saltLength = protectedBytes[offset++];
        var nonceLength = protectedBytes[offset++];
        var tagLength = protectedBytes[offset++];
        // The strict <= demands at least one byte after the tag, so a blob that ends right after
        // its tag is rejected as incomplete.
        if (saltLength <= 0 || nonceLength <= 0 || tagLength <= 0 || protectedBytes.Length <= offset + saltLength + nonceLength + tagLength)
        {
            throw new InvalidOperationException("Wellalia license file is incomplete.");
        }

        var salt = protectedBytes.AsSpan(offset, saltLength);
        offset += saltLength;
        var nonce = protectedBytes.AsSpan(offset, nonceLength);
        offset += nonceLength;
        // The associated data runs from offset 0 through the nonce, the same bytes CreateV2Header
        // produced in Protect.
        var authenticatedData = protectedBytes.AsSpan(0, offset);
        var tag = protectedBytes.AsSpan(offset, tagLength);
        offset += tagLength;
        var cipher = protectedBytes.AsSpan(offset);
        var plain = new byte[cipher.Length];
        // The iteration count comes from the header, so blobs written with a different count still
        // decrypt.
        var key = DeriveKey(sharedSecret, salt, iterations);
        try
        {
            using var aesGcm = new AesGcm(key, tagLength);
            // Throws a CryptographicException on a tag mismatch, such as a wrong secret, header or
            // ciphertext.
            aesGcm.Decrypt(nonce, cipher, tag, plain, authenticatedData);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        return JsonSerializer.Deserialize<T>(plain, JsonOptions) ?? throw new InvalidOperationException("Wellalia license file payload is invalid.");
    }

    /// <summary>
    /// The V1 layout is magic, nonce size byte, tag size byte, nonce, tag, then ciphertext, with no
    /// salt or iteration fields.
    /// </summary>
    private static T? UnprotectV1<T>(byte[] protectedBytes, string sharedSecret)
    {
        if (protectedBytes.Length < MagicV1.Length + 2)
        {
            throw new InvalidOperationException("Wellalia license file is incomplete.");
        }

        if (!protectedBytes.AsSpan(0, MagicV1.Length).SequenceEqual(MagicV1))
        {
            throw new InvalidOperationException("Wellalia license file format is invalid.");
        }

        var offset = MagicV1.Length;
        var nonceLength = protectedBytes[offset++];
        var tagLength = protectedBytes[offset++];
        if (nonceLength <= 0 || tagLength <= 0 || protectedBytes.Length <= offset + nonceLength + tagLength)
        {
            throw new InvalidOperationException("Wellalia license file is incomplete.");
        }

        var nonce = protectedBytes.AsSpan(offset, nonceLength);
        offset += nonceLength;
        var tag = protectedBytes.AsSpan(offset, tagLength);
        offset += tagLength;
        var cipher = protectedBytes.AsSpan(offset);
        var plain = new byte[cipher.Length];
        // The key is the 32-byte SHA-256 of the UTF-8 secret, with no salt, so the same secret
        // always yields the same key.
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(sharedSecret));
        try
        {
            using var aesGcm = new AesGcm(key, tagLength);
            aesGcm.Decrypt(nonce, cipher, tag, plain, MagicV1);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        return JsonSerializer.Deserialize<T>(plain, JsonOptions) ?? throw new InvalidOperationException("Wellalia license file payload is invalid.");
    }

    private static byte[] DeriveKey(string sharedSecret, ReadOnlySpan<byte> salt, int iterations)
    {
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sharedSecret), salt.ToArray(), iterations, HashAlgorithmName.SHA256, KeyLength);
    }

    public static async Task WriteProtectedAsync<T>(string path, T value, string sharedSecret)
    {
        // Resolving the full path first gives a bare file name a parent directory to create; a
        // root path yields null and creation is skipped.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllBytesAsync(path, Protect(value, sharedSecret));
    }

    /// <summary>
    /// Read, decryption and parsing exceptions all reach the caller unchanged.
    /// </summary>
    public static async Task<T?> ReadProtectedAsync<T>(string path, string sharedSecret)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        return Unprotect<T>(bytes, sharedSecret);
    }
}
