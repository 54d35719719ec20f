using System.Text.RegularExpressions;
using System.Windows;
using Belrivel.Core;

namespace Belrivel.Shield.Checker;

/// <summary>
/// The public scam checker: paste a message, e-mail or link, get a verdict in one tap. Reuses
/// the scam analyzer and the threat feed — see <see cref="ScamAnalyzer"/>.
/// </summary>
public sealed class ScamCheckerFeature : IFeature
{
    public string Id => "checker";
    public string Title => "Scam Checker";
    public string Glyph => "\uE8BD";
    public int Order => 50;

    public FrameworkElement CreatePage() => new ScamCheckerPage();

    /// <summary>Checks one message on this PC; nothing is sent.</summary>
    public static async Task<CheckResult> CheckAsync(string text, CancellationToken ct = default)
    {
        // The feed is loaded before analysis so link lookups can use it; if a load is already
        // running or fails, the check still goes ahead on whatever feed is current.
        if (ThreatFeed.Current is null) await ThreatFeed.LoadAsync(ct).ConfigureAwait(false);
        // Analysis runs on the thread pool to keep the UI thread free; the token only stops a run
        // that has not yet started.
        return await Task.Run(() => ScamAnalyzer.Check(text), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ready-to-send warning for family and friends about a message flagged as a scam.
    /// Built from the verdict and its reasons only — the message text itself is never included.
    /// </summary>
    public static string FamilyWarning(CheckResult r)
    {
        // Picks the Indian wording and helpline lines below; every other region gets the generic
        // lines.
        bool india = ScamAnalyzer.IsIndia();
        // Reasons are short English phrases (possibly with sub-reason parentheses) and can
        // quote arbitrary message text — drop the internal ones, keep a tidy few of the rest.
        var reasons = r.Reasons
            .Select(Scrub)
            .Where(s => s != null)
            .Distinct()
            .Take(4)
            .ToList();

        var sb = new System.Text.StringBuilder("🚨 Scam warning — please read\n\n");
        sb.Append("Belrivel flagged a message I checked as a SCAM. Scams like this are going around — if you get something similar, don't fall for it.");
        if (reasons.Count > 0)
            sb.Append("\n\n🚩 Why it was flagged:\n")
              .Append(string.Join("\n", reasons.Select(w => "• " + w)));
        sb.Append("\n\n✅ Stay safe:\n• Don't tap links or call back numbers from messages like this\n");
        sb.Append(india
            ? "• Never share an OTP, PIN, CVV or UPI PIN — banks never ask\n"
            : "• Never share a one-time code, PIN, CVV or password — banks never ask\n");
        sb.Append("• Never pay a \"fee\" to receive a refund, prize, parcel or job\n");
        sb.Append(india
            ? "• Lost money? Call 1930 at once or report at cybercrime.gov.in"
            : "• Lost money? Call your bank at once. " + ScamAnalyzer.ReportingLine());
        sb.Append("\n\n🔎 Check any suspicious message yourself, free — it runs in your browser, nothing is uploaded:\nhttps://scamcheck.example/c");
        return sb.ToString();
    }

    /// <summary>
    /// A flagged reason as plain language for <see cref="FamilyWarning"/>: internal codes,
    /// zone numbers and file names dropped, the two verdict lines re-worded, parentheses
    /// trimmed. Returns null when nothing useful remains.
    /// </summary>
    private static string Scrub(string raw)
    {
        string s = raw.Trim();
        if (s.StartsWith("No known", StringComparison.Ordinal)
            || s.StartsWith("No structural", StringComparison.Ordinal)
            || s.Contains("shows no structural"))
            return null;

        var look = Regex.Match(s, @"^Lookalike: ""([^""]+)""");
        if (look.Success)
            return "The link imitates " + char.ToUpperInvariant(look.Groups[1].Value[0]) + look.Groups[1].Value[1..] + " but is not its real website";

        if (s.StartsWith("Listed in the Belrivel threat list", StringComparison.Ordinal))
            return "The link is on the Belrivel list of known scam / phishing sites";

        // Removes every parenthesised part, even one inside a kept phrase, so "Urgent tone
        // (urgency)" becomes "Urgent tone".
        s = Regex.Replace(s, @"\s*\([^)]*\)", ""); // internal annotation like "(hi)" or "(urgency)"
        s = Regex.Replace(s, @"\s{2,}", " ").Trim();
        // Any remaining quote mark may enclose pasted message text, so the reason is dropped
        // unless it begins with the quoted phrase "Digital arrest".
        if (s.Contains('"') || s.Contains('\u201C')) // keeps pasted message text out (leading "Digital arrest" kept)
        {
            if (!s.StartsWith("\"Digital arrest\"", StringComparison.Ordinal))
                return null;
        }
        // Drops reasons that contain an e-mail address, a URL, a run of three or more digits or
        // anything shaped like a domain, so amounts, numbers and addresses from the message never
        // reach the warning.
        if (s.Contains('@') || s.Contains("://") || Regex.IsMatch(s, @"\d{3,}|[a-z0-9-]+\.[a-z]{2,}"))
            return null;
        s = s.TrimEnd(' ', '-', ':');
        // Fragments under six characters left after trimming carry no meaning, so they are
        // dropped.
        return s.Length < 6 ? null : s;
    }

    /// <summary>No downloaded protection source — the checker works entirely from the bundled rules and the already-downloaded threat feed.</summary>
    public IReadOnlyList<IProtectionSource> ProtectionSources { get; } = Array.Empty<IProtectionSource>();
}
