using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Belrivel.Passwords.Link;

namespace Belrivel.Passwords.Sync;

/// <summary>
/// The encrypted handshake that moves the shared friend-circle key onto a new
/// computer over its mailbox, confirmed by a six-digit code. Shares its
/// HKDF/HMAC/ECDH building blocks with <see cref="Link.LinkCrypto"/> but uses its
/// own labels and AAD.
/// </summary>
public static class SyncJoinCrypto
{
    /// <summary>The HKDF salt label; bytes must stay byte-for-byte identical.</summary>
    public const string Label = "belrivel-sync-join-v1";

    private const int KeyLen = 32;
    private const int NonceLen = 12;
    private const int TagLen = 16;

    /// <summary>A fresh 128-bit pairing secret.</summary>
    public static byte[] NewPairingSecret() => RandomNumberGenerator.GetBytes(16);

    private static byte[] Derive(ReadOnlySpan<byte> ikm, string info, int len) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm.ToArray(), len, Encoding.UTF8.GetBytes(Label), Encoding.UTF8.GetBytes(info));

    /// <summary>The opaque mailbox id derived from the pairing secret; nothing on the wire names the vault.</summary>
    public static string MailboxId(ReadOnlySpan<byte> ps) => LinkCrypto.B64u(Derive(ps, "jid", 16));

    /// <summary>
    /// A confirmation tag: only a holder of the secret can produce it.
    /// </summary>
    public static string Tag(ReadOnlySpan<byte> ps, ReadOnlySpan<byte> message)
    {
        var key = Derive(ps, "auth", KeyLen);
        try
        {
            return LinkCrypto.B64u(HMACSHA256.HashData(key, message));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Constant-time check of a claimed confirmation tag (base64url, no padding).</summary>
    public static bool CheckTag(ReadOnlySpan<byte> ps, ReadOnlySpan<byte> message, string tag)
    {
        byte[] given;
        try
        {
            given = LinkCrypto.B64uDecode(tag);
        }
        catch (FormatException)
        {
            return false;
        }

        // Both tags are compared as decoded bytes; the length check comes first because
        // FixedTimeEquals returns false for unequal lengths anyway.
        var expected = LinkCrypto.B64uDecode(Tag(ps, message));
        return given.Length == expected.Length && CryptographicOperations.FixedTimeEquals(given, expected);
    }

    /// <summary>The transcript both sides bind the confirmation code and the wrap to.</summary>
    public static string Transcript(ReadOnlySpan<byte> m1, ReadOnlySpan<byte> m2)
    {
        // The middle byte stays 0 and separates the two messages, so moving bytes from one side to
        // the other changes the hash.
        var joined = new byte[m1.Length + 1 + m2.Length];
        m1.CopyTo(joined);
        m2.CopyTo(joined.AsSpan(m1.Length + 1));
        return LinkCrypto.B64u(SHA256.HashData(joined));
    }

    private static byte[] SharedSecret(ECDiffieHellman mine, string peerPubB64)
    {
        using var peer = LinkCrypto.ImportRawPublic(LinkCrypto.B64uDecode(peerPubB64));
        return mine.DeriveRawSecretAgreement(peer.PublicKey);
    }

    private static byte[] FromZ(ReadOnlySpan<byte> z, ReadOnlySpan<byte> ps, string info, int len)
    {
        // Both the ECDH secret and the pairing secret go into the derivation, so a party holding
        // only one of them cannot compute the code or the wrap key.
        var ikm = new byte[z.Length + ps.Length];
        z.CopyTo(ikm);
        ps.CopyTo(ikm.AsSpan(z.Length));
        try
        {
            return Derive(ikm, info, len);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ikm);
        }
    }

    private static byte[] WrapKey(ECDiffieHellman mine, string peerPubB64, ReadOnlySpan<byte> ps, string transcript)
    {
        var z = SharedSecret(mine, peerPubB64);
        try
        {
            return FromZ(z, ps, "wrap|" + transcript, KeyLen);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(z);
        }
    }

    /// <summary>
    /// The six-digit code both sides compute after the key exchange; the computer
    /// shows it, the owner confirms it on the account device.
    /// </summary>
    public static string ConfirmationCode(ReadOnlySpan<byte> z, ReadOnlySpan<byte> ps, string transcript)
    {
        var sas = FromZ(z, ps, "sas|" + transcript, 4);
        // Reduces 32 bits modulo a million; the small bias this leaves toward lower codes is
        // accepted. D6 keeps leading zeros, so 42 shows as "000042".
        var code = BinaryPrimitives.ReadUInt32BigEndian(sas) % 1_000_000u;
        CryptographicOperations.ZeroMemory(sas);
        return code.ToString("D6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The code, computed from a stranger's public key, before the secret has been
    /// checked. Anything that does not decode as a key is reported as malformed,
    /// so every caller gets one shape of error to handle. Throws
    /// <see cref="SyncFormatException"/> if the peer public key is invalid.
    /// </summary>
    public static string ConfirmationCode(ECDiffieHellman mine, string peerPubB64, ReadOnlySpan<byte> ps, string transcript)
    {
        byte[] z;
        try
        {
            z = SharedSecret(mine, peerPubB64);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            throw new SyncFormatException("malformed");
        }

        try
        {
            return ConfirmationCode(z, ps, transcript);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(z);
        }
    }

    /// <summary>Wrap the friend-circle key: [12B nonce][ciphertext][16B tag], base64url, for the sync enrolment bundle.</summary>
    public static string Wrap(ECDiffieHellman mine, string peerPubB64, ReadOnlySpan<byte> ps, string transcript, ReadOnlySpan<byte> secret)
    {
        var key = WrapKey(mine, peerPubB64, ps, transcript);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceLen);
            var sealed_ = new byte[NonceLen + secret.Length + TagLen];
            nonce.CopyTo(sealed_, 0);
            using var gcm = new AesGcm(key, TagLen);
            // The AAD binds the wrapped key to this transcript, so it only opens on the handshake
            // it was made for.
            gcm.Encrypt(nonce, secret, sealed_.AsSpan(NonceLen, secret.Length), sealed_.AsSpan(NonceLen + secret.Length, TagLen), Encoding.UTF8.GetBytes("belrivel-sync-join-v1|" + transcript));
            return LinkCrypto.B64u(sealed_);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Opens <see cref="Wrap"/>. Throws <see cref="SyncFormatException"/> on a
    /// malformed blob or peer key, or on a decrypt failure.
    /// </summary>
    public static byte[] Unwrap(ECDiffieHellman mine, string peerPubB64, ReadOnlySpan<byte> ps, string transcript, string wrappedB64)
    {
        byte[] sealed_;
        try
        {
            sealed_ = LinkCrypto.B64uDecode(wrappedB64);
        }
        catch (FormatException)
        {
            throw new SyncFormatException("malformed");
        }

        // There must be at least one byte of ciphertext after the nonce and tag.
        if (sealed_.Length < NonceLen + TagLen + 1)
        {
            throw new SyncFormatException("malformed");
        }

        byte[] key;
        try
        {
            key = WrapKey(mine, peerPubB64, ps, transcript);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new SyncFormatException("malformed");
        }

        var plaintext = new byte[sealed_.Length - NonceLen - TagLen];
        try
        {
            using var gcm = new AesGcm(key, TagLen);
            gcm.Decrypt(sealed_.AsSpan(0, NonceLen), sealed_.AsSpan(NonceLen, plaintext.Length), sealed_.AsSpan(NonceLen + plaintext.Length, TagLen), plaintext, Encoding.UTF8.GetBytes("belrivel-sync-join-v1|" + transcript));
            return plaintext;
        }
        catch (CryptographicException)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw new SyncFormatException("decrypt");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
