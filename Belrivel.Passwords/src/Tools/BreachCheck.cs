using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belrivel.Core;

namespace Belrivel.Passwords.Tools;

/// <summary>
/// Breach intelligence. A password never leaves the machine in a form that could be
/// reversed: it is hashed locally and only the first five hex characters (a k-anonymity
/// bucket) are sent, so the provider learns nothing specific.
/// </summary>
public static class BreachCheck
{
    private const string HibpRange = "https://api.pwnedpasswords.com/range/";
    private const string XonCheck = "https://api.xposedornot.com/v1/check-email/";
    private const string XonAnalytics = "https://api.xposedornot.com/v1/breach-analytics?email=";

    /// <summary>How often a password turned up in known breaches; 0 means not at all.</summary>
    public static async Task<long> PasswordCountAsync(string password, CancellationToken ct)
    {
        // An empty password is reported as never seen, and no request is sent.
        if (password.Length == 0) return 0;
        var bytes = Encoding.UTF8.GetBytes(password);
        string hex;
        // The UTF-8 copy is wiped in the finally block even if hashing throws.
        try { hex = Convert.ToHexString(SHA1.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        // A SHA-1 hex string is 40 uppercase characters: the first 5 go out as the range key, and
        // the other 35 are only compared here.
        var prefix = hex[..5];
        var suffix = hex[5..];

        using var request = new HttpRequestMessage(HttpMethod.Get, HibpRange + prefix);
        // Ask for padded responses so the size of the answer says nothing about the match.
        request.Headers.Add("Add-Padding", "true");
        using var response = await BelrivelHttp.Client.SendAsync(request, ct).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}");
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        // Each response line has the form SUFFIX:COUNT. Lines may end in CRLF, so the trailing
        // carriage return is stripped before parsing.
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var colon = line.IndexOf(':');
            // This skips blank lines and lines with no text before the colon.
            if (colon <= 0) continue;
            // The comparison ignores case, so a suffix in either hex casing matches.
            if (!line.AsSpan(0, colon).Equals(suffix, StringComparison.OrdinalIgnoreCase)) continue;
            // A count that fails to parse is reported as 0, the same as "not found".
            return long.TryParse(line.AsSpan(colon + 1).Trim(), out var count) ? count : 0;
        }
        return 0; // clean - padding rows carry a zero count
    }

    /// <summary>
    /// Every public breach that contains the given address, with approximate dates and
    /// exposed data classes. Empty means none found - not that the address is safe, since
    /// index coverage is never complete.
    /// </summary>
    public sealed record Breach(string Name, string Date, string ExposedData);

    public static async Task<IReadOnlyList<Breach>> EmailBreachesAsync(string emailRaw, CancellationToken ct)
    {
        // The address is trimmed and lower-cased so that any spelling of it produces the same
        // query.
        var email = emailRaw.Trim().ToLowerInvariant();

        // First the cheap call: which breaches does this address appear in at all?
        List<string> names;
        using (var response = await BelrivelHttp.Client
            .GetAsync(XonCheck + Uri.EscapeDataString(email), ct).ConfigureAwait(false))
        {
            // 404 is the index's answer for an unknown address, not a failure.
            if ((int)response.StatusCode == 404) return Array.Empty<Breach>(); // nothing known
            if ((int)response.StatusCode == 429)
                throw new InvalidOperationException("The breach index is busy (rate limit). Try again in a minute.");
            if ((int)response.StatusCode != 200)
                throw new InvalidOperationException($"The breach index answered HTTP {(int)response.StatusCode}.");
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            names = new List<string>();
            using (var doc = JsonDocument.Parse(body))
            {
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("breaches", out var arr)
                    && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        // The API mixes shapes: usually a list of names, sometimes nested lists.
                        if (item.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var inner in item.EnumerateArray())
                                if (inner.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(inner.GetString()))
                                    names.Add(inner.GetString()!);
                        }
                        else if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                            names.Add(item.GetString()!);
                    }
                }
            }
            // Duplicates are dropped ignoring case. The first spelling and first-seen order are
            // kept, and that order is the order of the result.
            names = names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0) return Array.Empty<Breach>();
        }

        // Then the enrichment call for dates and data classes. If it fails, the names we
        // already have are still worth returning.
        var details = new Dictionary<string, Breach>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var response = await BelrivelHttp.Client
                .GetAsync(XonAnalytics + Uri.EscapeDataString(email), ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("ExposedBreaches", out var exposed)
                    && exposed.ValueKind == JsonValueKind.Object
                    && exposed.TryGetProperty("breaches_details", out var list)
                    && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in list.EnumerateArray())
                    {
                        var name = Str(item, "breach");
                        if (name.Length == 0) continue;
                        // For example, "Emails; Passwords,Names" becomes "Emails, Passwords,
                        // Names".
                        var data = string.Join(", ",
                            Str(item, "xposed_data").Split(new[] { ';', ',' })
                                                    .Select(x => x.Trim()).Where(x => x.Length > 0));
                        // If a breach name repeats, the later entry replaces the earlier one.
                        details[name] = new Breach(name, Str(item, "xposed_date"), data);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type is logged, so the address never reaches the log.
            Log.Write("breach", "details unavailable: " + ex.GetType().Name);
        }

        // The result has exactly one entry per name from the first call. Details without a
        // matching name are dropped, and names without details get an empty date and empty data.
        return names.Select(n => details.TryGetValue(n, out var d) ? d : new Breach(n, "", "")).ToList();
    }

    /// <summary>
    /// A missing, null or non-scalar property yields "". A number yields its raw text, so 2019
    /// becomes "2019".
    /// </summary>
    private static string Str(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
               : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "")
            : "";
}
