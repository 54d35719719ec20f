using System.Globalization;
using System.Text.RegularExpressions;
using Belrivel.Core;

namespace Belrivel.Shield;

/// <summary>Hostname syntax checks for Shield's block/allow lists.</summary>
public static class HostName
{
    /// <summary>RFC 1035 total length cap.</summary>
    public const int MaxLength = 253;

    /// <summary>
    /// The lookahead caps total length at 4..253; each label is 1-63 chars with no leading or
    /// trailing hyphen, and the last label must start with a letter, so a bare IP never matches.
    /// </summary>
    private static readonly Regex Valid = new(
        @"^(?=.{4,253}$)(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z](?:[a-z0-9-]{0,61}[a-z0-9])?$",
        RegexOptions.CultureInvariant);

    /// <summary>Is <paramref name="host"/> a syntactically valid hostname?</summary>
    public static bool IsValid(string? host) => host is not null && host.Length <= MaxLength && Valid.IsMatch(host);

    /// <summary>
    /// <paramref name="raw"/> as the normalized lower-case hostname, or null when it isn't one.
    /// <paramref name="lenient"/> also accepts a pasted URL (scheme, path, port or user@ stripped).
    /// A lone trailing dot and a "*." prefix are dropped everywhere; non-ASCII names are converted to punycode.
    /// </summary>
    public static string? Normalise(string? raw, bool lenient = false)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Lower-cased before the regex, which only accepts a-z.
        string h = raw.Trim().ToLowerInvariant();
        if (lenient)
        {
            int scheme = h.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) h = h[(scheme + 3)..];
            int cut = h.IndexOfAny(['/', '?', '#']);
            if (cut >= 0) h = h[..cut];
            int at = h.LastIndexOf('@');
            if (at >= 0) h = h[(at + 1)..];
            int colon = h.IndexOf(':');          // port - or IPv6 brackets, which don't match anyway
            if (colon >= 0) h = h[..colon];
        }
        // Every trailing dot is trimmed, so "example.com." and "example.com" become the same
        // entry.
        h = h.TrimEnd('.');
        if (h.StartsWith("*.", StringComparison.Ordinal)) h = h[2..];
        // Non-ASCII is converted to punycode, since the regex only accepts ASCII; a name
        // IdnMapping rejects yields null rather than throwing.
        if (h.Any(c => c > 127))
        {
            try { h = new IdnMapping().GetAscii(h); }
            catch { return null; }
        }
        return IsValid(h) ? h : null;
    }

    /// <summary>
    /// Does <paramref name="host"/>, or any parent domain of it above the bare TLD, appear in the normalised entry set?
    /// </summary>
    public static bool MatchesAny(string host, ICollection<string> set)
    {
        if (set.Count is 0 || host.Length is 0) return false;
        for (string h = host; ; )
        {
            if (set.Contains(h)) return true;
            int dot = h.IndexOf('.');
            if (dot < 0) return false;
            h = h[(dot + 1)..];
            // Stops before a bare TLD, so an entry "com" never matches "example.com"; the host
            // itself can still match exactly.
            if (h.IndexOf('.') < 0) return false;    // would strip to a bare TLD - never match
        }
    }
}
