using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Boost;

/// <summary>
/// Reads and removes browser start-page settings (home page, new tab page,
/// "open these pages at start" and search engine).
///
/// Forced ones are written under HKCU/HKLM \SOFTWARE\Policies. Belrivel removes
/// them only after saving an exact copy of what it deletes, so a removal can
/// be undone. Afterwards it points the user to the browser's own reset page.
/// The HKLM settings go through the elevated helper.
///
/// A page can also be pinned in each profile's own settings. Chrome, Edge
/// and Brave keep these in Preferences and Secure Preferences, and Firefox
/// keeps them in prefs.js. The browser rewrites those files itself, so they
/// are reported with a rating and the reset link, not changed.
/// </summary>
internal static class BrowserStartPages
{
    public const string PolicyTask = "boost.browserpolicy";
    internal const string FirefoxHomepageKey = "Homepage";
    internal const string FirefoxSearchKey = "SearchEngines";
    public const string UndoUserTask = "boost.undo.browserpolicy_hkcu";
    public const string UndoMachineTask = "boost.undo.browserpolicy_hklm";
    private const string AdminArea = "browserpolicy";

    private static string Local => Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData);

    public static IReadOnlyList<BrowserTarget> Targets { get; } =
    [
        new("chrome", "Chrome", Path.Combine(Local, @"Google\Chrome\User Data"),
            "chrome.exe", "chrome://settings/resetProfileSettings",
            @"SOFTWARE\Policies\Google\Chrome", false),
        new("edge", "Edge", Path.Combine(Local, @"Microsoft\Edge\User Data"),
            "msedge.exe", "edge://settings/resetProfileSettings",
            @"SOFTWARE\Policies\Microsoft\Edge", false),
        new("brave", "Brave", Path.Combine(Local, @"BraveSoftware\Brave-Browser\User Data"),
            "brave.exe", "brave://settings/resetProfileSettings",
            @"SOFTWARE\Policies\BraveSoftware\Brave", false),
        new("firefox", "Firefox", Path.Combine(Roaming, @"Mozilla\Firefox\Profiles"),
            "firefox.exe", "about:preferences#home",
            @"SOFTWARE\Policies\Mozilla\Firefox", true),
    ];

    /// <summary>The browser with this key, or null.</summary>
    public static BrowserTarget? Target(string key) =>
        Targets.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.Ordinal));

    /// <summary>Search engines and start pages the big browsers ship with.</summary>
    private static readonly string[] KnownHosts =
    [
        "bing.com", "duckduckgo.com", "yahoo.com", "ecosia.org", "startpage.com",
        "search.brave.com", "msn.com", "baidu.com", "qwant.com", "naver.com",
        "seznam.cz", "yahoo.co.jp", "ya.ru", "microsoft.com", "live.com",
        "office.com", "mozilla.org", "firefox.com", "brave.com", "wikipedia.org",
        "kagi.com", "you.com", "perplexity.ai",
    ];

    /// <summary>The search engine names the browser settings page offers.</summary>
    private static readonly string[] KnownEngineNames =
    [
        "Google", "Bing", "DuckDuckGo", "Wikipedia (en)", "Wikipedia", "Ecosia",
        "Qwant", "Yahoo!", "Yahoo", "Yandex", "Baidu", "Startpage", "Brave", "Kagi",
        "Amazon.com", "eBay",
    ];

    /// <summary>
    /// Google and Yandex run each country under its own domain (google.de,
    /// google.it, yandex.ru, yandex.kz, ...). These are legitimate defaults.
    /// </summary>
    private static readonly Regex CountryEngines = new(
        @"(^|\.)(google|yandex)\.(com?\.)?[a-z]{2,3}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Names a well-known hijacker family goes under.</summary>
    private static readonly string[] HijackWords =
    [
        "conduit", "babylon", "delta-search", "delta-homes", "trovi", "mysearch",
        "searchbaron", "yessearches", "istartsurf", "mystartsearch", "search-hijack",
        "hao123", "snap.do", "safesearch.net", "searchgle", "nationzoom", "sweet-page",
        "qvo6", "omiga-plus", "websearch.", "searchmine", "search.tb.ask.com",
        "chromesearch.", "searchinterneat", "bestsearch", "rocketsearch", "tikotin",
        "searchfst", "goodsearchez",
    ];

    /// <summary>Rates one page address. Policy-forced pages are judged harshly.</summary>
    public static (Severity Sev, string Reason) Classify(string url, StartPageSource source)
    {
        var u = (url ?? "").Trim();
        if (u.Length == 0 || IsInternal(u))
            return (Severity.Neutral, "Browser's own page");

        // Firefox stores a built-in engine as a bare word such as "Ecosia" or
        // "DuckDuckGo". A bare keyword that is not a known engine is still odd.
        if (u.IndexOfAny(['.', ':', '/']) < 0)
        {
            var engine = KnownEngineNames.Contains(u, StringComparer.OrdinalIgnoreCase);
            return source == StartPageSource.Policy
                ? engine ? (Severity.Suspicious, "Set by a policy (your IT team or an app)")
                         : (Severity.Bad, "Forced by a policy and not a common search engine - a hijacker trick")
                : engine ? (Severity.Neutral, "Common search engine")
                         : (Severity.Warn, "Not a common search engine");
        }

        var host = HostOf(u);
        // An empty host skips this and the KnownHosts check, so an address that does not parse
        // falls through to Warn, or to Bad under a policy. The whole URL is searched as well as
        // the host, because words such as "search.tb.ask.com" or "snap.do" can appear in the path
        // or query.
        if (host.Length > 0 && HijackWords.Any(w =>
                host.Contains(w, StringComparison.OrdinalIgnoreCase)
                || u.Contains(w, StringComparison.OrdinalIgnoreCase)))
            return (Severity.Bad, "Known search hijacker");

        var known = host.Length > 0 && (KnownHosts.Any(k =>
            host.Equals(k, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + k, StringComparison.OrdinalIgnoreCase))
            || CountryEngines.IsMatch(host));
        // A policy-forced page is never rated Neutral. At best it is Suspicious, and an unknown
        // host under a policy is Bad.
        if (source == StartPageSource.Policy)
            return known
                ? (Severity.Suspicious, "Set by a policy (your IT team or an app)")
                : (Severity.Bad, "Forced by a policy and not a common site - a hijacker trick");
        if (known)
            return (Severity.Neutral, "Common search engine / start page");

        // A page served from this PC is not an unfamiliar website.
        if (host is "localhost" or "127.0.0.1" or "[::1]")
            return (Severity.Suspicious, "A page on this PC");

        return (Severity.Warn, "Not a common search engine or start page");
    }

    /// <summary>Pages that belong to the browser itself.</summary>
    private static bool IsInternal(string u) =>
        u.StartsWith("chrome://", StringComparison.OrdinalIgnoreCase)
        || u.StartsWith("edge://", StringComparison.OrdinalIgnoreCase)
        || u.StartsWith("brave://", StringComparison.OrdinalIgnoreCase)
        || u.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
        || u.StartsWith("chrome-search://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Host of a URL, tolerating the placeholders browser templates use.</summary>
    internal static string HostOf(string url)
    {
        var u = url.Trim();
        // Only a leading {google:baseURL} stands for Google itself. Every
        // other placeholder is replaced, so the template's real host shows.
        if (u.StartsWith("{google:baseURL}", StringComparison.OrdinalIgnoreCase))
            return "google.com";
        if (!u.Contains("://", StringComparison.Ordinal))
            u = "http://" + u;
        u = u.Replace("{searchTerms}", "q", StringComparison.OrdinalIgnoreCase);
        u = Regex.Replace(u, @"\{[^}]*\}", "x");
        return Uri.TryCreate(u, UriKind.Absolute, out var parsed)
            ? parsed.Host.ToLowerInvariant().TrimEnd('.') : "";
    }

    // ---- browsers' own settings files (read only) ---------------------
    //
    // A start page pinned in a profile is reported but never changed. The
    // browser rewrites these files itself, so a removal could quietly do
    // nothing. The list lets the user see the setting and open the browser
    // page that clears it.

    /// <summary>Start page settings in a Chromium Preferences file.</summary>
    public static List<(StartPageKind Kind, string Url)> ReadChromiumPrefs(string json)
    {
        var found = new List<(StartPageKind, string)>();
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true
            });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return found;

            // The homepage is reported only when homepage_is_newtabpage is present and explicitly
            // false. A missing flag, or one that is true, means the home button opens the new tab
            // page, so nothing is added.
            if (!(root.TryGetProperty("homepage_is_newtabpage", out var nt) && nt.ValueKind == JsonValueKind.True)
                && root.TryGetProperty("homepage", out var hp) && hp.ValueKind == JsonValueKind.String
                && hp.GetString() is { Length: > 0 } hUrl
                && nt.ValueKind == JsonValueKind.False)
                found.Add((StartPageKind.Homepage, hUrl));

            if (root.TryGetProperty("session", out var session)
                && session.ValueKind == JsonValueKind.Object
                && session.TryGetProperty("restore_on_startup", out var ros)
                && ros.ValueKind == JsonValueKind.Number && ros.GetInt32() == 4
                && session.TryGetProperty("startup_urls", out var pages)
                && pages.ValueKind == JsonValueKind.Array)
                foreach (var p in pages.EnumerateArray())
                    if (p.ValueKind == JsonValueKind.String && p.GetString() is { Length: > 0 } sUrl)
                        found.Add((StartPageKind.StartupPage, sUrl));

            if (root.TryGetProperty("default_search_provider_data", out var data)
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("template_url_data", out var tpl)
                && tpl.ValueKind == JsonValueKind.Object
                && tpl.TryGetProperty("url", out var su)
                && su.ValueKind == JsonValueKind.String
                && su.GetString() is { Length: > 0 } engine)
                found.Add((StartPageKind.Search, engine));
        }
        catch (JsonException) { /* half-written or not JSON: nothing useful */ }
        return found;
    }

    /// <summary>
    /// Start page settings in a Firefox prefs file (prefs.js or user.js),
    /// one user_pref("name", value); line at a time.
    /// </summary>
    public static List<(StartPageKind Kind, string Url)> ReadFirefoxPrefs(string text)
    {
        var found = new List<(StartPageKind, string)>();
        foreach (Match m in UserPref.Matches(text))
        {
            if (m.Groups["k"].Value != "browser.startup.homepage") continue;
            var raw = m.Groups["v"].Value.Trim();
            // A quoted value has its outer quotes stripped and its escapes undone. An unquoted
            // value, such as a number or true, is kept as written.
            if (raw.Length >= 2 && raw[0] == '"')
                raw = Regex.Unescape(raw[1..^1]);   // escaped quotes, \n and \u
            // Firefox joins its "tab1|tab2|" startup pages with a pipe.
            foreach (var part in raw.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (!part.Equals("about:home", StringComparison.OrdinalIgnoreCase)
                    && !part.Equals("about:newtab", StringComparison.OrdinalIgnoreCase))
                    found.Add((StartPageKind.Homepage, part));
        }
        return found;
    }

    /// <summary>
    /// Group v matches either a double-quoted string with backslash escapes or anything up to the
    /// closing parenthesis. Multiline lets ^ anchor at the start of each line of the file.
    /// </summary>
    private static readonly Regex UserPref = new(
        @"^\s*user_pref\(\s*""(?<k>[^""]+)""\s*,\s*(?<v>""(?:[^""\\]|\\.)*""|[^)]+?)\s*\)\s*;",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    // ---- forced policies (HKCU & HKLM \SOFTWARE\Policies) -------------

    /// <summary>The Chromium policy values Belrivel captures and removes.</summary>
    /// <remarks>A backup that holds any other value is refused.</remarks>
    internal static readonly string[] ChromiumPolicyValues =
    [
        // Home page / new tab / "open these pages at start"
        "HomepageLocation", "HomepageIsNewTabPage", "ShowHomeButton",
        "NewTabPageLocation", "RestoreOnStartup",
        // Search engine
        "DefaultSearchProviderEnabled", "DefaultSearchProviderName",
        "DefaultSearchProviderKeyword", "DefaultSearchProviderSearchURL",
        "DefaultSearchProviderSuggestURL", "DefaultSearchProviderIconURL",
        "DefaultSearchProviderNewTabURL", "DefaultSearchProviderImageURL",
        "DefaultSearchProviderEncodings",
    ];

    /// <summary>The Chromium policy subkeys Belrivel captures and removes.</summary>
    internal static readonly string[] ChromiumPolicySubKeys =
    [
        "RestoreOnStartupURLs",     // the "open these pages" list
        "DefaultSearchProviderEncodings",
    ];

    /// <summary>
    /// Removes this browser's forced home page, new tab and search settings
    /// for every user of the PC (HKLM). The elevated helper saves an exact
    /// copy first, so Restore can put it back.
    /// </summary>
    public static async Task<(bool ok, string message)> RemoveMachinePoliciesAsync(string key)
    {
        var browser = Target(key);
        if (browser is null) return (false, "Unknown browser.");
        try
        {
            // This is read before elevation only to describe the deletion in the journal. The
            // helper captures again itself, and that capture is what gets saved.
            var hklm = Preview(browser.Key, machine: true);
            // The name is generated here and passed to the helper, so the journal's undo entry and
            // the saved copy share the same name.
            var name = MachineBackupName(browser.Key, DateTime.Now);
            var code = await Elevation.RunAsync(PolicyTask, [browser.Key, name]);
            if (code == 0)
                Journal.Record("Browser start pages",
                    $"Removed forced {browser.Name} home page / search settings (all users)",
                    "Deleted:\n" + (hklm.Count > 0
                        ? DescribeParts(hklm)
                        : @"the start-page / search policies under HKLM\" + browser.PolicyKey)
                    + "\nUndo puts back the exact values from the copy Belrivel saved (administrator approval needed).",
                    UndoMachineTask, [browser.Key, name], machine: true);
            return code switch
            {
                0 => (true, $"Removed the forced home page / search settings of {browser.Name} for all users. "
                            + $"Restart {browser.Name}, then pick your own in its settings. "
                            + "Belrivel saved an exact copy: use Restore to put it back."),
                4 => (true, $"{browser.Name} has no forced home page or search settings for all users."),
                5 => (false, $"Belrivel could not save a copy of the {browser.Name} settings first, so nothing was removed."),
                -1 => (false, "Admin permission was not given, so nothing changed."),
                -2 => (false, "Windows did not report back in time. Check again to see whether the settings were removed."),
                _ => (false, $"Could not remove the {browser.Name} policy (code {code})."),
            };
        }
        catch (Exception e)
        {
            Log.Error("boost.startpages.hklm", e);
            return (false, "Could not remove the " + browser.Name + " policy: " + e.Message);
        }
    }

    // ---- exact, reversible backup of a policy tree --------------------

    private static string UserBackupDir => Directory.CreateDirectory(Path.Combine(
        AppPaths.For("boost"), "browser_policy_backups")).FullName;

    private sealed class PolicyBackupDto
    {
        public int V { get; set; }
        public string Browser { get; set; } = "";
        public string Hive { get; set; } = "";
        public string Saved { get; set; } = "";
        public List<string> Parts { get; set; } = [];
    }

    /// <summary>
    /// The timestamp goes down to milliseconds with the invariant culture, for example
    /// bp_edge_20240131_093005_042.json. IsMachineBackupName checks exactly this shape.
    /// </summary>
    internal static string MachineBackupName(string key, DateTime at) =>
        $"bp_{key}_{at.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)}.json";

    internal static bool IsMachineBackupName(string key, string name) =>
        name is not null && AdminBackup.IsSafeName(name)
        && Regex.IsMatch(name, "^bp_" + Regex.Escape(key)
            + @"_\d{8}_\d{6}_\d{3}\.json$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The name must be 6 to 159 characters long, contain no directory part and end with ".json".
    /// </summary>
    internal static bool IsUserBackupName(string name) =>
        name is not null && name.Length is > 5 and < 160
        && name == Path.GetFileName(name)
        && name.EndsWith(".json", StringComparison.Ordinal)
        && AdminBackup.IsSafeName(name);

    /// <summary>The parts of this browser's policy tree that a removal takes, as found now.</summary>
    public static List<RegSnapshot> CapturePolicies(string hive, BrowserTarget b)
    {
        var parts = new List<RegSnapshot>();
        if (b.Firefox)
        {
            parts.Add(RegBackup.Capture(hive, b.PolicyKey, [], [FirefoxHomepageKey]));
            parts.Add(RegBackup.Capture(hive, b.PolicyKey + @"\SearchEngines", ["Default"], []));
        }
        else
        {
            parts.Add(RegBackup.Capture(hive, b.PolicyKey, ChromiumPolicyValues, ChromiumPolicySubKeys));
        }
        // Parts with nothing in them are dropped, so an empty list means there is nothing forced
        // to remove.
        parts.RemoveAll(p => p.IsEmpty);
        return parts;
    }

    /// <summary>Whether a saved part stays within this browser's own start-page settings.</summary>
    internal static bool IsAllowedSnapshot(BrowserTarget b, string hive, RegSnapshot s)
    {
        if (s.Hive != hive) return false;
        if (b.Firefox)
        {
            // At the Firefox policy root, only the Homepage subkey may be captured, and no values.
            // Under SearchEngines, only the Default value may be captured.
            if (s.KeyPath.Equals(b.PolicyKey, StringComparison.OrdinalIgnoreCase))
                return s.Values.Count == 0
                       && s.SubKeys.All(t => t.Name.Equals(FirefoxHomepageKey, StringComparison.OrdinalIgnoreCase));
            if (s.KeyPath.Equals(b.PolicyKey + @"\SearchEngines", StringComparison.OrdinalIgnoreCase))
                return s.SubKeys.Count == 0
                       && s.Values.All(v => v.Name.Equals("Default", StringComparison.OrdinalIgnoreCase));
            return false;
        }
        return s.KeyPath.Equals(b.PolicyKey, StringComparison.OrdinalIgnoreCase)
               && s.Values.All(v => InSet(v.Name, ChromiumPolicyValues))
               && s.SubKeys.All(t => InSet(t.Name, ChromiumPolicySubKeys));
    }

    /// <summary>One file per browser and hive, holding each captured part as Base64.</summary>
    internal static byte[] EncodePolicyBackup(string browserKey, string hive,
        IReadOnlyList<RegSnapshot> parts, DateTime saved) =>
        JsonSerializer.SerializeToUtf8Bytes(new PolicyBackupDto
        {
            V = 1, Browser = browserKey, Hive = hive,
            Saved = saved.ToString("s", CultureInfo.InvariantCulture),
            Parts = parts.Select(p => Convert.ToBase64String(RegBackup.Encode(p))).ToList(),
        });

    internal static (BrowserTarget browser, List<RegSnapshot> parts)? DecodePolicyBackup(byte[] bytes, string expectHive)
    {
        // Input over 8 MiB is refused before it is parsed.
        if (bytes is null || bytes.Length == 0 || bytes.Length > 8 * 1024 * 1024) return null;
        try
        {
            var dto = JsonSerializer.Deserialize<PolicyBackupDto>(bytes);
            // A capture holds at most two parts (Firefox: the Homepage subkey and
            // SearchEngines\Default; Chromium: one). A backup with zero parts, or with more than
            // two, is rejected.
            if (dto is null || dto.V != 1 || dto.Hive != expectHive || dto.Parts is null
                || dto.Parts.Count is < 1 or > 2) return null;
            var browser = Target(dto.Browser);
            if (browser is null) return null;
            var parts = new List<RegSnapshot>();
            foreach (var b64 in dto.Parts)
            {
                var s = RegBackup.Decode(Convert.FromBase64String(b64 ?? ""));
                // Every part must stay inside this browser's own start-page values, and it must be
                // in the expected hive. Otherwise the whole backup is rejected, so a restore
                // cannot write anything else.
                if (s is null || !IsAllowedSnapshot(browser, expectHive, s)) return null;
                parts.Add(s);
            }
            return (browser, parts);
        }
        catch (Exception e) when (e is JsonException or FormatException or NotSupportedException)
        {
            // Wrong shape or a wrong type somewhere means this is not a valid backup.
            return null;
        }
    }

    /// <summary>
    /// The sum of deleted items from all parts. ElevRemove turns a total of 0 into code 4 ("nothing
    /// forced").
    /// </summary>
    private static int RemoveParts(IEnumerable<RegSnapshot> parts)
    {
        // RegBackup.Remove returns a count per part; a removal is treated as
        // done only when something was actually deleted.
        var removed = 0;
        foreach (var p in parts) removed += RegBackup.Remove(p);
        return removed;
    }

    // ---- scan every installed browser ---------------------------------

    public static List<StartPageEntry> ReadAll()
    {
        var entries = new List<StartPageEntry>();
        foreach (var b in Targets)
        {
            // A failure while reading one browser's files is logged, and policies are still read
            // for it and for the other browsers.
            try { entries.AddRange(ReadBrowser(b)); }
            catch (Exception e)
            {
                Log.Write("boost.startpages", b.Key + ": " + e.Message);
            }

            foreach (var (hive, label) in new[]
            {
                (Registry.CurrentUser, "HKCU"), (Registry.LocalMachine, "HKLM")
            })
                foreach (var (kind, url) in ReadPolicies(hive, b.PolicyKey, b.Firefox))
                    entries.Add(Entry(b, label + " policy", kind, url, StartPageSource.Policy));
        }
        return entries;
    }

    /// <summary>Has the browser's data folder at all? Absent means not installed.</summary>
    public static bool Installed(BrowserTarget b)
    {
        try { return Directory.Exists(b.UserData); }
        catch { return false; }
    }

    private static IEnumerable<StartPageEntry> ReadBrowser(BrowserTarget b)
    {
        if (!Installed(b)) yield break;
        if (b.Firefox)
        {
            // Every profile folder, not just the one the browser last ran on.
            foreach (var prof in SafeDirs(b.UserData))
            {
                var prefs = Path.Combine(prof, "prefs.js");
                string text;
                // A profile without prefs.js, or one that cannot be read, is skipped instead of
                // ending the whole scan.
                try { if (!File.Exists(prefs)) continue; text = ReadShared(prefs); }
                catch { continue; }
                foreach (var (kind, url) in ReadFirefoxPrefs(text))
                    yield return Entry(b, Path.GetFileName(prof), kind, url, StartPageSource.Settings);
            }
            yield break;
        }

        // Only "Default" and "Profile N" folders are profiles. Other folders under User Data are
        // skipped.
        foreach (var prof in SafeDirs(b.UserData)
                     .Where(d => Path.GetFileName(d) is var n
                                 && (n == "Default" || n.StartsWith("Profile ", StringComparison.Ordinal))))
        {
            // A setting may sit in either file; each one is reported once.
            var seen = new HashSet<(StartPageKind, string)>();
            foreach (var file in new[] { "Preferences", "Secure Preferences" })
            {
                string text;
                try
                {
                    var path = Path.Combine(prof, file);
                    if (!File.Exists(path)) continue;
                    text = ReadShared(path);
                }
                catch { continue; }
                foreach (var (kind, url) in ReadChromiumPrefs(text))
                    if (seen.Add((kind, url)))
                        yield return Entry(b, Path.GetFileName(prof), kind, url, StartPageSource.Settings);
            }
        }
    }

    private static StartPageEntry Entry(BrowserTarget b, string where, StartPageKind kind,
        string url, StartPageSource src)
    {
        var (sev, reason) = Classify(url, src);
        return new StartPageEntry(b.Key, b.Name, where, kind, url, src, sev, reason);
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        try { return Directory.GetDirectories(dir); }
        catch { return []; }
    }

    /// <summary>The browser keeps this file open, so the file is opened with sharing too.</summary>
    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite | FileShare.Delete lets the open succeed while the running browser
        // holds the file open for writing or replaces it.
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var r = new StreamReader(f);
        return r.ReadToEnd();
    }

    public static string KindLabel(StartPageKind k) => k switch
    {
        StartPageKind.Homepage => "Home page",
        StartPageKind.StartupPage => "Opens at start",
        StartPageKind.NewTab => "New tab page",
        _ => "Search engine",
    };

    /// <summary>What a removal of these parts would delete, for the dialog.</summary>
    public static string DescribeParts(IReadOnlyList<RegSnapshot> parts) =>
        string.Join("\n", parts.Select(p => "• " + RegBackup.Describe(p)));

    /// <summary>
    /// The settings a removal would delete, read without opening a key for
    /// writing.
    /// </summary>
    public static List<RegSnapshot> Preview(string key, bool machine)
    {
        var b = Target(key);
        if (b is null) return [];
        try { return CapturePolicies(machine ? "HKLM" : "HKCU", b); }
        catch (Exception e)
        {
            Log.Write("boost.startpages", "preview: " + e.Message);
            return [];
        }
    }

    /// <summary>
    /// Removes the current user's forced home page and search engine. This
    /// writes under HKCU only, so no administrator is needed. The exact tree
    /// is copied first, so Restore can put it back.
    /// </summary>
    public static (bool ok, string message) RemoveUserPolicies(string key)
    {
        var b = Target(key);
        if (b is null) return (false, "Unknown browser.");
        try
        {
            var parts = CapturePolicies("HKCU", b);
            if (parts.Count == 0)
                return (true, $"{b.Name} has no forced home page or search settings for your account.");

            var when = DateTime.Now;
            var bytes = EncodePolicyBackup(b.Key, "HKCU", parts, when);
            // Undo arguments are ordered name first, then browser key. The machine undo uses key
            // first. LastRemoval relies on this order.
            var name = Journal.SafeName($"{b.Key}_HKCU_{when:yyyyMMdd_HHmmss_fff}") + ".json";
            var path = Path.Combine(UserBackupDir, name);
            // The copy is what makes the removal undoable, so it must read
            // back as a valid, complete tree BEFORE anything is deleted. It is
            // written under a temporary name and then moved into place, so a
            // restore never reads a half-written copy.
            var tmp = path + ".tmp";
            // overwrite: false makes the move fail if a copy with this name already exists. The
            // timestamp goes down to milliseconds, so two removals rarely clash, and an existing
            // copy is never replaced.
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: false);
            var check = DecodePolicyBackup(File.ReadAllBytes(path), "HKCU");
            // The copy must decode, with every part allowed, and hold the same number of parts as
            // were captured. Otherwise the method returns before RemoveParts runs.
            if (check is null || check.Value.parts.Count != parts.Count)
                return (false, "Belrivel could not save a copy of the " + b.Name
                               + " settings first, so nothing was removed.");

            var removed = RemoveParts(parts);
            Log.Write("boost.startpages", $"{b.Key}: removed {removed} HKCU policy entries, copy {name}");
            Journal.Record("Browser start pages",
                $"Removed forced {b.Name} home page / search settings (your account)",
                "Deleted:\n" + DescribeParts(parts)
                + "\nUndo puts back the exact values from the copy Belrivel saved.",
                UndoUserTask, [name, b.Key], machine: false);
            return (true, $"Removed {Fmt.Plural(removed, "forced setting")} from {b.Name}. "
                          + $"Restart {b.Name}, then choose your home page and search engine in its settings. "
                          + "Belrivel saved an exact copy: use Restore to put it back.");
        }
        catch (Exception e)
        {
            Log.Error("boost.startpages.hkcu", e);
            return (false, "Could not remove the " + b.Name + " policy: " + e.Message);
        }
    }

    /// <summary>
    /// The most recent removal of this browser's forced policy that can
    /// still be undone, if any.
    /// </summary>
    public static SystemChange? LastRemoval(string key, bool machine)
    {
        try
        {
            return SystemChanges.All()
                .Where(e => !e.Undone && e.UndoArgs.Length == 2
                            && (machine
                                ? e.UndoTaskId == UndoMachineTask && e.UndoArgs[0] == key
                                : e.UndoTaskId == UndoUserTask && e.UndoArgs[1] == key))
                .OrderByDescending(e => e.WhenUtc)
                .FirstOrDefault();
        }
        catch (Exception e)
        {
            Log.Error("boost.startpages.last", e);
            return null;
        }
    }

    // ---- registration --------------------------------------------------

    /// <summary>Registers the undo of a per-user removal.</summary>
    internal static void RegisterUndo() =>
        Journal.RegisterUndo(UndoUserTask, args => Task.Run(() => RestoreUser(args)));

    /// <summary>
    /// Restores this user's own forced home page and search settings from
    /// the exact tree copied at removal. This writes HKCU only, so no admin
    /// prompt is needed.
    /// </summary>
    internal static bool RestoreUser(string[] args)
    {
        try
        {
            // The name is checked to be a plain file name ending in .json before it is joined to
            // the backup folder.
            if (args is not [{ } name, { } bKey] || !IsUserBackupName(name) || Target(bKey) is not { } b) return false;
            var path = Path.Combine(UserBackupDir, name);
            if (!File.Exists(path))
            {
                Log.Write("boost.startpages", "restore: copy missing " + name);
                return false;
            }
            var dto = DecodePolicyBackup(File.ReadAllBytes(path), "HKCU");
            if (dto is null || dto.Value.browser.Key != b.Key) return false;
            // Recreate exactly the captured tree.
            foreach (var part in dto.Value.parts)
                RegBackup.Restore(part);
            Log.Write("boost.startpages", b.Key + ": restored HKCU policies from " + name);
            return true;
        }
        catch (Exception e)
        {
            Log.Error("boost.startpages.restore", e);
            return false;
        }
    }

    /// <summary>Opens the browser's own Reset Settings page.</summary>
    public static bool OpenReset(string key)
    {
        var b = Target(key);
        return b is not null && Ui.Open(b.Exe, b.ResetUrl);
    }

    internal static void RegisterElevated()
    {
        Elevation.Register(PolicyTask, ElevRemove);
        Elevation.RegisterUndo(UndoMachineTask, ElevRestore);
    }

    internal static int ElevRemove(string[] args)
    {
        // args: browserKey, exact backup file name
        if (args is not [{ } key, { } name]) return 2;
        // The backup name must carry this browser's key and the bp_ timestamp pattern, so the
        // helper writes and reads only names it could have produced.
        if (Target(key) is not { } b || !IsMachineBackupName(b.Key, name)) return 2;
        try
        {
            var parts = CapturePolicies("HKLM", b);
            if (parts.Count == 0) return 4;     // already clean: nothing to save
            var bytes = EncodePolicyBackup(b.Key, "HKLM", parts, DateTime.Now);
            // The encoded bytes are decoded again before saving, so a capture that the restore
            // would refuse is never saved. That case returns 1 and deletes nothing.
            if (DecodePolicyBackup(bytes, "HKLM") is null) return 1;
            if (!Journal.AdminSave(AdminArea, name, bytes)) return 5;
            // Read the copy back before deleting anything: a removal may
            // rely only on a copy that has been checked.
            var back = Journal.AdminLoad(AdminArea, name);
            // The saved copy must read back byte for byte before any deletion. Otherwise the
            // method returns 5, which the caller reports as "nothing was removed".
            if (back is null || !back.SequenceEqual(bytes)) return 5;

            var removed = RemoveParts(parts);
            Log.Write("boost.startpages.elev",
                $"{b.Key}: removed {removed} HKLM policy entries, copy {name}");
            // Parts were found but nothing was deleted, for example because another process
            // cleared them in between. This is reported as 4, the same as already clean.
            return removed > 0 ? 0 : 4;
        }
        catch (Exception e)
        {
            Log.Error("boost.startpages.elev", e);
            return 1;
        }
    }

    internal static int ElevRestore(string[] args)
    {
        if (args is not [{ } key, { } name]) return 2;
        if (Target(key) is not { } b || !IsMachineBackupName(b.Key, name)) return 2;
        try
        {
            var bytes = Journal.AdminLoad(AdminArea, name);
            var dto = DecodePolicyBackup(bytes, "HKLM");
            if (dto is null || dto.Value.browser.Key != b.Key) return 3;
            foreach (var part in dto.Value.parts)
                RegBackup.Restore(part);
            // The admin copy is deleted only after every part was restored. If a restore throws,
            // the method returns 1 and keeps the copy.
            Journal.AdminDelete(AdminArea, name);
            Log.Write("boost.startpages.elev", b.Key + ": restored HKLM policies from " + name);
            return 0;
        }
        catch (Exception e)
        {
            Log.Error("boost.startpages.elev.restore", e);
            return 1;
        }
    }

    internal static bool InSet(string n, IEnumerable<string> set) => set.Contains(n, StringComparer.OrdinalIgnoreCase);

    /// <summary>True when this browser's policy key holds a start-page or search setting.</summary>
    public static bool HasPolicies(RegistryKey root, string policyKey, bool firefox)
    {
        try
        {
            using var k = root.OpenSubKey(policyKey);
            if (k is null) return false;
            if (firefox)
            {
                // This opens the SearchEngines subkey, which holds the Default value.
                using var search = k.OpenSubKey(FirefoxSearchKey);
                return k.GetSubKeyNames().Contains(FirefoxHomepageKey, StringComparer.OrdinalIgnoreCase)
                       || search?.GetValue("Default") is not null;
            }
            var subs = k.GetSubKeyNames();
            return ChromiumPolicyValues.Any(v => k.GetValue(v) is not null)
                   || ChromiumPolicySubKeys.Any(s => subs.Contains(s, StringComparer.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>The start pages and search engine a browser's policy key forces.</summary>
    public static List<(StartPageKind Kind, string Url)> ReadPolicies(
        RegistryKey root, string policyKey, bool firefox)
    {
        var found = new List<(StartPageKind, string)>();
        try
        {
            using var k = root.OpenSubKey(policyKey);
            if (k is null) return found;
            if (firefox)
            {
                // Additional holds the extra pages opened at start, not a
                // second home page.
                using var home = k.OpenSubKey(FirefoxHomepageKey);
                if (home?.GetValue("URL") is string fu && fu.Length > 0)
                    found.Add((StartPageKind.Homepage, fu));
                using var add = home?.OpenSubKey("Additional");
                if (add is not null)
                    foreach (var n in add.GetValueNames())
                        if (add.GetValue(n) is string extra && extra.Length > 0)
                            found.Add((StartPageKind.StartupPage, extra));

                using var search = k.OpenSubKey(FirefoxSearchKey);
                if (search?.GetValue("Default") is string eng && eng.Length > 0)
                    found.Add((StartPageKind.Search, eng));
                return found;
            }

            // A home page location is not reported when HomepageIsNewTabPage is the DWORD 1,
            // because the new tab page then replaces it.
            if (k.GetValue("HomepageLocation") is string hp && hp.Length > 0
                && k.GetValue("HomepageIsNewTabPage") is not 1)
                found.Add((StartPageKind.Homepage, hp));
            if (k.GetValue("NewTabPageLocation") is string nt && nt.Length > 0)
                found.Add((StartPageKind.NewTab, nt));
            using var pages = k.OpenSubKey("RestoreOnStartupURLs");
            if (pages is not null)
                foreach (var n in pages.GetValueNames())
                    if (pages.GetValue(n) is string p && p.Length > 0)
                        found.Add((StartPageKind.StartupPage, p));
            if (k.GetValue("DefaultSearchProviderSearchURL") is string se && se.Length > 0)
                found.Add((StartPageKind.Search, se));
        }
        catch (Exception e) { Log.Write("boost.startpages", "policy read: " + e.Message); }
        return found;
    }
}
