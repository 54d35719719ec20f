using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Belrivel.Passwords.Link;

namespace Belrivel.Passwords.Sync;

/// <summary>
/// Device sync: each credential record is sealed with AES-256-GCM under the
/// group's per-epoch key (<see cref="SyncKeys"/>). A blob carries a 17-byte
/// header (format byte, big-endian epoch, 12-byte IV), and the AAD binds the
/// label, group id, server-side item id and epoch. The server only ever stores
/// ciphertext; it is never shown plaintext or a key.
/// </summary>
public static class SyncCrypto
{
    /// <summary>AEGX blob format version (byte 0).</summary>
    public const byte BlobFormat = 1;

    /// <summary>
    /// Byte 0 is the format, bytes 1-4 the big-endian epoch and bytes 5-16 the IV; Open reads the
    /// IV at offset 5.
    /// </summary>
    private const int HeaderLen = 17; // 1 format + 4 epoch + 12 iv
    private const int TagLen = 16;

    // --------------------------------------------------------- key derivation --

    /// <summary>
    /// The stable 16-byte server-side id that does NOT reveal the domain or entry
    /// id: HMAC-SHA256(iidKey, utf8(kind + "|" + entryId)), first 16 bytes.
    /// </summary>
    public static string ItemId(SyncKeys k, string kind, string entryId)
        => LinkCrypto.B64u(HMACSHA256.HashData(k.Iid, Encoding.UTF8.GetBytes(kind + "|" + entryId)).AsSpan(0, 16));

    /// <summary>
    /// The AAD binds the blob to its group, item id and epoch, so a blob copied to another item or
    /// group fails authentication.
    /// </summary>
    private static byte[] Aad(string groupId, string iid, int epoch)
        => Encoding.UTF8.GetBytes($"{SyncKeys.Label}|{groupId}|{iid}|{epoch}");

    // ---------------------------------------------------------------- record --

    /// <summary>Seal a padded record to a base64url(no-pad) string; byte 0 is the format version.</summary>
    public static string Seal(SyncKeys k, string groupId, string iid, ReadOnlySpan<byte> plaintext, byte[]? iv = null)
    {
        // A fresh random 12-byte IV is used unless a caller passes one; the same IV must never be
        // reused under one Enc key.
        var nonce = iv ?? RandomNumberGenerator.GetBytes(12);
        if (nonce.Length != 12)
        {
            throw new ArgumentException("iv must be 12 bytes");
        }

        var blob = new byte[HeaderLen + plaintext.Length + TagLen];
        blob[0] = BlobFormat;
        // The epoch is written as unsigned, and Derive only allows epochs of at least 1, so the
        // value read back always fits in an int.
        BinaryPrimitives.WriteUInt32BigEndian(blob.AsSpan(1, 4), (uint)k.Epoch);
        nonce.CopyTo(blob, 5);

        using var gcm = new AesGcm(k.Enc, TagLen);
        gcm.Encrypt(nonce, plaintext, blob.AsSpan(HeaderLen, plaintext.Length), blob.AsSpan(HeaderLen + plaintext.Length, TagLen), Aad(groupId, iid, k.Epoch));

        return LinkCrypto.B64u(blob);
    }

    /// <summary>
    /// The epoch in a sealed blob's header, so a caller can tell "a group key we
    /// do not have" from "a damaged blob" before giving up on it. Throws
    /// <see cref="SyncFormatException"/> if the blob is not valid base64url no-pad
    /// or is too short to hold a header.
    /// </summary>
    public static int BlobEpoch(string blobB64)
    {
        byte[] blob;
        try
        {
            blob = LinkCrypto.B64uDecode(blobB64);
        }
        catch (FormatException)
        {
            throw new SyncFormatException("malformed");
        }

        // The minimum length requires at least one byte of ciphertext beyond the header and tag.
        if (blob.Length < HeaderLen + TagLen + 1 || blob[0] != BlobFormat)
        {
            throw new SyncFormatException("malformed");
        }

        return (int)BinaryPrimitives.ReadUInt32BigEndian(blob.AsSpan(1, 4));
    }

    /// <summary>
    /// Open a sealed blob produced by <see cref="Seal"/>. Throws
    /// <see cref="SyncFormatException"/> on a malformed blob, an epoch that does
    /// not match <paramref name="k"/>, or an authentication failure.
    /// </summary>
    public static byte[] Open(SyncKeys k, string groupId, string iid, string blobB64)
    {
        byte[] blob;
        try
        {
            blob = LinkCrypto.B64uDecode(blobB64);
        }
        catch (FormatException)
        {
            throw new SyncFormatException("malformed");
        }

        if (blob.Length < HeaderLen + TagLen + 1 || blob[0] != BlobFormat)
        {
            throw new SyncFormatException("malformed");
        }

        var epoch = (int)BinaryPrimitives.ReadUInt32BigEndian(blob.AsSpan(1, 4));
        // A mismatch is reported as "epoch" rather than "decrypt", so the caller can fetch the
        // right key instead of treating the blob as damaged.
        if (epoch != k.Epoch)
        {
            throw new SyncFormatException("epoch");
        }

        var plainLen = blob.Length - HeaderLen - TagLen;
        var plaintext = new byte[plainLen];
        try
        {
            using var gcm = new AesGcm(k.Enc, TagLen);
            gcm.Decrypt(blob.AsSpan(5, 12), blob.AsSpan(HeaderLen, plainLen), blob.AsSpan(HeaderLen + plainLen, TagLen), plaintext, Aad(groupId, iid, epoch));
        }
        catch (CryptographicException)
        {
            // Clears whatever was decrypted before throwing, since nothing unauthenticated should
            // be left behind.
            CryptographicOperations.ZeroMemory(plaintext);
            throw new SyncFormatException("decrypt");
        }

        return plaintext;
    }
}
