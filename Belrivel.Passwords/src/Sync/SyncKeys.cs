using System;
using System.Security.Cryptography;
using System.Text;

namespace Belrivel.Passwords.Sync;

/// <summary>
/// The per-epoch encryption key (Enc) and the identifier key (Iid) derived from
/// one friend-circle group key, kept in memory only for a vault that is
/// currently unlocked. Dispose zeroes both.
/// </summary>
public sealed class SyncKeys : IDisposable
{
    /// <summary>HKDF salt and info prefix; bytes must match between platforms exactly.</summary>
    public const string Label = "belrivel-sync-v1";

    /// <summary>The group-key generation these keys belong to.</summary>
    public int Epoch { get; }

    /// <summary>AES-256-GCM key that seals and opens record blobs.</summary>
    internal byte[] Enc { get; }

    /// <summary>HMAC-SHA256 key that derives the stable server-side id of each record.</summary>
    internal byte[] Iid { get; }

    private SyncKeys(int epoch, byte[] enc, byte[] iid)
    {
        Epoch = epoch;
        Enc = enc;
        Iid = iid;
    }

    /// <summary>A fresh 32-byte group key, for the device that creates a group.</summary>
    public static byte[] NewGroupKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Derive the Enc and Iid keys from a 32-byte group key. Throws
    /// <see cref="ArgumentException"/> on a bad group key length and
    /// <see cref="ArgumentOutOfRangeException"/> on a non-positive epoch.
    /// </summary>
    public static SyncKeys Derive(ReadOnlySpan<byte> vsk, int epoch)
    {
        if (vsk.Length != 32)
        {
            throw new ArgumentException("group key must be 32 bytes");
        }

        if (epoch < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(epoch));
        }

        var salt = Encoding.UTF8.GetBytes(Label);
        var ikm = vsk.ToArray();
        // The epoch is part of the info string, so each epoch has its own Enc key.
        var enc = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, salt, Encoding.UTF8.GetBytes($"{Label}|enc|{epoch}"));
        // Iid has no epoch in it, so ItemId stays the same across key rotations and an item keeps
        // its server id.
        var iid = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, salt, Encoding.UTF8.GetBytes($"{Label}|iid"));
        return new SyncKeys(epoch, enc, iid);
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(Enc);
        CryptographicOperations.ZeroMemory(Iid);
    }
}
