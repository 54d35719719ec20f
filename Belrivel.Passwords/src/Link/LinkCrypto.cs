using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Belrivel.Passwords.Link;

/// <summary>
/// Link protocol v1 — MUST match the Android side byte for byte. Wire format:
/// uncompressed P-256 points + AES-GCM ‖-concatenated ciphertext, all base64url. HKDF binds the
/// key to the recipient's pcId so a ciphertext can't be replayed to a different PC, and the
/// plaintext carries a timestamp so a captured message is rejected once it is stale.
/// </summary>
public static class LinkCrypto
{
    /// <summary>HKDF salt and info prefix.</summary>
    public const string Label = "belrivel-link-v1";

    /// <summary>Maximum age of the inner timestamp.</summary>
    public const long MaxAgeMs = 180_000;

    /// <summary>Ciphertext cap (before framing). A login is ~200 bytes; this bounds allocation on a hostile POST.</summary>
    public const int CtMaxBytes = 8192;

    /// <summary>base64url, unpadded — the fixed wire encoding for everything.</summary>
    public static string B64u(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Decode unpadded base64url; throws FormatException on anything else (including '=', '+', '/').</summary>
    public static byte[] B64uDecode(string? s)
    {
        // A length of 1 mod 4 can't come from any byte count, so it is refused before padding; an
        // empty string decodes to zero bytes.
        if (s is null || !B64uRe.IsMatch(s) || s.Length % 4 == 1) throw new FormatException("bad base64url");
        var std = s.Replace('-', '+').Replace('_', '/');
        // Unpadded base64url drops one or two '=', so both are restored before the standard
        // decoder runs.
        switch (std.Length % 4)
        {
            case 2: std += "=="; break;
            case 3: std += "="; break;
        }
        return Convert.FromBase64String(std);
    }

    public static string RandomB64u(int bytes) => B64u(RandomNumberGenerator.GetBytes(bytes));

    public static ECDiffieHellman NewKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>65-byte uncompressed SEC1 point: 04 ‖ X(32, left-padded) ‖ Y(32, left-padded).</summary>
    public static byte[] RawPublic(ECDiffieHellman key)
    {
        // Only the public point is exported, so the private scalar never leaves the key here.
        var p = key.ExportParameters(includePrivateParameters: false);
        var raw = new byte[65];
        raw[0] = 0x04;
        // The coordinates are padded to a fixed width so the 65-byte layout and the fingerprint
        // stay stable whatever width .NET returns.
        Fixed32(p.Q.X!).CopyTo(raw, 1);
        Fixed32(p.Q.Y!).CopyTo(raw, 33);
        return raw;
    }

    /// <summary>Import a 65-byte uncompressed point. The coordinates are copied, so nothing of the caller's array escapes.</summary>
    public static ECDiffieHellman ImportRawPublic(byte[] raw)
    {
        if (raw.Length != 65 || raw[0] != 0x04) throw new CryptographicException("not an uncompressed P-256 point");
        return ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = raw[1..33], Y = raw[33..65] },
        });
    }

    /// <summary>Left-pad/trim a field element to exactly 32 bytes (JCA emits P1363 fixed-width; .NET sometimes minimal).</summary>
    private static byte[] Fixed32(byte[] v)
    {
        // A shorter value gets leading zeros, e.g. 31 bytes become 00 ‖ v; a longer one keeps its
        // last 32 bytes.
        if (v.Length == 32) return v;
        if (v.Length < 32) return new byte[32 - v.Length].Concat(v).ToArray();
        return v[^32..];
    }

    // ---- Pairing confirm code ---------------------------------------------

    /// <summary>The first 32 bits of SHA-256(raw pub) as 10 decimal digits, split 5–5.</summary>
    public static string Fingerprint(string pcPubB64u) => Fingerprint(B64uDecode(pcPubB64u));

    /// <summary>Raw-bytes overload of <see cref="Fingerprint(string)"/>.</summary>
    public static string Fingerprint(byte[] pcPubRaw)
    {
        var d = SHA256.HashData(pcPubRaw);
        // The first four hash bytes are read big-endian into one uint, giving 0 to 4294967295,
        // which fits 10 digits.
        uint n = ((uint)d[0] << 24 | (uint)d[1] << 16 | (uint)d[2] << 8 | d[3]);
        var s = n.ToString("D10", System.Globalization.CultureInfo.InvariantCulture);
        return s[..5] + " " + s[5..];
    }

    // ---- Keys + payload ---------------------------------------------------

    /// <summary>HKDF-SHA256 → 32-byte message key (salt = "belrivel-link-v1"). Info binds the key to its pcId.</summary>
    public static byte[] MessageKey(byte[] z, string pcId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, z, 32,
            salt: Encoding.UTF8.GetBytes(Label),
            info: Encoding.UTF8.GetBytes($"{Label}|{pcId}"));

    /// <summary>
    /// Open a v1 envelope. 16-byte GCM tag per Android's <c>GCMParameterSpec(128, …)</c>.
    /// The returned message's <see cref="LinkMessage.Ts"/> has already been checked to be no older
    /// than <see cref="MaxAgeMs"/>; replay within that window is accepted.
    /// </summary>
    public static LinkMessage Open(ECDiffieHellman pcPriv, string pcId,
        string epkB64, string ivB64, string ctB64, long? nowMs = null)
    {
        byte[] epk, iv, ct;
        // Any decode failure becomes the same "malformed" drop, so callers only handle
        // LinkDropException.
        try { epk = B64uDecode(epkB64); iv = B64uDecode(ivB64); ct = B64uDecode(ctB64); }
        catch (FormatException) { throw new LinkDropException("malformed"); }

        // The ciphertext needs at least 17 bytes: the 16-byte tag plus one byte of plaintext. The
        // cap is checked before any key work.
        if (epk.Length != 65 || epk[0] != 0x04 || iv.Length != 12 || ct.Length < 17 || ct.Length > CtMaxBytes)
            throw new LinkDropException("malformed");

        byte[]? z = null, key = null, pt = null;
        try
        {
            using var peer = ImportRawPublic(epk);
            z = pcPriv.DeriveRawSecretAgreement(peer.PublicKey);
            key = MessageKey(z, pcId);

            // The plaintext is the ciphertext minus its trailing 16-byte tag, e.g. 216 bytes of ct
            // give 200 of plaintext.
            pt = new byte[ct.Length - 16];
            using (var gcm = new AesGcm(key, tagSizeInBytes: 16))
                gcm.Decrypt(iv, ct.AsSpan(0, ct.Length - 16), ct.AsSpan(ct.Length - 16), pt, Encoding.UTF8.GetBytes(pcId));

            // Parse runs inside the try, so the finally still wipes the plaintext after the
            // message strings are built.
            return Parse(pt, nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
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
    /// Parse the JSON inside the envelope. STRICT: the bytes must be valid UTF-8 holding a single
    /// JSON object; `v` and `ts` must be numbers, and text fields are only read when they are strings.
    /// </summary>
    public static LinkMessage Parse(byte[] pt, long nowMs)
    {
        JsonDocument doc;
        try
        {
            // A lenient decoder would replace bad bytes with U+FFFD and let them through; this one
            // throws instead.
            var json = StrictUtf8.GetString(pt); // throws on invalid UTF-8 (bad continuation, overlong, stray byte)
            doc = JsonDocument.Parse(json);
        }
        catch (Exception ex) when (ex is JsonException or System.Text.DecoderFallbackException or ArgumentException)
        {
            throw new LinkDropException("malformed");
        }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new LinkDropException("malformed");

            // The check is on the numeric value, so 1 and 1.0 both pass but "1" as a string does
            // not.
            if (!root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var vv) || vv != 1)
                throw new LinkDropException("malformed");
            if (!root.TryGetProperty("ts", out var tsEl) || tsEl.ValueKind != JsonValueKind.Number || !tsEl.TryGetDouble(out var tsd) || double.IsNaN(tsd) || double.IsInfinity(tsd))
                throw new LinkDropException("malformed");
            // The cast drops the fraction. Only an age over the limit is rejected, so a timestamp
            // in the future passes.
            var ts = (long)tsd;
            if (nowMs - ts > MaxAgeMs) throw new LinkDropException("stale");

            var type = Str(root, "type");
            // A missing or non-string type counts as a login.
            if (type.Length == 0 || type == "login")
                return new LinkMessage(LinkMessageKind.Login, ts)
                {
                    Title = Str(root, "t"),
                    Username = Str(root, "u"),
                    Password = Str(root, "p"),
                    Website = Str(root, "w"),
                };
            if (type == "hello")
                return new LinkMessage(LinkMessageKind.Hello, ts);
            if (type == "wallet")
            {
                var device = Str(root, "device");
                // exact Android shape: 32 hex chars, i.e. the first 16 bytes of sha256(uuid).
                // Canonicalize to lower case so the send gate and the advert's device_hash can't
                // disagree on case once a phone emits uppercase hex.
                if (device.Length != 32 || !device.All(Uri.IsHexDigit)) throw new LinkDropException("malformed");
                return new LinkMessage(LinkMessageKind.Wallet, ts) { Device = device.ToLowerInvariant() };
            }
            // The unknown type is capped so a large payload can't push a long string onward.
            return new LinkMessage(LinkMessageKind.Unknown, ts) { Type = type.Length > 32 ? type[..32] : type };
        }
    }

    /// <summary>
    /// A field that is missing or not a string reads as "", never null.
    /// </summary>
    private static string Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";

    private static readonly System.Text.RegularExpressions.Regex B64uRe =
        new(@"^[A-Za-z0-9_-]*$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}

public sealed record LinkMessage(LinkMessageKind Kind, long Ts)
{
    public string Title { get; init; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string Website { get; init; } = "";

    /// <summary>The phone's wallet-pairing session key — 32 lowercase hex chars (16 bytes of sha256(uuid)).
    /// Only ever the hashed form. Empty for any other message type.</summary>
    public string Device { get; init; } = "";

    /// <summary>The type of an unrecognised message, capped at 32 chars. Empty for known types.</summary>
    public string Type { get; init; } = "";

    // Keeps the credential fields out of logs.
    public override string ToString() => $"LinkMessage({Kind}, ts={Ts})";
}

public sealed class LinkDropException : Exception { public LinkDropException(string reason) : base(reason) { } }
