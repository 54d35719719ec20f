/*
 * Frames VaultCryptoCore output as a standalone blob of four tag bytes, a version byte, then the
 * sealed bytes, and Open checks that header before decrypting the rest.
 */
using System.Security.Cryptography;
using Belrivel.Passwords.Vault.Format;

namespace Belrivel.Passwords.Vault.Items;

/// <summary>
/// A standalone sealed-file blob.
/// </summary>
internal static class SealedFile
{
    private const byte V2 = 2;
    private static readonly byte[] Magic = "AGXV"u8.ToArray();

    /// <summary>Seals plaintext to a standalone blob.</summary>
    public static byte[] Wrap(byte[] key, ReadOnlySpan<byte> plain, byte[] aad)
    {
        var sealed_ = VaultCryptoCore.Seal(key, plain, aad);
        var result = new byte[5 + sealed_.Length];
        Magic.CopyTo(result, 0);
        result[4] = V2;
        sealed_.CopyTo(result, 5);
        return result;
    }

    /// <summary>Opens a standalone sealed blob.</summary>
    public static byte[] Open(byte[] key, byte[] file, byte[] aad)
    {
        // Anything under 33 bytes (5-byte header plus 28) or with a wrong tag or version is
        // rejected before decryption.
        if (file.Length < 5 + 28 || !file.AsSpan(0, 4).SequenceEqual(Magic) || file[4] != V2)
            throw new VaultException("not_a_vault");
        // Decryption failures surface as "decrypt", separate from "not_a_vault" format errors.
        try { return VaultCryptoCore.Open(key, file.AsSpan(5), aad); }
        catch (CryptographicException ex) { throw new VaultException("decrypt", ex); }
    }
}
