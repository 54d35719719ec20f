/*
 * Turns the last stored scan result into Protection Center cards and offers a way to start a new
 * scan. CheckAsync builds one freshness card, then one card for each finding of High severity or
 * above. The freshness fix calls RequestScan, which opens the scan page and either hands the start
 * to a ScanRequested subscriber or starts ScanService.RunAsync itself. ScanText supplies the
 * relative-time, summary and duration strings.
 */
namespace Belrivel.Scan;

using Belrivel.Core;

/// <summary>Scanner integration for Protection Center: the last result as cards, plus a
/// low-priority reminder when the scan is stale.</summary>
public sealed class ScanProtectionSource : IProtectionSource
{
    public string Name => "Scan";
    public static event EventHandler? ScanRequested;

    public Task<IReadOnlyList<ProtectionItem>> CheckAsync(CancellationToken ct)
    {
        var list = new List<ProtectionItem>();
        var last = ScanService.Last;
        // Age stays null when nothing has ever been scanned, and null counts as stale below.
        var age = last is null ? (TimeSpan?)null : System.DateTime.Now - last.StartedAt;

        // 1. Freshness.
        var stale = age is null || age >= TimeSpan.FromDays(7);
        // A scan 8 days old is stale, so this card gets Medium severity, a "Scan now" fix and
        // advice. A 2-day-old scan gets Good severity and no fix.
        list.Add(new ProtectionItem("scan.last",
            "Last scan",
            last is null ? "This PC has not been scanned yet."
                         : ScanText.Ago(last.StartedAt) + " · " + ScanText.Summary(last),
            stale ? Severity.Medium : Severity.Good, Weight: 10)
        {
            FixLabel = stale ? "Scan now" : null,
            Fix = stale ? _ => { RequestScan(); return Task.FromResult(false); } : null,
            Advice = stale ? "Scan at least once a week. Belrivel also scans daily in the background when the PC is idle." : null,
        });

        // 2. Every actionable finding gets its own card: one click to deal with one thing.
        foreach (var f in last?.Items.Where(i => i.Severity >= Severity.High) ?? Enumerable.Empty<Finding>())
        {
            // The id comes from a stable hash of the finding Id, so the same finding keeps the
            // same card id across checks. Critical findings weigh 20 and High findings weigh 12.
            list.Add(new ProtectionItem("scan.f." + PathUtil.StableHash(f.Id),
                f.Title, f.Detail, f.Severity, f.Severity == Severity.Critical ? 20 : 12)
            {
                FixLabel = "Review",
                Fix = _ => { Navigator.Go("scan"); return Task.FromResult(false); },
                Advice = f.Advice,
            });
        }
        // All the work above is synchronous, so the method returns a task that has already
        // completed.
        return Task.FromResult<IReadOnlyList<ProtectionItem>>(list);
    }

    internal static void RequestScan()
    {
        Navigator.Go("scan");
        // If something subscribes to ScanRequested, it decides whether to start the scan.
        // Otherwise the scan starts here without being awaited, using the saved IncludeDefender
        // setting.
        if (ScanRequested is not null) ScanRequested(null, EventArgs.Empty);
        else _ = ScanService.RunAsync(ScanService.IncludeDefender);
    }
}

static class ScanText
{
    public static string Ago(System.DateTime t)
    {
        // A time in the future gives a negative span, which reads as "just now". A 90-minute span
        // gives "1 h ago", 30 hours gives "yesterday" and 50 hours gives "2 days ago".
        var d = System.DateTime.Now - t;
        if (d < TimeSpan.FromMinutes(1)) return "just now";
        if (d < TimeSpan.FromHours(1)) return $"{(int)d.TotalMinutes} min ago";
        if (d < TimeSpan.FromDays(1)) return $"{(int)d.TotalHours} h ago";
        if (d < TimeSpan.FromDays(2)) return "yesterday";
        return $"{(int)d.TotalDays} days ago";
    }

    public static string Summary(ScanResult r)
    {
        var parts = new List<string>();
        // Only non-zero counts are listed. For example, 2 critical, 0 high and 3 to review gives
        // "2 critical · 3 to review".
        if (r.Critical > 0) parts.Add($"{r.Critical} critical");
        if (r.High > 0) parts.Add($"{r.High} high risk");
        if (r.Review > 0) parts.Add($"{r.Review} to review");
        return parts.Count > 0 ? string.Join(" · ", parts) : "no threats";
    }

    public static string Duration(long ms)
    {
        // Integer division truncates, so 125000 ms becomes "2 min 5 sec" and 999 ms becomes "0
        // sec".
        var sec = ms / 1000;
        return sec >= 60 ? $"{sec / 60} min {sec % 60} sec" : $"{sec} sec";
    }

    /// <summary>Human remaining-time text shown under the progress bar. Null means "don't know yet".</summary>
    public static string TimeLeft(int? sec) => sec switch
    {
        null => "Estimating time left…",
        <= 5 => "Almost done…",
        < 60 => $"About {System.Math.Max(5, sec.Value / 5 * 5)} sec left",
        _ => $"About {(sec.Value + 30) / 60} min left",
    };
}
