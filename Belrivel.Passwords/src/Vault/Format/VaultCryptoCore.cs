/*
 * AES-GCM sealing and key-derivation helpers. A sealed box is laid out as a 12-byte random nonce,
 * the ciphertext and a 16-byte tag. The associated data is built from a type and an id, so a box
 * opened with a different pair fails authentication. HKDF and PBKDF2 both use SHA-256.
 */
using System.Text;
using System.Security.Cryptography;

namespace Belrivel.Passwords.Vault.Format;

public static class VaultCryptoCore
{
    public const int IvLen = 12;
    public const int TagLen = 16;
    public const int KeyLen = 32;
    public const int PinIterations = 310000;
    public const int SaltLen = 16;

    public static byte[] Random(int n) => RandomNumberGenerator.GetBytes(n);

    /// <summary>
    /// The text is encoded with JavaText.Utf8, which writes "?" for characters it cannot encode.
    /// </summary>
    public static byte[] Aad(string type, string id) => JavaText.Utf8.GetBytes("belrivel/v2/" + type + "/" + id);

    public static byte[] Seal(byte[] key, ReadOnlySpan<byte> plain, ReadOnlySpan<byte> aad)
    {
        if (key.Length != KeyLen) throw new ArgumentException("key must be 256-bit");
        var box = new byte[IvLen + plain.Length + TagLen];
        // Each Seal draws a fresh random nonce.
        RandomNumberGenerator.Fill(box.AsSpan(0, IvLen));
        using var gcm = new AesGcm(key, TagLen);
        gcm.Encrypt(box.AsSpan(0, IvLen), plain, box.AsSpan(IvLen, plain.Length),
            box.AsSpan(IvLen + plain.Length, TagLen), aad);
        return box;
    }

    public static byte[] Open(byte[] key, ReadOnlySpan<byte> box, ReadOnlySpan<byte> aad)
    {
        if (key.Length != KeyLen) throw new ArgumentException("key must be 256-bit");
        // A box shorter than nonce plus tag is rejected before AES-GCM runs. An empty plaintext
        // gives a 28-byte box.
        if (box.Length < IvLen + TagLen) throw new CryptographicException("too short");
        int cipherLen = box.Length - IvLen - TagLen;
        var p = new byte[cipherLen];
        using var gcm = new AesGcm(key, TagLen);
        gcm.Decrypt(box[..IvLen], box.Slice(IvLen, cipherLen), box[^TagLen..], p, aad);
        return p;
    }

    public static byte[] Hkdf(byte[] ikm, byte[]? salt, string info, int len = 32) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, len, salt ?? [], JavaText.Utf8.GetBytes(info));

    public static byte[] Pbkdf2(ReadOnlySpan<char> pass, byte[] salt, int iterations, int len = 32)
    {
        if (pass.IsEmpty) throw new ArgumentException("empty secret");
        if (iterations < 1) throw new ArgumentOutOfRangeException(nameof(iterations));
        // The strict encoder throws on lone surrogates, so malformed secrets are not silently
        // turned into replacement bytes.
        var p = new byte[JavaText.Strict.GetByteCount(pass)];
        try
        {
            JavaText.Strict.GetBytes(pass, p);
            return Rfc2898DeriveBytes.Pbkdf2(p, salt, iterations, HashAlgorithmName.SHA256, len);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(p);
        }
    }

    public static string Hex(ReadOnlySpan<byte> b) => Convert.ToHexString(b).ToLowerInvariant();
}
