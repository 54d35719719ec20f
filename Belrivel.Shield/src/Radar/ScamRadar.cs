using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Belrivel.Core;

namespace Belrivel.Shield.Radar;

/// <summary>
/// The Scam Radar: the public feed written by editors, fetched from
/// torrimex.com, cached and merged with the user's private state.
///
/// Every alert exists to protect people. It names a mechanism, lists the
/// visible red flags and says what to do.
///
/// Read/saved/filter state lives in local settings and stays with the
/// user. A filter lowers what the user sees, which is why it stays a
/// local choice they can undo.
/// </summary>
public static class ScamRadar
{
    public const string FeedFile = "scam_alerts.json";
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);

    // ----- catalogues -------------------------------------------------

    // India-first: editors tag alerts with the states they were reported
    // in. `IN` means "spreading across India", which is the norm.
    public const string Nationwide = "IN";
    public const string Worldwide = "WW";

    public static readonly (string Code, string Name)[] States = new (string, string)[]
    {
        ("IN-AN", "Andaman & Nicobar Islands"), ("IN-AP", "Andhra Pradesh"),
        ("IN-AR", "Arunachal Pradesh"), ("IN-AS", "Assam"), ("IN-BR", "Bihar"),
        ("IN-CH", "Chandigarh"), ("IN-CT", "Chhattisgarh"),
        ("IN-DH", "Dadra & Nagar Haveli and Daman & Diu"), ("IN-DL", "Delhi"),
        ("IN-GA", "Goa"), ("IN-GJ", "Gujarat"), ("IN-HR", "Haryana"),
        ("IN-HP", "Himachal Pradesh"), ("IN-JK", "Jammu & Kashmir"),
        ("IN-JH", "Jharkhand"), ("IN-KA", "Karnataka"), ("IN-KL", "Kerala"),
        ("IN-LA", "Ladakh"), ("IN-LD", "Lakshadweep"), ("IN-MP", "Madhya Pradesh"),
        ("IN-MH", "Maharashtra"), ("IN-MN", "Manipur"), ("IN-ML", "Meghalaya"),
        ("IN-MZ", "Mizoram"), ("IN-NL", "Nagaland"), ("IN-OR", "Odisha"),
        ("IN-PY", "Puducherry"), ("IN-PB", "Punjab"), ("IN-RJ", "Rajasthan"),
        ("IN-SK", "Sikkim"), ("IN-TN", "Tamil Nadu"), ("IN-TG", "Telangana"),
        ("IN-TR", "Tripura"), ("IN-UP", "Uttar Pradesh"),
        ("IN-UT", "Uttarakhand"), ("IN-WB", "West Bengal") };

    /// <summary>Display name for a region code ("All India" if unknown).</summary>
    public static string RegionName(string code)
    {
        // Comparison ignores case, so "ww" and "in" resolve the same as the constants; a null code
        // throws here.
        if (code.Equals(Worldwide, StringComparison.OrdinalIgnoreCase)) return "Worldwide";
        if (code.Equals(Nationwide, StringComparison.OrdinalIgnoreCase)) return "All India";
        // FirstOrDefault on a tuple array yields a default tuple whose Name is null when no state
        // matches, which is what lets the ?? fall back to "All India".
        return States.FirstOrDefault(s => s.Code.Equals(code, StringComparison.OrdinalIgnoreCase)).Name
            ?? "All India";
    }

    public static readonly string[] Severities = { "high", "medium", "low" };
    public static readonly string[] Channels = { "sms", "call", "whatsapp", "email", "app", "web" };

    // ----- state ------------------------------------------------------

    private static volatile RadarFeed? _current;
    public static RadarFeed? Current => _current;

    public static event EventHandler? Changed;

    /// <summary>
    /// Cached first -> network if stale -> keep showing the cache. The
    /// page and the dashboard card both read what this returns, so they
    /// can never disagree about what alerts exist.
    /// </summary>
    public static async Task<RadarFeed?> LoadAsync(CancellationToken ct = default, bool force = false)
    {
        try
        {
            var o = await Belrivel.Core.FeedClient.GetJsonAsync(FeedFile, MaxAge, ct, force).ConfigureAwait(false);
            // A null result keeps whatever was last parsed, which is null before the first
            // successful load.
            if (o == null) return _current;                 // cache survives a failed refresh
            var parsed = Parse(o);
            // Never let a refresh wipe good alerts: a valid fetch that
            // yields an empty list (every alert failed validation, or the
            // editor emptied the file) keeps what the radar already has.
            if (parsed.Alerts.Count == 0 && _current?.Alerts is { Count: > 0 })
                return _current;
            // Assigned only after Parse succeeds, so readers of Current see either the old feed or
            // a complete new one, never a half-built list.
            _current = parsed;
            return parsed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("radar.feed", ex);
            return _current;
        }
    }

    /// <summary>
    /// One invalid alert must not sink the rest of the set.
    /// </summary>
    public static RadarFeed Parse(JsonObject o)
    {
        var alerts = new List<RadarAlert>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (o["alerts"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                if (node is not JsonObject ao) continue;
                var id = Str(ao, "id");
                var title = Str(ao, "title");
                // Alerts without an id or title are dropped, and a repeated id keeps only its
                // first occurrence (ordinal, so case-distinct ids both survive).
                if (id.Length == 0 || title.Length == 0 || !seen.Add(id)) continue;

                var since = Str(ao, "since");
                // A missing or malformed date leaves sinceDate at DateTime.MinValue, which sorts
                // such alerts last and keeps them out of every "recent" window.
                _ = DateTime.TryParseExact(since, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var sinceDate);

                // Region codes are upper-cased so they compare equal to the catalogue codes; an
                // alert with no regions counts as nationwide.
                var regions = StrList(ao, "regions").Select(r => r.ToUpperInvariant()).ToList();
                if (regions.Count == 0) regions.Add(Nationwide);

                var sev = Str(ao, "severity").ToLowerInvariant();
                // Any unknown or missing severity is treated as "low", so the severity filter and
                // labels only ever see the three catalogue values.
                if (sev is not ("high" or "medium" or "low")) sev = "low";
                var source = Str(ao, "source");

                alerts.Add(new RadarAlert(
                    id, since, sinceDate, regions, title,
                    Str(ao, "summary"), Str(ao, "how_it_works"),
                    StrList(ao, "red_flags"), StrList(ao, "what_to_do"),
                    sev, Str(ao, "channel").ToLowerInvariant(),
                    source.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                        ? source : null));
            }
        }
        var version = 0;
        // A non-integer or absent version reads as 0 instead of failing the whole feed.
        try { version = o["version"]?.GetValue<int>() ?? 0; } catch { }
        return new RadarFeed(version, Str(o, "updated"), alerts);
    }

    private static string Str(JsonObject o, string k)
    {
        // A non-string value (number, object) throws in GetValue and is read as empty, the same as
        // a missing key.
        try { return o[k]?.GetValue<string>()?.Trim() ?? ""; } catch { return ""; }
    }

    private static List<string> StrList(JsonObject o, string k)
    {
        var list = new List<string>();
        if (o[k] is JsonArray a)
            foreach (var n in a)
            {
                // Blank entries and non-string items are skipped, so lists hold only non-empty
                // trimmed text.
                try { if (n?.GetValue<string>()?.Trim() is { Length: > 0 } s) list.Add(s); }
                catch { }
            }
        return list;
    }

    // ----- private per-user state --------------------------------------

    private const string KRegion = "radar.region";
    private const string KRead = "radar.read";
    private const string KSaved = "radar.saved";
    private const string KSevOff = "radar.filter_sev_off";
    private const string KChanOff = "radar.filter_chan_off";
    private const string KLastVisit = "radar.last_visit";
    private const string KPrevVisit = "radar.prev_visit";
    private const string KNotify = "radar.notify";
    private const string KNotifiedAt = "radar.notified_at";
    private const string KKnown = "radar.known";

    /// <summary>
    /// Empty means "follow the detected device region": India -> nation-wide,
    /// anywhere else -> worldwide. An explicit user choice always wins.
    /// </summary>
    public static string Region
    {
        get
        {
            var explicitV = Settings.Get<string?>(KRegion, null);
            if (!string.IsNullOrWhiteSpace(explicitV)) return explicitV!;
            var cc = Belrivel.Shield.Region.CountryCode;
            // An empty country code counts as India, so an undetected device still defaults to the
            // nationwide feed.
            return cc is "in" or "" ? Nationwide : Worldwide;
        }
        set
        {
            // Values are normalised to a catalogue code; an unknown code is stored as nationwide,
            // not rejected, so Region never returns an unlisted code once set.
            var norm = value.Equals(Worldwide, StringComparison.OrdinalIgnoreCase)
                ? Worldwide
                : States.Any(s => s.Code.Equals(value, StringComparison.OrdinalIgnoreCase))
                    ? value.ToUpperInvariant()
                    : Nationwide;
            Settings.Set(KRegion, norm);
            Raise();
        }
    }

    /// <summary>
    /// Each call reads settings anew; changes are only kept if written back through PutSet.
    /// </summary>
    private static OrderedIds GetSet(string k) => new(Settings.Get(k, new List<string>()));

    private static void PutSet(string k, IEnumerable<string> v) =>
        Settings.Set(k, v.TakeLast(400).ToList());

    public static bool IsRead(string id) => GetSet(KRead).Contains(id);

    /// <summary>
    /// Marks one alert read.
    /// </summary>
    public static bool MarkRead(string id)
    {
        var read = GetSet(KRead);
        if (!read.Add(id)) return false;
        // Keep only ids the feed can still show: forgetting "read" for an
        // alert that is gone again is correct, not data loss.
        var live = _current?.Alerts.Select(a => a.Id).ToHashSet();
        // Over 400 entries, ids no longer in the current feed are pruned first, so live read marks
        // survive the 400 cap in PutSet.
        PutSet(KRead, read.Count > 400 && live is not null
            ? read.Where(live.Contains) : read);
        Raise();
        return true;
    }

    public static void MarkAllRead(IEnumerable<RadarAlert> alerts)
    {
        var read = GetSet(KRead);
        var before = read.Count;
        foreach (var a in alerts) read.Add(a.Id);
        // Settings are written and Changed raised only when at least one id was new.
        if (read.Count != before) { PutSet(KRead, read); Raise(); }
    }

    public static bool IsSaved(string id) => GetSet(KSaved).Contains(id);

    public static bool ToggleSaved(string id)
    {
        var s = GetSet(KSaved);
        // Remove reports whether it was saved; if it was not, the id is added, so one call flips
        // the state.
        var nowSaved = !s.Remove(id);
        if (nowSaved) s.Add(id);
        PutSet(KSaved, s);
        Raise();
        return nowSaved;
    }

    /// <summary>
    /// Filters are stored as the "off" set, so an empty setting means everything is shown.
    /// </summary>
    public static bool SevOn(string sev) => !GetSet(KSevOff).Contains(sev);
    public static bool ChanOn(string chan) => !GetSet(KChanOff).Contains(chan);

    public static void SetSevOn(string sev, bool on)
    {
        var s = GetSet(KSevOff);
        if (on) s.Remove(sev); else s.Add(sev);
        PutSet(KSevOff, s);
        Raise();
    }

    public static void SetChanOn(string chan, bool on)
    {
        var s = GetSet(KChanOff);
        if (on) s.Remove(chan); else s.Add(chan);
        PutSet(KChanOff, s);
        Raise();
    }

    public static bool FilterActive
        => GetSet(KSevOff).Count > 0 || GetSet(KChanOff).Count > 0;

    public static void ResetFilter()
    {
        PutSet(KSevOff, Array.Empty<string>());
        PutSet(KChanOff, Array.Empty<string>());
        Raise();
    }

    public static bool NotifyEnabled
    {
        get => Settings.Get(KNotify, true);
        set { Settings.Set(KNotify, value); Raise(); }
    }

    /// <summary>
    /// The severity/channel filter. A channel outside the known catalogue
    /// always passes. Read state is deliberately not part of this gate:
    /// it is per-item, and a list still shows read alerts - folding it in
    /// would make "mark all read" empty the page.
    /// </summary>
    public static bool Matches(RadarAlert a) =>
        !GetSet(KSevOff).Contains(a.Severity)
        && (!Channels.Contains(a.Channel) || !GetSet(KChanOff).Contains(a.Channel));

    /// <summary>The alerts for the user's region, newest first.</summary>
    public static List<RadarAlert> Visible(RadarFeed feed)
    {
        var region = Region;
        // Sorted newest first, then by severity rank, then by title ordinally so equal dates and
        // severities keep a stable order.
        return feed.Alerts
            .Where(a => a.AppliesTo(region))
            .OrderByDescending(a => a.SinceDate)
            .ThenBy(a => a.SeverityRank)
            .ThenBy(a => a.Title, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Visible() after the severity/channel filter.</summary>
    public static List<RadarAlert> Filtered(RadarFeed feed) =>
        Visible(feed).Where(Matches).ToList();

    /// <summary>
    /// "Latest scams" shows scams that emerged recently, not whatever is
    /// highest-severity all time. If nothing is recent we fall back to
    /// the newest few so the page is never empty - and say so.
    /// </summary>
    public static (List<RadarAlert> Items, bool Fallback) Latest(RadarFeed feed)
    {
        var filtered = Filtered(feed);
        // Window is measured from midnight today: with a 7-day window on a Friday, alerts since
        // the previous Friday count as recent.
        var cut = DateTime.Today - LatestWindow;
        var recent = filtered.Where(a => a.SinceDate >= cut).ToList();
        return recent.Count > 0
            ? (recent, false)
            : (filtered.Take(LatestFallback).ToList(), true);
    }

    public static readonly TimeSpan LatestWindow = TimeSpan.FromDays(7);
    public const int LatestFallback = 5;

    /// <summary>
    /// Unread = ids the read set has not seen, after filters.
    /// </summary>
    public static List<RadarAlert> Unread(RadarFeed feed)
    {
        var read = GetSet(KRead);
        return Filtered(feed).Where(a => !read.Contains(a.Id)).ToList();
    }

    public static List<RadarAlert> Saved(RadarFeed feed)
    {
        var ids = GetSet(KSaved);
        // Saved ids whose alert has left the feed are not shown, though they stay stored; the
        // region and filter are not applied here.
        return feed.Alerts.Where(a => ids.Contains(a.Id))
            .OrderByDescending(a => a.SinceDate).ThenBy(a => a.SeverityRank).ToList();
    }

    // ----- "is it new?" -------------------------------------------------

    /// <summary>
    /// Called once per page open. Stores "now" as last_visit and returns
    /// the previous visit. "Previous" (not "last") is captured here:
    /// reading last_visit after this call would always give today and no
    /// alert would ever be new.
    /// </summary>
    public static DateTime BeginVisit()
    {
        // DateTime.MinValue marks "never visited", which IsNew treats as a first visit.
        var prev = Settings.Get(KLastVisit, DateTime.MinValue);
        Settings.Set(KPrevVisit, prev);
        Settings.Set(KLastVisit, DateTime.Now);
        return prev;
    }

    /// <summary>
    /// New for this visit: published after the previous visit. On a first
    /// visit there is no previous one, so "new" falls back to alerts from
    /// the last two weeks - otherwise the inbox would start life empty.
    /// </summary>
    public static bool IsNew(RadarAlert a, DateTime previousVisit)
    {
        // First visit: alerts dated within the last 14 days count as new.
        if (previousVisit == DateTime.MinValue)
            return a.SinceDate >= DateTime.Today.AddDays(-14);
        // SinceDate has no time part, so an alert dated the same day as the previous visit (which
        // has one) is not new.
        return a.SinceDate > previousVisit;
    }

    // ----- display labels ------------------------------------------------

    public static string SeverityLabel(string s) => s switch
    { "high" => "High risk", "medium" => "Medium risk", _ => "Low risk" };

    public static string ChannelLabel(string c) => c switch
    {
        "sms" => "SMS", "call" => "Phone call", "whatsapp" => "WhatsApp / Telegram",
        "email" => "Email", "app" => "App / UPI", "web" => "Website", _ => "Any channel"
    };

    public static string ScopeLabel(RadarAlert a)
    {
        if (a.Worldwide) return "Worldwide";
        if (a.Nationwide) return "Nationwide";
        // A multi-state alert is labelled by its first region only.
        return a.Regions.Count > 0 ? RegionName(a.Regions[0]) : "Nationwide";
    }

    /// <summary>
    /// The first sentence of a summary, on its own for a card's "quick
    /// peek". Cut at a word boundary when longer than 110 characters.
    /// </summary>
    public static string? Teaser(string summary)
    {
        var t = summary.Trim();
        if (t.Length == 0) return null;
        // Splits after ., ! or ? followed by whitespace; a summary with no such break is taken
        // whole.
        var first = Regex.Split(t, @"(?<=[.!?])\s+")[0].TrimEnd('.', ' ');
        if (first.Length > 110)
        {
            var cut = first[..110];
            var sp = cut.LastIndexOf(' ');
            // With no space inside the first 110 characters the text is cut mid-word at 110.
            first = sp > 0 ? cut[..sp] : cut;
        }
        // The ellipsis is always appended, even when the sentence was not shortened.
        return first + "…";
    }

    // ----- share ----------------------------------------------------------

    /// <summary>
    /// Share text: plain text with a short link to the alert.
    /// </summary>
    public static string FamilyWarning(RadarAlert a)
    {
        // Nationwide alerts are worded as "India" for readers outside the app.
        var place = ScopeLabel(a) == "Nationwide" ? "India" : ScopeLabel(a);
        var sb = new System.Text.StringBuilder();
        sb.Append(a.Severity == "high" ? "🚨 URGENT — scam spreading NOW" : "⚠️ Scam alert")
          .Append(" (").Append(place).Append(")\n\n");
        sb.Append('*').Append(a.Title).Append('*');
        var teaser = Teaser(a.Summary);
        if (teaser is not null) sb.Append('\n').Append(teaser);
        sb.Append("\n\n🙏 Please warn your family and friends — especially parents — before this message reaches them.");
        sb.Append("\n\n👉 See how it works and the red flags to spot it:\n").Append(AlertLink(a.Id));
        sb.Append("\n\n🛡️ Get warned the day a new scam starts — Belrivel (free):\nhttps://torrimex.com/projects/belrivel");
        return sb.ToString();
    }

    /// <summary>Share link. Ids outside the safe pattern fall back to the list.</summary>
    public static string AlertLink(string id)
        => Regex.IsMatch(id, @"^[a-z0-9-]{1,100}$") ? $"https://torrimex.com/a/{id}" : "https://torrimex.com/a";

    // ----- notifications ---------------------------------------------------

    /// <summary>
    /// A new high-severity alert nobody had seen yet becomes one tray
    /// notice. "Seen" here means known from an earlier notice or read:
    /// a user who never opens the radar still finds out once.
    /// Throttled so it can never become a nag.
    /// </summary>
    public static async Task TickAsync(CancellationToken ct)
    {
        var feed = await LoadAsync(ct).ConfigureAwait(false);
        if (feed is null || !NotifyEnabled) return;

        var lastNotified = Settings.Get(KNotifiedAt, DateTime.MinValue);
        // At most one notice per 7 days; the default MinValue always passes this check.
        if (DateTime.Now - lastNotified < TimeSpan.FromDays(7)) return;

        var known = GetSet(KKnown);
        var read = GetSet(KRead);
        // The first ever check looks back 30 days; later checks look back to the day of the last
        // notice.
        var since = lastNotified == DateTime.MinValue ? DateTime.Today.AddDays(-30) : lastNotified.Date;

        var fresh = Visible(feed)
            .Where(a => a.SeverityRank <= 1 && a.SinceDate >= since && !known.Contains(a.Id) && !read.Contains(a.Id))
            .OrderBy(a => a.SeverityRank).ThenByDescending(a => a.SinceDate)
            .ToList();

        // Nothing new for this user = nothing to say, and nothing to
        // remember as "known".
        if (fresh.Count == 0) return;

        // Region is read several times here; each read goes back to settings.
        var place = Region == Worldwide ? "worldwide" : Region == Nationwide ? "in India" : "in " + RegionName(Region);
        var title = fresh.Count == 1 ? "New scam: " + fresh[0].Title : $"{fresh.Count} new scams spreading {place}";
        var body = fresh.Count == 1
            ? $"{SeverityLabel(fresh[0].Severity)} · {ChannelLabel(fresh[0].Channel)} · {ScopeLabel(fresh[0])}. {Teaser(fresh[0].Summary)}"
            : string.Join("\n", fresh.Take(3).Select(a => "• " + a.Title)) + (fresh.Count > 3 ? $"\n+{fresh.Count - 3} more on Scam Radar" : "");

        // Held, not dropped: "known"/lastNotified are only committed after
        // the check passes, so a budget-full day just retries next tick
        // instead of silently consuming and forgetting the alert pass.
        if (Belrivel.Core.Notify.CanPopUp is { } canPopUp && !canPopUp(Belrivel.Core.NotifyKind.Notice))
        {
            Log.Write("radar", $"notice held by the notification budget ({fresh.Count} new) - retry at the next refresh");
            return;
        }
        // The notified time and known ids are written only after Show, so a notice shown is never
        // repeated for the same alerts.
        Notify.Show(NotifyKind.Notice, title, body, "radar");
        Settings.Set(KNotifiedAt, DateTime.Now);
        known.UnionWith(fresh.Select(a => a.Id));
        PutSet(KKnown, known);
    }

    // ----- events -----------------------------------------------------------

    private static void Raise() => Changed?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Insertion-ordered set persisted as JSON. Order is what lets old
    /// read-ids age out instead of the list growing forever.
    /// </summary>
    private sealed class OrderedIds : IEnumerable<string>
    {
        private readonly List<string> _list = new();
        private readonly HashSet<string> _set = new(StringComparer.Ordinal);

        public OrderedIds(IEnumerable<string> ids)
        {
            // Duplicates in stored data collapse to their first position.
            foreach (var id in ids) Add(id);
        }

        public int Count => _list.Count;
        public bool Contains(string id) => _set.Contains(id);

        public bool Add(string id)
        {
            if (!_set.Add(id)) return false;
            _list.Add(id);
            return true;
        }

        public bool Remove(string id)
        {
            if (!_set.Remove(id)) return false;
            // List removal is linear, fine for lists held to about 400 entries.
            _list.Remove(id);
            return true;
        }

        public void UnionWith(IEnumerable<string> ids)
        {
            foreach (var id in ids) Add(id);
        }

        public IEnumerator<string> GetEnumerator() => _list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
