using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belrivel.Passwords.Link;

/// <summary>
/// Link protocol v2. The message key folds the link secret into the ECDH secret:
/// <c>KL = HKDF(z ‖ klink, "belrivel-link-v2|msg|pcId|phoneId")</c>, and the AAD binds
/// <c>"belrivel-link-v2|pcId|phoneId"</c>. <see cref="PairKey"/> / <see cref="PairTag"/> derive the
/// pairing confirm key and tag from the pairing secret k. v1 stays available via
/// <see cref="SealV1"/> and <c>LinkCrypto.Open</c>.
/// </summary>
public static class LinkCryptoV2
{
    public const string Label = "belrivel-link-v2";
    /// <summary>
    /// 16 bytes, unlike the 32-byte PcSecret that LinkIdentity stores; PairKey and PairTag take
    /// only this length.
    /// </summary>
    public const int SecretBytes = 16;   // pairing secret k
    public const int TagBytes = 4;       // confirm tag
    public const int KeyBytes = 32;      // 256-bit key blocks

    // Canonical, duplicated VERBATIM in Android LinkCryptoV2 — a change needs the same change there.
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("belrivel-link-v2");

    /// <summary>Canonical base64url of the raw 65-byte uncompressed SEC1 P-256 point. Both the HKDF
    /// info and the confirm-tag message use this canonical string so they cannot diverge.</summary>
    public static string CanonicalPub(string pcPubB64u)
    {
        var raw = LinkCrypto.B64uDecode(pcPubB64u);
        // Decoding and re-encoding normalizes the string, so both sides hash and derive from the
        // same text.
        if (raw.Length != 65 || raw[0] != 0x04) throw new FormatException("not an uncompressed P-256 point");
        return LinkCrypto.B64u(raw);
    }

    /// <summary>HKDF-SHA256 with the shared salt; info-separated output.</summary>
    private static byte[] Hkdf(ReadOnlySpan<byte> ikm, string info, int len)
    {
        var outBytes = new byte[len];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, outBytes, salt: Salt, info: Encoding.UTF8.GetBytes(info));
        return outBytes;
    }

    /// <summary>Confirm key: <c>HKDF(k, "belrivel-link-v2|key|pcId|pub")</c>.</summary>
    public static byte[] PairKey(ReadOnlySpan<byte> k, string pcId, string pcPubB64u)
    {
        // The length is checked before any derivation, so a 32-byte PcSecret passed here throws
        // instead of yielding a key.
        if (k.Length != SecretBytes) throw new ArgumentException("pairing secret must be 16 bytes");
        return Hkdf(k, $"belrivel-link-v2|key|{pcId}|{CanonicalPub(pcPubB64u)}", KeyBytes);
    }

    /// <summary>Confirm tag: <c>HKDF(k, "belrivel-link-v2|pin|pcId|pub")</c>, 4 bytes.</summary>
    public static byte[] PairTag(ReadOnlySpan<byte> k, string pcId, string pcPubB64u)
    {
        if (k.Length != SecretBytes) throw new ArgumentException("pairing secret must be 16 bytes");
        return Hkdf(k, $"belrivel-link-v2|pin|{pcId}|{CanonicalPub(pcPubB64u)}", TagBytes);
    }

    /// <summary>Public wallet-session hash for v2 paired-client slots:
    /// SHA-256(CanonicalPub(pcPub)). Never includes pairing secret k.</summary>
    public static byte[] PubHash(string pcPubB64u) => SHA256.HashData(LinkCrypto.B64uDecode(CanonicalPub(pcPubB64u)));

    /// <summary>Message key: <c>HKDF(z ‖ klink, "belrivel-link-v2|msg|pcId|phoneId")</c>, 32 bytes.
    /// The concatenated input is wiped afterwards.</summary>
    public static byte[] MessageKey(ReadOnlySpan<byte> z, ReadOnlySpan<byte> klink, string pcId, string phoneId)
    {
        // z and klink are joined in that order; swapping them changes the key and breaks
        // compatibility with the phone.
        var ikm = new byte[z.Length + klink.Length];
        try
        {
            z.CopyTo(ikm);
            klink.CopyTo(ikm.AsSpan(z.Length));
            return Hkdf(ikm, $"belrivel-link-v2|msg|{pcId}|{phoneId}", KeyBytes);
        }
        finally { CryptographicOperations.ZeroMemory(ikm); }
    }

    /// <summary>AES-GCM associated data: UTF-8 of <c>"belrivel-link-v2|pcId|phoneId"</c>.</summary>
    public static byte[] Aad(string pcId, string phoneId) =>
        Encoding.UTF8.GetBytes($"belrivel-link-v2|{pcId}|{phoneId}");

    /// <summary>
    /// The PC → phone HELLO payload (v, type and ts only).
    /// </summary>
    public static byte[] HelloPayload(long tsMs) =>
        Encoding.UTF8.GetBytes("{\"v\":1,\"type\":\"hello\",\"ts\":" + tsMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");

    /// <summary>
    /// Open a v2 envelope: key = <see cref="MessageKey"/>, AAD = <see cref="Aad"/>, 16-byte GCM tag,
    /// then the same strict parse and freshness check as v1.
    /// </summary>
    public static LinkMessage Open(ECDiffieHellman pcPriv, string pcId, string phoneId, ReadOnlySpan<byte> klink,
        string epkB64, string ivB64, string ctB64, long? nowMs = null)
    {
        byte[] epk, iv, ct;
        try { epk = LinkCrypto.B64uDecode(epkB64); iv = LinkCrypto.B64uDecode(ivB64); ct = LinkCrypto.B64uDecode(ctB64); }
        catch (FormatException) { throw new LinkDropException("malformed"); }

        // klink must be 32 bytes; any other length is dropped as malformed before the ECDH runs.
        if (epk.Length != 65 || epk[0] != 0x04 || iv.Length != 12 || ct.Length < 17 || ct.Length > LinkCrypto.CtMaxBytes || klink.Length != KeyBytes)
            throw new LinkDropException("malformed");

        byte[]? z = null, key = null, pt = null;
        try
        {
            using var peer = LinkCrypto.ImportRawPublic(epk);
            z = pcPriv.DeriveRawSecretAgreement(peer.PublicKey);
            key = MessageKey(z, klink, pcId, phoneId);

            // The tag is the last 16 bytes of ct, the same framing as v1.
            pt = new byte[ct.Length - 16];
            using (var gcm = new AesGcm(key, tagSizeInBytes: 16))
                gcm.Decrypt(iv, ct.AsSpan(0, ct.Length - 16), ct.AsSpan(ct.Length - 16), pt, Aad(pcId, phoneId));

            // v2 reuses the v1 parser, so the inner JSON still carries v 1 and the same freshness
            // window.
            return LinkCrypto.Parse(pt, nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (CryptographicException) { throw new LinkDropException("decrypt"); }
        finally
        {
            if (z is not null) CryptographicOperations.ZeroMemory(z);
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            if (pt is not null) CryptographicOperations.ZeroMemory(pt);
        }
    }

    /// <summary>
    /// v2 seal: key = <see cref="MessageKey"/>, AAD = <see cref="Aad"/>, wire = base64url(epk) /
    /// base64url(iv) / base64url(ct‖tag). <paramref name="ephemeral"/> / <paramref name="iv"/> pin
    /// the sender half for test vectors; when neither is passed a fresh key and IV are minted.
    /// </summary>
    public static (string Epk, string Iv, string Ct) Seal(string pcPubB64u, string pcId, string phoneId,
        ReadOnlySpan<byte> klink, byte[] plaintext,
        ECDiffieHellman? ephemeral = null, byte[]? iv = null)
    {
        using var peer = LinkCrypto.ImportRawPublic(LinkCrypto.B64uDecode(CanonicalPub(pcPubB64u)));
        // A caller-supplied ephemeral key is not disposed here; the caller keeps ownership of it.
        var own = ephemeral ?? LinkCrypto.NewKey();
        try
        {
            var z = own.DeriveRawSecretAgreement(peer.PublicKey);
            var key = MessageKey(z, klink, pcId, phoneId);
            // A fixed IV is only for test vectors. Reusing one with the same key breaks GCM.
            var ivBytes = iv ?? RandomNumberGenerator.GetBytes(12);
            var ct = new byte[plaintext.Length + 16];
            using (var gcm = new AesGcm(key, tagSizeInBytes: 16))
                gcm.Encrypt(ivBytes, plaintext, ct.AsSpan(0, plaintext.Length), ct.AsSpan(plaintext.Length), Aad(pcId, phoneId));
            CryptographicOperations.ZeroMemory(z);
            CryptographicOperations.ZeroMemory(key);
            // Returns the sender's public point, the IV and ct‖tag, all unpadded base64url.
            return (LinkCrypto.B64u(LinkCrypto.RawPublic(own)), LinkCrypto.B64u(ivBytes), LinkCrypto.B64u(ct));
        }
        finally { if (ephemeral is null) own.Dispose(); }
    }

    /// <summary>
    /// v1 seal: AAD = UTF-8 pcId alone, key = <c>LinkCrypto.MessageKey</c> (info "belrivel-link-v1|pcId"),
    /// so a v1 client can open it.
    /// </summary>
    public static (string Epk, string Iv, string Ct) SealV1(string pcPubB64u, string pcId, byte[] plaintext)
    {
        // The peer key is not canonicalized here; the 65-byte check in ImportRawPublic is the only
        // shape check.
        using var peer = LinkCrypto.ImportRawPublic(LinkCrypto.B64uDecode(pcPubB64u));
        using var eph = LinkCrypto.NewKey();
        var z = eph.DeriveRawSecretAgreement(peer.PublicKey);
        var key = LinkCrypto.MessageKey(z, pcId);
        var iv = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[plaintext.Length + 16];
        using (var gcm = new AesGcm(key, tagSizeInBytes: 16))
            gcm.Encrypt(iv, plaintext, ct.AsSpan(0, plaintext.Length), ct.AsSpan(plaintext.Length),
                System.Text.Encoding.UTF8.GetBytes(pcId)); // v1 AAD
        CryptographicOperations.ZeroMemory(z);
        CryptographicOperations.ZeroMemory(key);
        return (LinkCrypto.B64u(LinkCrypto.RawPublic(eph)), LinkCrypto.B64u(iv), LinkCrypto.B64u(ct));
    }
}
