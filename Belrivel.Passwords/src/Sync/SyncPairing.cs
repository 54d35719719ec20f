/*
 * Converts a 16-byte pairing secret to text and back. QrLink builds a sync link carrying the
 * secret as base64url plus an escaped device name. TypedCode spells the secret as a grouped
 * 26-character code. Parse accepts either form: it tries the link prefix first and otherwise
 * decodes a typed code, returning null instead of throwing on bad input, and it only ever returns
 * a 16-byte secret.
 */
using System.Text;

namespace Belrivel.Passwords.Sync;

/// <summary>Pairing secret as an belrivel://sync link or as a typed code.</summary>
public static class SyncPairing
{
    public const string Scheme = "belrivel://sync";

    /// <summary>
    /// There are 32 symbols, so each character carries exactly 5 bits; I, L, O and U are left out,
    /// and Parse looks characters up in this same string.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private const int MaxDeviceNameLength = 64;

    public static string QrLink(ReadOnlySpan<byte> ps, string deviceName)
    {
        return $"{Scheme}?v=1&ps={Passwords.Link.LinkCrypto.B64u(ps)}&n={Uri.EscapeDataString(deviceName)}";
    }

    public static string TypedCode(ReadOnlySpan<byte> ps)
    {
        if (ps.Length != 16)
        {
            throw new ArgumentException("pairing secret must be 16 bytes");
        }
        StringBuilder sb = new(32);
        int bits = 0, bitCount = 0, n = 0;
        void Put(int v)
        {
            // Dashes go before the 6th, 11th, 16th and 21st characters, so the code is four groups
            // of five characters followed by one group of six.
            if (n > 0 && n % 5 == 0 && n < 25)
            {
                sb.Append('-');
            }
            sb.Append(Alphabet[v]);
            n++;
        }
        foreach (byte b in ps)
        {
            bits = (bits << 8) | b;
            bitCount += 8;
            while (bitCount >= 5)
            {
                bitCount -= 5;
                Put((bits >> bitCount) & 31);
            }
        }
        // After 25 full characters, 3 of the 128 bits remain; shifting them up by 2 pads them with
        // zero bits into a 26th character.
        Put((bits << (5 - bitCount)) & 31);
        return sb.ToString();
    }

    public static byte[]? Parse(string? input, out string? deviceName)
    {
        deviceName = null;
        string t = (input ?? "").Trim();

        if (t.StartsWith(Scheme + "?", StringComparison.OrdinalIgnoreCase))
        {
            string? secretText = null, v = null;
            // Keys match case-sensitively, unknown keys are skipped, and a repeated key keeps its
            // last value.
            foreach (string part in t[(Scheme.Length + 1)..].Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string k = part[..eq];
                string val;
                try
                {
                    val = Uri.UnescapeDataString(part[(eq + 1)..]);
                }
                catch (UriFormatException)
                {
                    return null;
                }
                if (k == "ps")
                {
                    secretText = val;
                }
                else if (k == "v")
                {
                    v = val;
                }
                else if (k == "n")
                {
                    deviceName = val.Length > MaxDeviceNameLength ? val[..MaxDeviceNameLength] : val;
                }
            }
            if (v != "1" || secretText is null)
            {
                return null;
            }
            try
            {
                byte[] ps = Belrivel.Passwords.Link.LinkCrypto.B64uDecode(secretText);
                return ps.Length == 16 ? ps : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        // normalize + decode exactly 16 bytes; leftover bits must be zero
        string? code = SyncRecovery.Normalize(t);
        if (code is null)
        {
            return null;
        }
        byte[] outBytes = new byte[16];
        int bits = 0, bitN = 0, idx = 0;
        foreach (char c in code)
        {
            bits = (bits << 5) | Alphabet.IndexOf(c);
            bitN += 5;
            if (bitN >= 8 && idx < 16)
            {
                bitN -= 8;
                outBytes[idx++] = (byte)(bits >> bitN);
            }
            // Only the bitN bits not yet written out are kept. 26 characters give 130 bits, so
            // after 16 bytes 2 bits remain, and those must be the zero padding from TypedCode.
            bits &= (1 << bitN) - 1;
        }
        return idx == 16 && bits == 0 ? outBytes : null;
    }
}
