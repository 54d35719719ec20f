using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belrivel.Passwords.Link;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// Crypto of the laptop-login approval. A <i>sibling</i> scheme to the secure link, never a
/// reuse of it — the <c>Vault2fCrypto</c> pattern with its own HKDF salt and labels.
///
/// The 16-byte secret <c>s</c> (base64url in the QR, never on the relay) is expanded into
/// <c>K_auth</c> via HKDF. <c>Tag</c> signs <i>every</i> message, so the PC can tell which
/// vault a message is from and drops a forgery without surfacing anything to the user. The
/// human's approval is the AES-GCM seal under <c>K_resp</c>, which mixes in the live vault key
/// <c>VSK</c>, so only the holder of that key can produce it.
/// </summary>
public static class VaultUnlockCrypto
{
    // The HKDF salt every unlock key is derived over.
    static readonly byte[] Salt = Encoding.UTF8.GetBytes(Label);

    public const string Label = "belrivel-vault-unlock-v1";
    public const string Scheme = "belrivel://vault"; // the unlock kind (no op param); v1

    /// <summary>The op that asks the phone to approve an unlock.</summary>
    public const string OpUnlock = "unlock";

    /// <summary>The op that asks the phone to approve an enrolment.</summary>
    public const string OpEnrol = "enrol";

    /// <summary>The one-way pairing id the vault sees — base64url of <c>HKDF(s, jid)</c> (16 B).</summary>
    public static string Jid(ReadOnlySpan<byte> s) => LinkCrypto.B64u(Vault2fCrypto.Hkdf(s, Salt, "jid", 16));

    /// <summary>The 32-byte request-tag key: HKDF of the secret with the <i>auth</i> label. The relay only ever sees tags made with it, never <c>s</c>.</summary>
    public static byte[] Kauth(ReadOnlySpan<byte> s) => Vault2fCrypto.Hkdf(s, Salt, "auth", 32);

    /// <summary>
    /// The 32-byte approval key: HKDF over the secret concatenated with the live vault key
    /// <c>VSK</c>, for this request's <b>op</b> and <b>vault</b>. The op binding is the whole
    /// point — without it a sealed <c>enrol</c> grant would unseal the very same <c>unlock</c>
    /// request, so one tap could authorise a <i>different</i> operation than the one shown; with
    /// it that is a GCM authentication failure.
    /// </summary>
    public static byte[] Kresp(ReadOnlySpan<byte> s, ReadOnlySpan<byte> vsk, string op, string vaultId)
    {
        // The secret and VSK are joined in that order as the HKDF input, so both the QR holder and
        // the VSK holder are needed to get the same key.
        var ikm = new byte[s.Length + vsk.Length];
        s.CopyTo(ikm);
        vsk.CopyTo(ikm.AsSpan(s.Length));
        try
        {
            // The op and vault id are joined with '|' into the HKDF info, so an unlock key and an
            // enrol key for the same vault are unrelated.
            return Vault2fCrypto.Hkdf(ikm, Salt, "resp|" + op + "|" + vaultId, 32);
        }
        finally
        {
            // The buffer holds a copy of both the secret and VSK, so it is wiped even when HKDF
            // throws.
            CryptographicOperations.ZeroMemory(ikm);
        }
    }

    // ---- Vault → PC: every message is <tag>.<body> ----

    /// <summary>The tag over an exact message string (UTF-8) — base64url(HMAC-SHA-256(K_auth, message)).</summary>
    public static string Tag(ReadOnlySpan<byte> s, string message)
    {
        var k = Kauth(s);
        try
        {
            return LinkCrypto.B64u(HMACSHA256.HashData(k, Encoding.UTF8.GetBytes(message)));
        }
        finally
        {
            // K_auth is wiped after every call and derived again the next time, so no copy of it
            // stays in memory.
            CryptographicOperations.ZeroMemory(k);
        }
    }

    /// <summary><c>&lt;base64url(tag)&gt;.&lt;body&gt;</c> — what the vault posts, and what <see cref="Open"/> reads back. The body is the tagged message.</summary>
    public static string Envelope(ReadOnlySpan<byte> s, string message) => Tag(s, message) + "." + message;

    /// <summary>
    /// Opens a vault message: splits the tag off, verifies it in constant time, and returns the
    /// message — or <c>null</c> for anything not from this vault (too short, a missing <c>.</c>,
    /// a bad tag, a non-base64url tag). A forgery drops like any corrupt message; the user never sees it.
    /// </summary>
    public static string? Open(ReadOnlySpan<byte> s, string body)
    {
        // base64url(tag) is 43 chars, then the '.', then the tagged message.
        if (body == null || body.Length < 45 || body[43] != '.')
            return null;

        // Offset 44 is the 43 tag characters plus the dot; anything after it, further dots
        // included, is the message itself.
        var message = body[44..];
        byte[] tag;
        try
        {
            // A 43-character base64url string carries 258 bits, so it decodes to the 32 bytes of
            // an HMAC-SHA-256 tag.
            tag = LinkCrypto.B64uDecode(body[..43]);
        }
        catch (FormatException)
        {
            return null;
        }

        // The expected tag goes back through base64url so both sides are raw 32-byte arrays; the
        // length check must come first because FixedTimeEquals only runs in constant time on
        // equal-length inputs.
        var expected = LinkCrypto.B64uDecode(Tag(s, message));
        return tag.Length == expected.Length && CryptographicOperations.FixedTimeEquals(tag, expected)
            ? message
            : null;
    }

    // ---- Phone → PC: the peer's approval ----

    // The op and vault are authenticated as AAD as well as mixed into the key, so a grant sealed
    // for one request never opens for another.
    static byte[] Aad(string op, string vaultId) => Encoding.UTF8.GetBytes(Label + "|" + op + "|" + vaultId);

    /// <summary>
    /// Seals <c>kPhone</c> under the approval key — base64url(IV ‖ CT ‖ tag), with the VSK and
    /// the op/vault mixed into the key and the op/vault also authenticated as AAD.
    /// </summary>
    public static string SealGrant(ReadOnlySpan<byte> kresp, string op, string vaultId, ReadOnlySpan<byte> kPhone, byte[]? iv = null)
    {
        // A fresh random 12-byte IV is taken unless one is passed in. Reusing an IV under the same
        // key breaks GCM, so a supplied IV must never repeat for a given kresp.
        iv ??= RandomNumberGenerator.GetBytes(12);
        // The envelope is IV ‖ ciphertext ‖ tag, and GCM's ciphertext is the same length as the
        // plaintext. For a 32-byte kPhone that is 60 bytes, the size OpenGrant insists on.
        var env = new byte[12 + kPhone.Length + 16];
        iv.CopyTo(env, 0);
        using var gcm = new AesGcm(kresp, 16);
        gcm.Encrypt(iv, kPhone, env.AsSpan(12, kPhone.Length), env.AsSpan(12 + kPhone.Length, 16), Aad(op, vaultId));
        return LinkCrypto.B64u(env);
    }

    /// <summary>
    /// Opens a sealed grant — the 32-byte <c>K_phone</c>, or <c>null</c> on <b>any</b> failure: a
    /// bad encoding or length, a bad tag, but equally the wrong VSK, a wrong op or vault, or a
    /// grant sealed to a different request.
    /// </summary>
    public static byte[]? OpenGrant(ReadOnlySpan<byte> kresp, string op, string vaultId, string w)
    {
        byte[] env;
        try
        {
            env = LinkCrypto.B64uDecode(w);
        }
        catch (FormatException)
        {
            return null;
        }
        // A 32-byte K_phone sealed with a 12-byte IV and a 16-byte tag gives 12 + 32 + 16 = 60
        // bytes; any other length cannot be a grant.
        if (env.Length != 60)
            return null;

        var kp = new byte[32];
        try
        {
            using var gcm = new AesGcm(kresp, 16);
            // The slices follow the layout SealGrant writes: IV at 0–11, ciphertext at 12–43, tag
            // at 44–59. The same op and vault must be given here, or the AAD differs and the open
            // fails.
            gcm.Decrypt(env.AsSpan(0, 12), env.AsSpan(12, 32), env.AsSpan(44, 16), kp, Aad(op, vaultId));
            return kp;
        }
        catch (CryptographicException)
        {
            // A failed decrypt may already have written to kp, so it is wiped before returning
            // null.
            CryptographicOperations.ZeroMemory(kp);
            return null;
        }
    }

    // ---- The messages themselves — JSON, UTF-8 ----

    /// <summary>The JSON a grant wraps (before <see cref="Envelope"/>; the tag binds it).</summary>
    public static string GrantMessage(string op, string dev, string w) =>
        "{\"type\":\"grant\",\"op\":" + JsonSerializer.Serialize(op) + ",\"dev\":" + JsonSerializer.Serialize(dev) + ",\"w\":" + JsonSerializer.Serialize(w) + "}";

    /// <summary>The JSON a deny wraps — <i>no</i> <c>w</c>.</summary>
    public static string DenyMessage(string op, string dev) =>
        "{\"type\":\"deny\",\"op\":" + JsonSerializer.Serialize(op) + ",\"dev\":" + JsonSerializer.Serialize(dev) + "}";

    /// <summary>
    /// The <c>belrivel://vault</c> text encoded as a QR — the op, base64url S, the vault id, and the
    /// PC's display name (percent-encoded, capped at 64 chars). <b>Never</b> posted to the relay —
    /// that would let the relay pair. The QR is the only way to learn <c>S</c>.
    /// </summary>
    public static string QrLink(string op, ReadOnlySpan<byte> s, string vaultId, string pcName) =>
        $"{Scheme}?v=1&op={op}&s={LinkCrypto.B64u(s)}&p={vaultId}&n={Uri.EscapeDataString(pcName.Length > 64 ? pcName[..64] : pcName)}";

    /// <summary>The parsed form of an <c>belrivel://vault</c> link — everything the structural check needs.</summary>
    public sealed record QrInfo(string Op, byte[] S, string VaultId, string PcName);

    /// <summary>
    /// <b>Structural validation only — not authentication</b>. Confirms
    /// <c>belrivel://vault?v=1&amp;op=…&amp;s=…&amp;p=…</c>, <c>op</c> in {unlock, enrol},
    /// <c>s</c> = base64url of 16 bytes, <c>p</c> = 22 chars. <c>null</c> on any malformation.
    /// </summary>
    public static QrInfo? ParseQr(string link)
    {
        // A null link is treated as empty and then fails the scheme check below.
        link = (link ?? "").Trim();
        if (!link.StartsWith(Scheme + "?", StringComparison.Ordinal))
            return null;

        string? v = null, op = null, s = null, p = null, n = null;
        // The query string is split on '&' only; a key that appears more than once keeps its last
        // value, and unknown keys are ignored.
        foreach (var kv in link[(Scheme.Length + 1)..].Split('&'))
        {
            var eq = kv.IndexOf('=');
            // A pair with no '=' or an empty key is skipped rather than rejected.
            if (eq <= 0)
                continue;
            try { var value = Uri.UnescapeDataString(kv[(eq + 1)..]); var key = kv[..eq];
                if (key == "v") v = value; else if (key == "op") op = value; else if (key == "s") s = value; else if (key == "p") p = value; else if (key == "n") n = value; }
            catch (UriFormatException) { return null; }
        }

        // n is optional; every other field must be present and well-formed.
        if (v != "1" || (op != OpUnlock && op != OpEnrol) || s == null || p == null || p.Length != 22)
            return null;
        byte[] secret;
        try { secret = LinkCrypto.B64uDecode(s); }
        catch (FormatException) { return null; }
        // Only a 16-byte secret is accepted, the length QrLink is expected to encode.
        return secret.Length != 16 ? null : new QrInfo(op, secret, p, n ?? "");
    }
}
