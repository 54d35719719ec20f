/*
 * Scans browser-related settings for signs of hijacking and reports each one as a Finding on the
 * scan context. RunAsync checks the current user's proxy settings, then the hosts file, then the
 * forced-install policies and profile extensions of each browser in the fixed table, reporting
 * progress as it goes. Registry and file reads sit in try blocks, so an unreadable key or file is
 * skipped instead of ending the step. Finding ids come from browser keys, extension ids or stable
 * hashes of the matched text, so the same setting gets the same id on every scan.
 */
namespace Belrivel.Scan.Checks;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Belrivel.Core;
using Microsoft.Win32;

/// <summary>
/// Browser extensions (read from each profile's Preferences), browser policies, the
/// system proxy, and the hosts file for hijacks of sensitive names.
/// </summary>
internal sealed class BrowserCheck : IScanCheck
{
    public string StepText => "Checking browsers, proxy and hosts file…";
    public double Weight => 6;

    /// <summary>
    /// Key goes into finding ids and Data, UserData is the folder holding the profile directories,
    /// and PolicyKey is a registry path opened under both HKLM and HKCU.
    /// </summary>
    internal sealed record Browser(string Key, string Name, string UserData, string Scheme, string ExeName, string PolicyKey);

    /// <summary>
    /// The expression body builds a new array on every read, so the loop in RunAsync and its
    /// Browsers.Length each get their own copy with the same contents.
    /// </summary>
    internal static Browser[] Browsers => new[]
    {
        new Browser("chrome", "Chrome", Path.Combine(PathUtil.LocalAppData, "Google\\Chrome\\User Data"), "chrome", "chrome.exe", "Software\\Policies\\Google\\Chrome"),
        new Browser("edge", "Edge", Path.Combine(PathUtil.LocalAppData, "Microsoft\\Edge\\User Data"), "edge", "msedge.exe", "Software\\Policies\\Microsoft\\Edge"),
        new Browser("brave", "Brave", Path.Combine(PathUtil.LocalAppData, "BraveSoftware\\Brave-Browser\\User Data"), "brave", "brave.exe", "Software\\Policies\\BraveSoftware\\Brave"),
    };

    internal const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// On a standard install this gives C:\Windows\System32\drivers\etc\hosts.
    /// </summary>
    internal static string HostsPath => Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
    internal const string BelrivelBlockStart = "# >>> Belrivel Web Shield";
    internal const string BelrivelBlockEnd = "# <<< Belrivel Web Shield";
    /// <summary>
    /// Entries are matched as case-insensitive substrings anywhere in a host name, so short entries
    /// such as "bank" or "upi" also match any host that merely contains those letters.
    /// </summary>
    private static readonly string[] Sensitive = new[]
    {
        "google", "gmail", "youtube", "microsoft", "windowsupdate", "live.com", "outlook", "office", "bing",
        "apple", "icloud", "facebook", "whatsapp", "instagram", "amazon", "flipkart",
        "paypal", "paytm", "phonepe", "gpay", "bhimupi", "npci", "sbi", "onlinesbi", "icici", "hdfc", "axisbank",
        "kotak", "pnb", "bankofbaroda", "canarabank", "unionbank", "yesbank", "idfc", "indusind", "bank", "upi",
        "incometax", "uidai", "irctc", "gov.in", "nic.in", "digilocker",
        "zerodha"
    };
    /// <summary>
    /// Compared exactly and case-sensitively against manifest permission strings.
    /// </summary>
    private static readonly string[] RiskyPerms = new[] { "nativeMessaging", "proxy", "debugger" };
    internal static bool IsSensitiveHost(string host) =>
        Sensitive.Any(s => host.Contains(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs synchronously and returns a completed task. Proxy and hosts checks take the first 20%
    /// of progress, and each browser adds an equal share of the remaining 80%. Cancellation is
    /// checked only before each browser.
    /// </summary>
    public Task RunAsync(ScanContext ctx)
    {
        CheckProxy(ctx);
        ctx.StepProgress(0.1, "Checking the hosts file…");
        CheckHosts(ctx);
        ctx.StepProgress(0.2, "Checking browser extensions…");
        var i = 0;
        foreach (var b in Browsers)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            CheckPolicies(ctx, b);
            CheckExtensions(ctx, b);
            // The pre-increment runs before the division, and 0.8 * i is a double, so there is no
            // integer truncation: after the second of three browsers this reports 0.2 + 1.6 / 3 ≈
            // 0.733.
            ctx.StepProgress(0.2 + 0.8 * (++i) / Browsers.Length, null);
        }
        return Task.CompletedTask;
    }

    private static void CheckProxy(ScanContext ctx)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(InternetSettings);
            if (k is null) return;
            // Only a non-zero integer value counts as enabled. A missing value, or one stored as
            // any other type, reads as disabled.
            var enabled = k.GetValue("ProxyEnable") is int e && e != 0;
            var server = k.GetValue("ProxyServer") as string;
            var pac = k.GetValue("AutoConfigURL") as string;
            var found = new List<string>();
            // The server only counts when the proxy is enabled, but a setup script URL is reported
            // whether or not ProxyEnable is set.
            if (enabled && !string.IsNullOrWhiteSpace(server)) found.Add("proxy " + server);
            if (!string.IsNullOrWhiteSpace(pac)) found.Add("setup script " + pac);
            if (found.Count == 0) return;
            var findingId = "proxy:" + PathUtil.StableHash((enabled ? server : "") + "|" + pac);

            var suspicious = new List<string>();
            if (enabled && !string.IsNullOrWhiteSpace(server))
            {
                // Only loopback endpoints whose port ProxyRisk.UnknownLocalListener reports add a
                // reason. A remote proxy or a recognised local listener adds nothing here.
                foreach (var (host, port) in ProxyRisk.Endpoints(server!))
                    if (ProxyRisk.IsLoopback(host) && ProxyRisk.UnknownLocalListener(port) is { } who)
                        suspicious.Add("the proxy is a program on this PC (" + who + ")");
            }
            if (!string.IsNullOrWhiteSpace(pac) && ProxyRisk.PacRisk(pac!) is { } pacRisk)
                suspicious.Add(pacRisk);

            var joinedDomain = ProxyRisk.JoinedDomain();
            // Domain membership takes priority; the policy source is asked only when the PC is not
            // domain-joined. Either being non-null marks the proxy as managed.
            var source = joinedDomain is not null
                ? "this PC is joined to the domain \"" + joinedDomain + "\""
                : ProxyRisk.PolicySource();

            if (source is not null)
            {
                var risk = ProxyRisk.ManagedSeverity(joinedDomain is not null, suspicious.Count > 0);
                // The suspicious reasons and the warning title appear only when ManagedSeverity
                // rates the case above Info.
                var looksWrong = risk > Severity.Info;
                ctx.Add(new Finding
                {
                    Id = findingId,
                    Kind = FindingKind.Proxy,
                    Category = "Browser",
                    Title = looksWrong ? "A policy on this PC sends your web traffic through a local proxy" : "Your web traffic goes through your organisation's proxy",
                    Detail = string.Join(" · ", found.Concat(looksWrong ? suspicious.Distinct() : Enumerable.Empty<string>())) + " · " + source,
                    Advice = looksWrong
                        ? "This proxy is set by a policy on this PC - if you did not set it, an app may have. A proxy can read and change the websites you open, including bank pages. Belrivel doesn't turn off policy settings; if you don't recognise it, remove the program that runs it (or ask whoever manages this PC)."
                        : "This PC is managed by a company or school, which set this proxy. Belrivel doesn't change it - turning it off could stop websites and work apps from loading. Ask your IT team if anything looks wrong.",
                    Severity = risk,
                    Actions = FindingActions.MarkSafe,
                    Data = { ["managed"] = "1" },
                });
                // Managed findings offer only MarkSafe, not Disable, and are tagged managed=1.
                // Returning here stops the unmanaged finding below from being added with the same
                // id.
                return;
            }

            // Unmanaged proxies are High when any suspicious reason was found and Low otherwise,
            // and both cases offer Disable.
            var looksSketchy = suspicious.Count > 0;
            ctx.Add(new Finding
            {
                Id = findingId,
                Kind = FindingKind.Proxy,
                Category = "Browser",
                Title = looksSketchy ? "Your web traffic is sent through an unknown proxy" : "Your web traffic is sent through a proxy",
                Detail = string.Join(" · ", found.Concat(suspicious.Distinct())),
                Advice = looksSketchy
                    ? "A proxy can read and change the websites you open, including bank pages. If you didn't set this up yourself (for example with a VPN app or a developer tool such as Fiddler), tap Disable (Belrivel keeps the old setting so you can Restore it)."
                    : "Your internet goes through a proxy server. That is normal if an office, school, VPN or internet provider set it up. If nobody did, you can tap Disable (Belrivel keeps the old setting so you can Restore it).",
                Severity = looksSketchy ? Severity.High : Severity.Low,
                Actions = FindingActions.Disable | FindingActions.MarkSafe,
            });
        }
        catch (Exception e) { Log.Write("scan.proxy", e.Message); }
    }

    private static void CheckHosts(ScanContext ctx)
    {
        string[] lines;
        // A missing or unreadable hosts file ends the check with no findings.
        try { lines = File.ReadAllLines(HostsPath); } catch { return; }
        var inBlock = false;
        foreach (var raw in lines)
        {
            // The trimmed text is used only for marker matching; HostsLine.FlaggedHost still
            // receives the untrimmed line.
            var line = raw.Trim();
            // Lines between Belrivel's own markers are the app's own blocking entries, so they are
            // skipped; an unclosed start marker hides every line after it until the end of the
            // file.
            if (line.StartsWith(BelrivelBlockStart, StringComparison.OrdinalIgnoreCase)) { inBlock = true; continue; }
            if (line.StartsWith(BelrivelBlockEnd, StringComparison.OrdinalIgnoreCase)) { inBlock = false; continue; }
            if (inBlock) continue;

            var host = HostsLine.FlaggedHost(raw);
            if (host is null) continue;
            // The id hashes the trimmed line, so two lines that differ only in surrounding
            // whitespace produce the same id. Data keeps the raw line and its HostsLine hash so
            // that line can be found in the file again.
            ctx.Add(new Finding
            {
                Id = "hosts:" + PathUtil.StableHash(raw.Trim()),
                Kind = FindingKind.Hosts,
                Category = "Browser",
                Title = host + " is redirected to another server",
                Detail = "hosts file: " + raw.Trim(),
                Path = HostsPath,
                Advice = "Your PC's hosts file sends this website to a different computer — a classic trick to show a fake bank or login page. Don't log in anywhere until it's fixed. Disable comments the line out (needs admin approval).",
                Severity = Severity.Critical,
                Actions = FindingActions.Disable | FindingActions.OpenLocation | FindingActions.MarkSafe,
                Data = { ["line"] = raw, ["lineHash"] = HostsLine.Hash(raw) },
            });
        }
    }

    private static void CheckPolicies(ScanContext ctx, Browser b)
    {
        // Each hive is read separately and carries its label in the finding id, so a list set in
        // both HKLM and HKCU gives two findings.
        foreach (var (root, label) in new[] { (Registry.LocalMachine, "HKLM"), (Registry.CurrentUser, "HKCU") })
        {
            try
            {
                using var k = root.OpenSubKey(b.PolicyKey + @"\ExtensionInstallForcelist");
                if (k is null) continue;
                var ids = k.GetValueNames()
                    .Select(n => k.GetValue(n) as string)
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Select(v => v!.Split(';')[0].Trim())
                    .Distinct().ToList();
                if (ids.Count == 0) continue;
                ctx.Add(new Finding
                {
                    Id = $"policy:{b.Key}:{label}:" + PathUtil.StableHash(string.Join(",", ids)),
                    Kind = FindingKind.Policy,
                    Category = "Browser",
                    Title = $"{b.Name} is forced to install {ids.Count} extension{(ids.Count == 1 ? "" : "s")}",
                    Detail = $"policy {label}\\{b.PolicyKey}\\ExtensionInstallForcelist · " +
                             string.Join(", ", ids.Take(4)) + (ids.Count > 4 ? " …" : ""),
                    Advice = "Forced extensions can't be removed from inside the browser — adware and data-stealing extensions use this. If this is a work PC, your IT team may have set it; then tap Mark safe. Otherwise run a full Defender scan and ask someone you trust to remove the policy.",
                    Severity = Severity.High,
                    Actions = FindingActions.MarkSafe | FindingActions.OpenBrowserExtensions,
                    Data = { ["browser"] = b.Key },
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads the browser's own Preferences files for each profile's extensions, skipping
    /// component, disabled and blocked ones.
    /// </summary>
    private static void CheckExtensions(ScanContext ctx, Browser b)
    {
        if (!Directory.Exists(b.UserData)) return;
        IEnumerable<string> profiles;
        try
        {
            profiles = Directory.GetDirectories(b.UserData)
                .Where(d =>
                {
                    var name = Path.GetFileName(d);
                    // Only "Default" and "Profile N" folders count; folders such as "Guest
                    // Profile" or "System Profile" are skipped.
                    return name == "Default" || name.StartsWith("Profile ", StringComparison.Ordinal);
                }).ToList();
        }
        catch { return; }

        foreach (var prof in profiles)
        {
            // Decode each profile once, keeping the documents live so their manifest
            // entries can be cloned out afterwards.
            var settings = new Dictionary<string, JsonElement>();
            var docs = new List<JsonDocument>();
            // Secure Preferences is read first and TryAdd keeps the first entry seen, so when an
            // extension appears in both files its Secure Preferences entry wins.
            foreach (var name in new[] { "Secure Preferences", "Preferences" })
            {
                try
                {
                    var pf = Path.Combine(prof, name);
                    if (!File.Exists(pf)) continue;
                    // A file that fails to parse is skipped by the catch below and never added to
                    // docs.
                    var doc = JsonDocument.Parse(File.ReadAllBytes(pf));
                    docs.Add(doc);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("extensions", out var ext)
                        && ext.TryGetProperty("settings", out var st)
                        && st.ValueKind == JsonValueKind.Object)
                        foreach (var p in st.EnumerateObject()) settings.TryAdd(p.Name, p.Value);
                }
                catch { }
            }
            try
            {
                foreach (var (id, s) in settings)
                {
                    // A missing or non-numeric location becomes 0. None of the location tests
                    // below match 0, so such an extension is judged by store origin and
                    // permissions.
                    var location = s.TryGetProperty("location", out var lv) && lv.ValueKind == JsonValueKind.Number ? lv.GetInt32() : 0;
                    if (location == 5 || location == 10) continue; // component / external component
                    // A numeric state of 0 is skipped, as is any non-zero or non-empty
                    // disable_reasons.
                    if (s.TryGetProperty("state", out var sv) && sv.ValueKind == JsonValueKind.Number && sv.GetInt32() == 0) continue;
                    if (s.TryGetProperty("disable_reasons", out var dr)
                        && ((dr.ValueKind == JsonValueKind.Number && dr.GetInt32() != 0)
                            || (dr.ValueKind == JsonValueKind.Array && dr.GetArrayLength() > 0))) continue;

                    // Extensions with no manifest on disk or embedded are skipped and are not
                    // counted in ExtensionsChecked.
                    var (man, manifestPath) = LoadManifest(prof, id, s);
                    if (man is null) continue;
                    ctx.Result.ExtensionsChecked++;
                    var manifest = man.Value;
                    var name = ResolveName(manifest, manifestPath) ?? id;
                    var updateUrl = manifest.TryGetProperty("update_url", out var uu) ? uu.GetString() ?? "" : "";
                    // Store origin is either the from_webstore flag or an update URL pointing at
                    // one of the two store update hosts.
                    var fromStore = (s.TryGetProperty("from_webstore", out var fw) && fw.ValueKind == JsonValueKind.True)
                                    || updateUrl.Contains("clients2.google.com", StringComparison.OrdinalIgnoreCase)
                                    || updateUrl.Contains("edge.microsoft.com", StringComparison.OrdinalIgnoreCase);
                    // Locations 4 and 8 are treated as developer mode, and 7 and 9 as sideloaded.
                    // Sideloaded extensions escape the not-from-store rule but are still judged on
                    // permissions.
                    var devMode = location == 4 || location == 8;
                    var sideload = location == 7 || location == 9;

                    var perms = Strings(manifest, "permissions").Concat(Strings(manifest, "host_permissions")).ToList();
                    // Broad access means "<all_urls>" or a wildcard-host pattern for any scheme,
                    // http or https.
                    var broadHosts = perms.Any(p => p == "<all_urls>" || p.StartsWith("*://*/") || p.StartsWith("http://*/") || p.StartsWith("https://*/"));
                    var risky = perms.Where(p => RiskyPerms.Contains(p)).ToList();
                    // webRequest together with broad access is labelled as one combined reason;
                    // broad access alone gets its own label.
                    if (perms.Contains("webRequest") && broadHosts) risky.Add("webRequest on all sites");
                    else if (broadHosts) risky.Add("can read every site");

                    Severity sev;
                    string reason;
                    // The order decides severity. Developer mode is High, then non-store is
                    // Medium, then any risky label other than the broad-read one is Medium.
                    // Without broad access the extension is dropped; otherwise it is Info. For
                    // example, a store extension with only "<all_urls>" is Info, while a store
                    // extension with "nativeMessaging" is Medium.
                    if (devMode) { sev = Severity.High; reason = "loaded in developer mode, not from a store"; }
                    else if (!fromStore && !sideload) { sev = Severity.Medium; reason = "not installed from the Chrome Web Store or Edge Add-ons"; }
                    else if (risky.Any(r => r != "can read every site")) { sev = Severity.Medium; reason = "has powerful permissions"; }
                    else if (!broadHosts) continue;
                    else { sev = Severity.Info; reason = "can read and change every site you open"; }

                    var pname = Path.GetFileName(prof);
                    ctx.Add(new Finding
                    {
                        Id = $"ext:{b.Key}:{id}",
                        Kind = FindingKind.Extension,
                        Category = "Browser",
                        Title = $"{b.Name} extension \"{name}\"",
                        Detail = $"{reason}" + (risky.Count > 0 ? " · " + string.Join(", ", risky.Distinct()) : "") + $" · id {id} · profile {pname}",
                        Path = manifestPath,
                        Advice = sev >= Severity.High
                            ? "Extensions loaded in developer mode are a common way to steal passwords and change search results. Remove it unless you are a developer and added it yourself."
                            : "Extensions with these rights can see what you type on websites. Keep only extensions you installed yourself and still use; remove the rest from the browser's Extensions page.",
                        Severity = sev,
                        Actions = FindingActions.MarkSafe | FindingActions.OpenBrowserExtensions,
                        Data = { ["browser"] = b.Key, ["extId"] = id }
                    });
                }
            }
            finally
            {
                // The settings elements point into these documents, so they must stay undisposed
                // until the loop above is done.
                foreach (var d in docs) d.Dispose();
            }
        }
    }

    /// <summary>
    /// Yields nothing when the property is missing or not an array, and skips non-string entries.
    /// </summary>
    private static IEnumerable<string> Strings(JsonElement m, string prop)
    {
        if (m.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.Array)
            foreach (var x in p.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String) yield return x.GetString()!;
    }

    /// <summary>
    /// The extension's manifest.json, read from its install directory (the recorded path
    /// first, then the most recently written version directory), falling back to the
    /// manifest embedded in Preferences.
    /// </summary>
    private static (JsonElement? manifest, string? dir) LoadManifest(string prof, string id, JsonElement s)
    {
        try
        {
            string? dir = null;
            if (s.TryGetProperty("path", out var pv) && pv.ValueKind == JsonValueKind.String)
            {
                var p = pv.GetString()!;
                // A relative recorded path is resolved under the profile's Extensions folder.
                dir = Path.IsPathRooted(p) ? p : Path.Combine(prof, "Extensions", p);
            }
            // The fallback picks the version folder written most recently, not the highest
            // version: between "1.2_0" and "1.3_0" it takes whichever was modified last.
            if (dir is null || !File.Exists(Path.Combine(dir, "manifest.json")))
            {
                var parent = Path.Combine(prof, "Extensions", id);
                if (Directory.Exists(parent))
                    dir = Directory.GetDirectories(parent)
                        .OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
            }
            if (dir is not null && File.Exists(Path.Combine(dir, "manifest.json")))
            {
                using var doc = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(dir, "manifest.json")),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                // Clone copies the element out because the document is disposed when the using
                // scope ends.
                return (doc.RootElement.Clone(), dir);
            }
            if (s.TryGetProperty("manifest", out var em) && em.ValueKind == JsonValueKind.Object)
                return (em.Clone(), dir);
        }
        catch { }
        // Any failure, or no manifest at all, gives (null, null).
        return (null, null);
    }

    /// <summary>Resolves <c>__MSG_name__</c> through the extension's locale file.</summary>
    private static string? ResolveName(JsonElement m, string? dir)
    {
        var name = m.TryGetProperty("name", out var nv) ? nv.GetString() : null;
        // Plain names are returned as they are, and so are placeholders when no extension
        // directory is known.
        if (name is null || !name.StartsWith("__MSG_") || dir is null) return name;
        // For "__MSG_appName__" this skips the six-character prefix, giving "appName__", and
        // TrimEnd removes the trailing underscores to give "appName".
        var key = name[6..].TrimEnd('_');
        var defaultLocale = m.TryGetProperty("default_locale", out var dl) ? dl.GetString() ?? "en" : "en";
        // English locales are tried before default_locale. Message keys are matched
        // case-insensitively, and the first match wins.
        foreach (var locale in new[] { "en", "en_US", "en_GB", defaultLocale })
        {
            try
            {
                var f = Path.Combine(dir, "_locales", locale, "messages.json");
                if (!File.Exists(f)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllBytes(f),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)
                        && p.Value.TryGetProperty("message", out var msg))
                        return msg.GetString();
            }
            catch { }
        }
        // When no locale file resolves the key, the raw "__MSG_" placeholder is returned as the
        // name.
        return name;
    }
}
