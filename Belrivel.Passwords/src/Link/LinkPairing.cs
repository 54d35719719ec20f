/*
 * Encodes a PC's pairing offer for a phone in two forms and reads either form back. QrLink builds
 * a query-string link with the six-digit relay code, the base64url secret, a hash of the PC public
 * key and the escaped PC name. TypedCode packs the relay code, the secret and a four-byte tag into
 * 36 base32 characters grouped by dashes. Parse accepts either form and returns a Parsed record
 * that holds a PubHash for links or a Tag for typed codes. Verify then checks whichever of the two
 * is present against this PC's id and public key.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Belrivel.Passwords.Link;

/// <summary>
/// 手机配对码。二维码标签：<c>belrivel://link?v=2&amp;c=中继码&amp;k=base64url(16 字节秘密)
/// &amp;h=base64url(PC 公钥哈希)&amp;n=名字</c>；手填串为 36 字符 base32（中继码 20 bit +
/// 16 字节秘密 + 4 字节标签），每 4 字符一道横线。</summary>
public static class LinkPairing
{
    /// <summary>
    /// Parse matches this prefix without regard to case and requires a '?' right after it.
    /// </summary>
    public const string Scheme = "belrivel://link";
    public const int TypedChars = 36;
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    // ---------------- 二维码 v2 ----------------

    /// <summary>二维码标签：中继码、配对秘密、PC 公钥哈希与 URL 编码的名字。</summary>
    public static string QrLink(string relayCode, ReadOnlySpan<byte> secret, string pcPubB64u, string pcName)
    {
        CheckCode(relayCode);
        if (secret.Length != LinkCryptoV2.SecretBytes)
        {
            throw new ArgumentException("pairing secret must be 16 bytes");
        }
        return $"{Scheme}?v=2&c={relayCode}&k={LinkCrypto.B64u(secret)}&h={LinkCrypto.B64u(LinkCryptoV2.PubHash(pcPubB64u))}&n={Uri.EscapeDataString(pcName)}";
    }

    /// <summary>手填串 = 中继码（20 bit） + 配对秘密（16 字节） + 标签（4 字节），共 180 bit
    /// → 36 个 base32 字符，每 4 字符前插一道横线。</summary>
    public static string TypedCode(string relayCode, ReadOnlySpan<byte> secret, ReadOnlySpan<byte> tag)
    {
        CheckCode(relayCode);
        if (secret.Length != LinkCryptoV2.SecretBytes || tag.Length != LinkCryptoV2.TagBytes)
        {
            throw new ArgumentException("bad pairing secret / tag");
        }
        // This holds 180 bits. The first 20 hold the relay code, which fits because 999999 is
        // below 2^20. The other 160 hold the 20-byte secret-plus-tag payload, most significant bit
        // first.
        var bits = new bool[TypedChars * 5];
        // CheckCode above has already ensured six ASCII digits, so this parse cannot fail.
        var code = int.Parse(relayCode, CultureInfo.InvariantCulture);
        for (var i = 0; i < 20; i++)
        {
            bits[i] = ((code >> (19 - i)) & 1) == 1;
        }
        var payload = new byte[20];
        secret.CopyTo(payload);
        tag.CopyTo(payload.AsSpan(16));
        for (var i = 0; i < 160; i++)
        {
            bits[20 + i] = ((payload[i / 8] >> (7 - i % 8)) & 1) == 1;
        }
        // The capacity is 44: 36 characters plus a dash before every fourth character after the
        // first, which makes 8 dashes.
        var sb = new StringBuilder(44);
        for (var i = 0; i < TypedChars; i++)
        {
            var v = 0;
            for (var b = 0; b < 5; b++)
            {
                v = (v << 1) | (bits[i * 5 + b] ? 1 : 0);
            }
            // For relay code 000001 the first 20 bits are nineteen zeros and then a one, so the
            // code starts with "0001-". The relay code fills exactly the first group of four
            // characters.
            if (i > 0 && i % 4 == 0)
            {
                sb.Append('-');
            }
            sb.Append(Alphabet[v]);
        }
        return sb.ToString();
    }

    /// <summary>二维码标签或手填 36 字符串 → 解析成配对载荷；不是合法格式返回 null。
    /// 手填串去掉空白与横线、转大写，容错 I/L→1、O→0；中继码超过 999999 判非法。</summary>
    public static Parsed? Parse(string? input)
    {
        var trimmed = (input ?? "").Trim();
        // Input with the link prefix is handled only as a link. A malformed link returns null and
        // is not retried as a typed code.
        if (trimmed.StartsWith(Scheme + "?", StringComparison.OrdinalIgnoreCase))
        {
            string? v = null, c = null, k = null, h = null, name = null;
            foreach (var pair in trimmed[(Scheme.Length + 1)..].Split('&'))
            {
                var eq = pair.IndexOf('=');
                // Pairs with no '=' or an empty key are skipped. Keys match without regard to
                // case, and a repeated key keeps its last value.
                if (eq <= 0)
                {
                    continue;
                }
                string val;
                try
                {
                    val = Uri.UnescapeDataString(pair[(eq + 1)..]);
                }
                catch (UriFormatException)
                {
                    // One badly escaped value rejects the whole link.
                    return null;
                }
                switch (pair[..eq].ToLowerInvariant())
                {
                    case "v": v = val; break;
                    case "c": c = val; break;
                    case "k": k = val; break;
                    case "h": h = val; break;
                    // The name is optional and is cut to 64 characters.
                    case "n": name = val.Length <= 64 ? val : val[..64]; break;
                }
            }
            if (v != "2" || c == null || k == null || h == null || !IsCode(c))
            {
                return null;
            }
            try
            {
                var secret = LinkCrypto.B64uDecode(k);
                var pubHash = LinkCrypto.B64uDecode(h);
                // The hash must decode to 32 bytes. A link result never carries a tag.
                if (secret.Length != LinkCryptoV2.SecretBytes || pubHash.Length != 32)
                {
                    return null;
                }
                return new Parsed(c, secret, null, pubHash, name);
            }
            catch (FormatException)
            {
                return null;
            }
        }
        var typed = new StringBuilder(TypedChars);
        foreach (var ch in trimmed)
        {
            var c = char.ToUpperInvariant(ch);
            // Separators are dropped before the length is counted, so spaces or dashes anywhere in
            // the input are accepted.
            if (c is '\t' or ' ' or '-')
            {
                continue;
            }
            if (c is 'I' or 'L')
            {
                c = '1';
            }
            else if (c == 'O')
            {
                c = '0';
            }
            // Any other character, including U and punctuation, makes the input invalid.
            if (Alphabet.IndexOf(c) < 0)
            {
                return null;
            }
            typed.Append(c);
            // Parsing stops as soon as a 37th valid symbol appears.
            if (typed.Length > TypedChars)
            {
                return null;
            }
        }
        if (typed.Length != TypedChars)
        {
            return null;
        }
        var bits = new bool[TypedChars * 5];
        for (var i = 0; i < TypedChars; i++)
        {
            var v = Alphabet.IndexOf(typed[i]);
            for (var b = 0; b < 5; b++)
            {
                bits[i * 5 + b] = ((v >> (4 - b)) & 1) == 1;
            }
        }
        var code = 0;
        for (var i = 0; i < 20; i++)
        {
            code = (code << 1) | (bits[i] ? 1 : 0);
        }
        // Twenty bits can reach 1048575, but a relay code has only six decimal digits, so a larger
        // value is rejected.
        if (code > 999999)
        {
            return null;
        }
        var payload = new byte[20];
        for (var i = 0; i < 160; i++)
        {
            if (bits[20 + i])
            {
                payload[i / 8] |= (byte)(1 << (7 - i % 8));
            }
        }
        // Leading zeros are restored, so a decoded 42 becomes "000042". The first 16 payload bytes
        // are the secret and the last 4 are the tag.
        return new Parsed(code.ToString("D6", CultureInfo.InvariantCulture), payload[..16], payload[16..], null, null);
    }

    /// <summary>二维码载荷比对 PC 公钥哈希；手填载荷比对现算的配对标签。</summary>
    public static bool Verify(Parsed p, string pcId, string pcPubB64u)
    {
        try
        {
            // A link carries a hash of the PC public key, so hashing this PC's key and comparing
            // in constant time is enough.
            if (p.PubHash != null)
            {
                return CryptographicOperations.FixedTimeEquals(p.PubHash, LinkCryptoV2.PubHash(pcPubB64u));
            }
            // A typed code has no hash. The tag is recomputed from the parsed secret, this PC's id
            // and its public key, so a code made for another PC fails.
            if (p.Tag != null)
            {
                return CryptographicOperations.FixedTimeEquals(
                    p.Tag, LinkCryptoV2.PairTag(p.Secret, pcId, pcPubB64u));
            }
            // A Parsed that has neither field is never accepted.
            return false;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or CryptographicException)
        {
            // Malformed keys or crypto errors count as a failed check instead of propagating.
            return false;
        }
    }

    /// <summary>
    /// Exactly six ASCII digits are required, and leading zeros are allowed.
    /// </summary>
    private static bool IsCode(string c) => c.Length == 6 && c.All(char.IsAsciiDigit);

    private static void CheckCode(string c)
    {
        if (!IsCode(c))
        {
            throw new ArgumentException("relay code must be 6 digits");
        }
    }

    /// <summary>已解析的配对载荷：中继码 + 16 字节秘密；二维码带公钥哈希，手填串带标签。</summary>
    public sealed record Parsed(string RelayCode, byte[] Secret, byte[]? Tag, byte[]? PubHash, string? PcName);
}
