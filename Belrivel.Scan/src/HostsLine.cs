using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Belrivel.Scan;

internal static class HostsLine
{
    public const string DisabledPrefix = "# Belrivel disabled: ";
    public static string Hash(string line) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(line)));

    /// <summary>
    /// Latin-1 maps each char to one byte, so this hash differs from Hash() for any non-ASCII text.
    /// </summary>
    public static string HashLatin1(string body) => Convert.ToHexString(
        SHA256.HashData(Encoding.Latin1.GetBytes(body)));

    public static bool IsHash(string h) =>
        h is { Length: 64 } && h.All(Uri.IsHexDigit);

    /// <summary>
    /// A malformed hash never matches, whatever the line.
    /// </summary>
    public static bool Matches(string line, string hash) =>
        IsHash(hash) && Hash(line).Equals(hash, StringComparison.OrdinalIgnoreCase);

    public static string? FlaggedHost(string raw)
    {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return null;

        // A CR or LF inside what survived Trim() means the caller passed more
        // than one line.
        if (line.IndexOfAny(['\r', '\n', '\0']) >= 0) return null;

        var comment = line.IndexOf('#');
        if (comment >= 0) line = line[..comment].Trim();

        var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Needs an address followed by at least one host name; a line that doesn't start with a
        // valid IP is ignored.
        if (parts.Length < 2 || !IPAddress.TryParse(parts[0], out var ip)) return null;

        // Loopback (and the wildcard forms that bind to it) is how browsers
        // and dev tooling legitimately claim hostnames.
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
            return null;

        // The first sensitive name after the address is returned; an address with several names
        // reports only one.
        return parts.Skip(1).FirstOrDefault(h => Checks.BrowserCheck.IsSensitiveHost(h));
    }
}
