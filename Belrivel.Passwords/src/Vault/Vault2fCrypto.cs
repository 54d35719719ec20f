using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// Two-of-three second authentication: the pure key math.
///
/// Each authenticator contributes a secret; a pair of secrets is run
/// through HKDF into a KEK that wraps a random 256-bit DEK, so any two of
/// the three unwrap it.
/// </summary>
public static class Vault2fCrypto
{
    public const string Label = "belrivel-pc-vault-2f-v1";
    public const int Iterations = 600000;           // Vault lock PBKDF2

    public const string PinPhone = "pin+phone";
    public const string PinRec = "pin+rec";
    public const string PhoneRec = "phone+rec";

    // The PC has no phone, so its hardware-bound device secret stands in
    // for it in the pairs used on THIS device.
    public const string PinDev = "pin+dev";
    public const string DevRec = "dev+rec";

    /// <summary>
    /// The salt has the same text as Label, so it only separates these HKDF outputs from other uses
    /// of the same input.
    /// </summary>
    private static readonly byte[] Salt =
        System.Text.Encoding.UTF8.GetBytes(Label);

    public static byte[] Hkdf(ReadOnlySpan<byte> ikm, ReadOnlySpan<byte> salt, string info, int len)
    {
        var okm = new byte[len];
        System.Security.Cryptography.HKDF.DeriveKey(
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            ikm, okm, salt, System.Text.Encoding.UTF8.GetBytes(info));
        return okm;
    }

    public static byte[] KPin(string pin, ReadOnlySpan<byte> pinSalt, int iterations)
    {
        var pinBytes = System.Text.Encoding.UTF8.GetBytes(pin);
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(pinBytes, pinSalt, iterations, HashAlgorithmName.SHA256, 32);
        }
        finally { CryptographicOperations.ZeroMemory(pinBytes); }
    }

    /// <summary>
    /// The recovery secret is expanded under its own "rec" info string, keeping it on a different
    /// branch from the pin and kek derivations.
    /// </summary>
    public static byte[] KRec(ReadOnlySpan<byte> rc16) => Hkdf(rc16, Salt, "rec", 32);

    /// <summary>The PIN authenticator's KEK secret on THIS PC: the PIN
    /// derivation mixed with the device signature, so it cannot be
    /// computed off this machine.</summary>
    public static byte[] PinHw(ReadOnlySpan<byte> kPin, ReadOnlySpan<byte> sig, string vaultId)
    {
        var ikm = new byte[kPin.Length + sig.Length];
        kPin.CopyTo(ikm);
        sig.CopyTo(ikm.AsSpan(kPin.Length));
        // Mixing the vault id into the info string means the same PIN and signature give different
        // secrets for different vaults.
        try { return Hkdf(ikm, Salt, "pinhw|" + vaultId, 32); }
        finally { CryptographicOperations.ZeroMemory(ikm); }
    }

    /// <summary>A 16-byte verifier on its own HKDF branch of the PIN
    /// secret.</summary>
    public static byte[] PinVerifier(ReadOnlySpan<byte> kPin, string vaultId)
        => Hkdf(kPin, Salt, "pinverify|" + vaultId, 16);

    public static byte[] Kek(string pair, ReadOnlySpan<byte> first,
                             ReadOnlySpan<byte> second, string vaultId)
    {
        var ikm = new byte[first.Length + second.Length];
        first.CopyTo(ikm);
        second.CopyTo(ikm.AsSpan(first.Length));
        // The pair name and vault id are in the info string, so one secret combination yields a
        // distinct KEK per pair and per vault.
        try { return Hkdf(ikm, Salt, "kek|" + pair + "|" + vaultId, 32); }
        finally { CryptographicOperations.ZeroMemory(ikm); }
    }

    /// <summary>
    /// The same pair and vault id are also bound as GCM associated data, so a wrap presented under
    /// another pair or vault fails authentication.
    /// </summary>
    private static byte[] Aad(string pair, string vaultId)
        => Encoding.UTF8.GetBytes($"{Label}|{pair}|{vaultId}");

    /// <summary>nonce || ciphertext || tag, 60 bytes, unpadded base64url.</summary>
    public static string Wrap(ReadOnlySpan<byte> kek, string pair, string vaultId,
                              ReadOnlySpan<byte> dek, byte[]? iv = null)
    {
        iv ??= RandomNumberGenerator.GetBytes(12);
        // For a 32-byte DEK this is 12 + 32 + 16 = 60 bytes, the only length Unwrap accepts.
        var wire = new byte[12 + dek.Length + 16];
        iv.CopyTo(wire, 0);
        using var gcm = new AesGcm(kek, 16);
        gcm.Encrypt(iv, dek, wire.AsSpan(12, dek.Length),
                    wire.AsSpan(12 + dek.Length, 16), Aad(pair, vaultId));
        return LinkCrypto.B64u(wire);
    }

    /// <summary>Null on any failure: wrong key, wrong pair, wrong vault id,
    /// or a tampered wrap.</summary>
    public static byte[]? Unwrap(ReadOnlySpan<byte> kek, string pair, string vaultId, string wrap)
    {
        byte[] wire;
        try { wire = LinkCrypto.B64uDecode(wrap); }
        catch (FormatException) { return null; }
        // Anything other than a 60-byte wire or a 32-byte KEK is rejected before AesGcm is
        // constructed, which would otherwise throw.
        if (wire.Length != 60 || kek.Length != 32) return null;
        var dek = new byte[32];
        try
        {
            using var gcm = new AesGcm(kek, 16);
            gcm.Decrypt(wire.AsSpan(0, 12), wire.AsSpan(12, 32),
                        wire.AsSpan(44, 16), dek, Aad(pair, vaultId));
            return dek;
        }
        catch (CryptographicException) { CryptographicOperations.ZeroMemory(dek); return null; }
    }

    public static string WrapPair(string pair, ReadOnlySpan<byte> first, ReadOnlySpan<byte> second,
                                  string vaultId, ReadOnlySpan<byte> dek, byte[]? iv = null)
    {
        var kek = Kek(pair, first, second, vaultId);
        try { return Wrap(kek, pair, vaultId, dek, iv); }
        finally { CryptographicOperations.ZeroMemory(kek); }
    }

    public static byte[]? UnwrapPair(string pair, ReadOnlySpan<byte> first, ReadOnlySpan<byte> second,
                                     string vaultId, string wrap)
    {
        var kek = Kek(pair, first, second, vaultId);
        try { return Unwrap(kek, pair, vaultId, wrap); }
        finally { CryptographicOperations.ZeroMemory(kek); }
    }

    public static string NewVaultId() => LinkCrypto.RandomB64u(16);

    // The recovery code: 16 random bytes in SyncPairing's typed-code form.
    public static string RecoveryCode(ReadOnlySpan<byte> rc16) => SyncPairing.TypedCode(rc16);

    // Returns null unless the input is purely a typed recovery code: no
    // colon, and it must normalize as one.
    public static byte[]? ParseRecoveryCode(string input)
    {
        // A colon-bearing input is refused here, so only a bare typed code is handed on to
        // SyncPairing.Parse.
        if (input == null || input.Contains(':') || SyncRecovery.Normalize(input) == null) return null;
        return SyncPairing.Parse(input, out var kind);
    }

    /// <summary>The trailing group of a code: everything after its last
    /// dash.</summary>
    public static string LastGroup(string code)
        => code[(code.LastIndexOf('-') + 1)..];

    // All three pairs: any two authenticators unwrap the DEK.
    public static readonly IReadOnlyList<string> Pairs = new[] { PinPhone, PinRec, PhoneRec };

    // The pairs that make sense on this device.
    public static readonly IReadOnlyList<string> LocalPairs = new[] { PinDev, PinRec, DevRec };
}
