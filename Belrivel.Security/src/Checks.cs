/*
 * Runs a set of Windows protection checks and turns each result into ProtectionItem entries for
 * display. Four grouped PowerShell probes start at the same time and each prints one compact JSON
 * object. Meanwhile the registry checks run on a thread-pool task. RunAllAsync merges the probe
 * objects into one JsonObject, and PsChecks reads that object to build items. The registry items
 * are appended after them. LastGood is shared, lock-guarded state that lives across runs: it keeps
 * each group's last parsed object, so a failed probe can reuse it. Guard wraps every check so that
 * an exception becomes a single "unknown" item under the same id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Security;

/// <summary>Protection checks: PowerShell probes in parallel, registry reads directly.</summary>
static class Checks
{
    // Keeps every timestamp language-independent: send a bad date as null.
    const string DateFn = "function D($d){ if($d -and $d.Year -gt 1900){ $d.ToUniversalTime().ToString('o') } else { $null } }\n";
    /// <summary>
    /// Time budget in milliseconds that each probe passes separately to Shell.PowerShellAsync.
    /// </summary>
    const int ProbeTimeoutMs = 6000;
    /// <summary>
    /// Policy key that RemoteDesktop and RemoteAssistance read first; the local setting is only
    /// consulted when the policy value is missing.
    /// </summary>
    internal const string TsPolicy = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";

    /// <summary>
    /// One SecurityCenter2 entry. Products decodes productState into two flags: Enabled when bit
    /// 0x1000 is set, and UpToDate when bit 0x10 is clear. For example, 0x61100 gives enabled and
    /// up to date. A missing state becomes 0, which reads as disabled but up to date.
    /// </summary>
    sealed record Product(string Name, bool Enabled, bool UpToDate)
    {
        /// <summary>
        /// Case-insensitive prefix match. Antivirus and Firewall use it to skip Defender when
        /// looking for a third-party product.
        /// </summary>
        public bool IsDefender => Name.StartsWith("Windows Defender", StringComparison.OrdinalIgnoreCase)
                               || Name.StartsWith("Microsoft Defender", StringComparison.OrdinalIgnoreCase);
    }

    // When a probe fails we fall back to the last data we collected so one hiccup doesn't wipe
    // the section. Only without earlier data is the group marked as failed.
    static readonly Dictionary<string, JsonObject> LastGood = new();

    /// <summary>
    /// Each script collects into an ordered hashtable and stores exceptions under an "...Err" key
    /// instead of failing the whole probe. The group name keys LastGood and the
    /// "&lt;group&gt;Failed" marker. All groups merge into one object, so their top-level keys must
    /// stay distinct: def writes mp/pref, sc writes av/fw, misc writes bl/guest, and wu writes
    /// wu/hotfix. The wu probe only looks up the newest hotfix when no install date came back.
    /// </summary>
    static readonly (string Script, string Group)[] Probes =
    {
        (DateFn +
         "$r=[ordered]@{}\r\n" +
         "try { $s=Get-CimInstance -Namespace root/Microsoft/Windows/Defender -ClassName MSFT_MpComputerStatus -ErrorAction Stop\r\n" +
         "  $r.mp=[ordered]@{rtp=$s.RealTimeProtectionEnabled;av=$s.AntivirusEnabled;svc=$s.AMServiceEnabled;mode=[string]$s.AMRunningMode;tamper=$s.IsTamperProtected;sigAge=$s.AntivirusSignatureAge;sigUpd=(D $s.AntivirusSignatureLastUpdated)} } catch { $r.mpErr=$_.Exception.Message }\r\n" +
         "try { $p=Get-CimInstance -Namespace root/Microsoft/Windows/Defender -ClassName MSFT_MpPreference -ErrorAction Stop\r\n" +
         "  $r.pref=[ordered]@{pua=[int]$p.PUAProtection;cfa=[int]$p.EnableControlledFolderAccess} } catch { $r.prefErr=$_.Exception.Message }\r\n" +
         "$r | ConvertTo-Json -Depth 4 -Compress", "def"),
        ("$r=[ordered]@{}\r\n" +
         "try { $r.av=@(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct -ErrorAction Stop | ForEach-Object { [ordered]@{name=$_.displayName;state=[int64]$_.productState} }) } catch { $r.avErr=$_.Exception.Message }\r\n" +
         "try { $r.fw=@(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName FirewallProduct -ErrorAction Stop | ForEach-Object { [ordered]@{name=$_.displayName;state=[int64]$_.productState} }) } catch { $r.fwErr=$_.Exception.Message }\r\n" +
         "$r | ConvertTo-Json -Depth 4 -Compress", "sc"),
        ("$r=[ordered]@{}\r\n" +
         "try { $r.bl=(New-Object -ComObject Shell.Application).NameSpace($env:SystemDrive+'\\').Self.ExtendedProperty('System.Volume.BitLockerProtection') } catch { $r.blErr=$_.Exception.Message }\r\n" +
         "try { $g=Get-CimInstance Win32_UserAccount -Filter \"LocalAccount=True AND SID LIKE '%-501'\" -ErrorAction Stop | Select-Object -First 1; if($g){ $r.guest=[ordered]@{name=$g.Name;disabled=[bool]$g.Disabled} } } catch { $r.guestErr=$_.Exception.Message }\r\n" +
         "$r | ConvertTo-Json -Depth 4 -Compress", "misc"),
        (DateFn +
         "$r=[ordered]@{}\r\n" +
         // LastSearchSuccessDate is the last time Windows Update was checked, distinct from LastInstallationSuccessDate.
         "try { $au=(New-Object -ComObject Microsoft.Update.AutoUpdate).Results; $r.wu=[ordered]@{search=(D $au.LastSearchSuccessDate);install=(D $au.LastInstallationSuccessDate)} } catch { $r.wuErr=$_.Exception.Message }\r\n" +
         "if (-not $r.wu -or -not $r.wu.install) { try { $h=Get-CimInstance Win32_QuickFixEngineering -ErrorAction Stop | Where-Object { $_.InstalledOn } | Sort-Object InstalledOn -Descending | Select-Object -First 1; if($h){ $r.hotfix=(D $h.InstalledOn) } } catch { } }\r\n" +
         "$r | ConvertTo-Json -Depth 4 -Compress", "wu"),
    };

    /// <summary>
    /// Maps firewall registry subkeys to display labels; StandardProfile is shown as "Private".
    /// Firewall matches the label "Public" when choosing severity.
    /// </summary>
    static readonly (string Key, string Name)[] FwProfiles =
    {
        ("DomainProfile", "Domain"),
        ("StandardProfile", "Private"),
        ("PublicProfile", "Public"),
    };

    /// <summary>Runs every protection check. Never throws: anything that fails yields an "unknown" item.</summary>
    public static async Task<IReadOnlyList<ProtectionItem>> RunAllAsync(CancellationToken ct)
    {
        // Measures only the total run time that goes into the log line.
        var sw = Stopwatch.StartNew();
        // ToArray starts all four probes now, before the registry task is queued, so they run
        // concurrently.
        var tasks = Probes.Select(p => ProbeAsync(p.Script, p.Group, ct)).ToArray();
        // The token only stops the registry work from starting if it is already cancelled; once
        // RegistryChecks runs, it runs to the end.
        var registryTask = Task.Run(RegistryChecks, ct);

        var r = new JsonObject();
        // ProbeAsync rethrows cancellation of ct, so that surfaces here. Otherwise each group's
        // keys are copied in. DeepClone is required because a JsonNode can belong to only one
        // parent, and the value is still attached to obj.
        foreach (var (group, obj) in await Task.WhenAll(tasks))
        {
            // Null means the probe failed and had no cached data. Failed() later tests for this
            // marker.
            if (obj is null) r[group + "Failed"] = true;
            else foreach (var kv in obj) r[kv.Key] = kv.Value?.DeepClone();
        }

        var items = new List<ProtectionItem>();
        // Probe-based items come first in the list, then the registry items, in the order the
        // checks are called.
        items.AddRange(PsChecks(r));
        items.AddRange(await registryTask);

        // Example log line: "15 checks in 2300 ms".
        Log.Write("security", $"{items.Count} checks in {sw.ElapsedMilliseconds} ms");
        return items;
    }

    /// <summary>Runs one grouped PowerShell probe and parses its JSON; on failure returns the last good result, if any.</summary>
    static async Task<(string Group, JsonObject? Data)> ProbeAsync(string script, string group, CancellationToken ct)
    {
        try
        {
            // Output may contain warnings or other text before the JSON, so the text is searched
            // instead of parsed as a whole.
            var (code, output) = await Shell.PowerShellAsync(script, ct, ProbeTimeoutMs);
            var text = output.Trim();
            // Parsing starts at the first brace. For example, "WARNING: x\n{"bl":1}" parses as
            // {"bl":1}. Trailing text after the object makes Parse throw, which is caught below.
            int brace = text.IndexOf('{');
            // The exit code only appears in the log message; a zero exit code with no JSON still
            // counts as a failure.
            if (brace < 0) throw new InvalidOperationException($"exit {code}, no JSON");
            // A JSON array or a scalar is rejected, because every consumer indexes by key.
            var obj = JsonNode.Parse(text[brace..]) as JsonObject ?? throw new InvalidOperationException("not an object");
            // The cache gets its own copy so later merging cannot reparent its nodes. The lock is
            // needed because the four probes can finish at the same moment.
            lock (LastGood) LastGood[group] = (JsonObject)obj.DeepClone();
            return (group, obj);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            // The failure is logged even when cached data hides it from the results.
            Log.Write("security", $"probe {group} failed: {e.Message}");
            // Returns a clone of the last good object, which can be from any earlier run. Returns
            // null when this group never succeeded, which RunAllAsync turns into the Failed
            // marker.
            lock (LastGood) return (group, LastGood.TryGetValue(group, out var prev) ? (JsonObject)prev.DeepClone() : null);
        }
    }

    /// <summary>
    /// Placeholder item that keeps the real check's id and title, so the item is still listed when
    /// its data is unavailable.
    /// </summary>
    static ProtectionItem Unknown(string id, string title) =>
        new(id, title, "Couldn't check this right now.", Severity.Info, 1) { Advice = "Belrivel will try again on the next check." };

    /// <summary>
    /// The checks are iterators, so an exception would only surface while enumerating. ToList
    /// forces enumeration inside the try. On an exception, any items already yielded are discarded
    /// and only the Unknown item is returned.
    /// </summary>
    static IEnumerable<ProtectionItem> Guard(string id, string title, Func<IEnumerable<ProtectionItem>> check)
    {
        try { return check().ToList(); }
        catch (Exception e) { Log.Write("security", id + ": " + e.Message); return new[] { Unknown(id, title) }; }
    }

    /// <summary>
    /// Wraps a single item so it can share the IEnumerable branch of a conditional with Guard.
    /// </summary>
    static IEnumerable<ProtectionItem> One(ProtectionItem i) => new[] { i };

    /// <summary>Reads a JSON boolean; anything else gives null.</summary>
    static bool? B(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>Reads a WMI integer that may arrive as long, int, double or text.</summary>
    static long? L(JsonNode? n)
    {
        // A missing key or a JSON object or array gives null.
        if (n is not JsonValue v) return null;
        // Integral JSON numbers match here first.
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        // Fractions are truncated: 3.9 becomes 3.
        if (v.TryGetValue<double>(out var d)) return (long)d;
        // Digit strings parse with the current culture's number rules; for example, "42" gives 42.
        // Any other text gives null.
        if (v.TryGetValue<string>(out var s) && long.TryParse(s, out var p)) return p;
        return null;
    }

    /// <summary>
    /// Returns null for non-string JSON values and for the JSON null that DateFn emits.
    /// </summary>
    static string? S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>Parses the ISO 8601 UTC timestamps PowerShell emits, regardless of system culture.</summary>
    static DateTime? Date(JsonNode? n) =>
        S(n) is { } s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime()
            : null;

    /// <summary>
    /// Works on a span measured in days. 0.5 gives "today", 1.7 gives "yesterday", and 9.9 gives "9
    /// days ago". A negative span (a future date) also gives "today".
    /// </summary>
    static string Days(double d) =>
        d < 1 ? "today" :
        d < 2 ? "yesterday" :
        $"{(int)d} days ago";

    /// <summary>Flattens the SecurityCenter2 product list; anything but an array gives an empty list.</summary>
    static List<Product> Products(JsonNode? arr) => arr is JsonArray a
        ? a.OfType<JsonObject>().Select(o => (Name: S(o["name"]) ?? "Unknown", State: L(o["state"]) ?? 0L))
            .Select(p => new Product(p.Name, (p.State & 0x1000) != 0, (p.State & 0x10) == 0)).ToList()
        : new();

    /// <summary>
    /// True when RunAllAsync set the marker for this group, meaning it failed with no cached data.
    /// </summary>
    static bool Failed(JsonObject r, string group) => r[group + "Failed"] is not null;

    /// <summary>The checks fed by the PowerShell probes. A probe that failed without earlier data
    /// makes its checks "unknown" instead of guessing.</summary>
    static IEnumerable<ProtectionItem> PsChecks(JsonObject r)
    {
        // Each check gets its own Guard, so one failing check does not hide the others.
        var items = new List<ProtectionItem>();
        // Antivirus can still decide from either the Defender data or the SecurityCenter list
        // alone. It is unknown only when both groups failed.
        items.AddRange(Failed(r, "def") && Failed(r, "sc") ? One(Unknown("sec.av", "Antivirus")) : Guard("sec.av", "Antivirus", () => Antivirus(r)));
        // Firewall is not gated on the sc group: with no product list it falls back to the
        // registry profiles.
        items.AddRange(Guard("sec.fw", "Firewall", () => Firewall(r)));
        // Updates needs the wu group alone.
        items.AddRange(Failed(r, "wu") ? One(Unknown("sec.wu", "Windows Update")) : Guard("sec.wu", "Windows Update", () => Updates(r)));
        // One misc probe feeds both checks, so a failure marks both as unknown.
        items.AddRange(Failed(r, "misc")
            ? new[] { Unknown("sec.bitlocker", "Drive encryption"), Unknown("sec.guest", "Guest account") }
            : Guard("sec.bitlocker", "Drive encryption", () => BitLocker(r)).Concat(Guard("sec.guest", "Guest account", () => Guest(r))));
        return items;
    }

    static IEnumerable<ProtectionItem> Antivirus(JsonObject r)
    {
        // Null when the def probe failed on this part; the script then only wrote "mpErr".
        var mp = r["mp"] as JsonObject;
        var pref = r["pref"] as JsonObject;
        var products = Products(r["av"]);
        // The first enabled product that is not Defender; any further products are ignored.
        var thirdParty = products.FirstOrDefault(p => !p.IsDefender && p.Enabled);
        // Missing mode becomes the empty string, which is not treated as passive.
        string mode = S(mp?["mode"]) ?? "";
        bool passive = mode.Contains("Passive", StringComparison.OrdinalIgnoreCase) ||
                       mode.Contains("EDR", StringComparison.OrdinalIgnoreCase);
        // With Defender status available, coverage needs real-time protection explicitly true, the
        // antivirus flag not explicitly false (a missing flag passes), and a non-passive mode.
        // Without that status, it falls back to Defender's enabled bit in SecurityCenter.
        bool defenderCovering = mp is not null
            ? (B(mp["rtp"]) == true && B(mp["av"]) != false) && !passive
            : products.Any(p => p.IsDefender && p.Enabled);

        // When Defender status is missing or passive and SecurityCenter listed no products at all,
        // there is nothing to judge, so the check reports unknown and stops.
        if (mp is null || (passive && !defenderCovering))
        {
            if (products.Count == 0) { yield return Unknown("sec.av", "Antivirus"); yield break; }
        }

        // Order of preference: Defender covering, then a third-party product, then the critical
        // "off" item.
        if (defenderCovering)
            yield return new("sec.av", "Antivirus", "Microsoft Defender real-time protection is on.", Severity.None, 25);
        else if (thirdParty is not null)
            yield return new("sec.av", "Antivirus", $"{thirdParty.Name} is protecting this PC (Microsoft Defender steps aside while it runs).", Severity.None, 25);
        else
            yield return new("sec.av", "Antivirus",
                "Real-time protection is off - nothing is checking files as they arrive.",
                Severity.Critical, 25)
            {
                Advice = "Malware can run unnoticed until protection is back on. Turn on real-time protection in Windows Security.",
                FixLabel = "Open Windows Security",
                Fix = Fixes.Open("sec.av", "windowsdefender://threatsettings", "Windows Security"),
            };

        // Signature age is only judged from Defender data when Defender is the active protection.
        if (defenderCovering && mp is not null && L(mp["sigAge"]) is { } age)
        {
            // Age 8 gives High, 5 gives Medium, and 3 gives None.
            var sev = age > 7 ? Severity.High : age > 3 ? Severity.Medium : Severity.None;
            // "Never" needs both a very large age and no usable update date. DateFn sends null for
            // any year up to 1900.
            bool never = age >= 65535 && Date(mp["sigUpd"]) is null;
            // Prefers the actual update timestamp; only without one is the raw day count shown.
            string when = Date(mp["sigUpd"]) is { } upd ? Days((DateTime.Now - upd).TotalDays) : age == 0 ? "today" : $"{age} days ago";
            yield return sev == Severity.None
                ? new("sec.av.sig", "Virus definitions", $"Up to date (updated {when}).", Severity.None, 10)
                : new("sec.av.sig", "Virus definitions", never ? "Never updated. New threats appear every day." : $"Last updated {when}. New threats appear every day.", sev, 10)
                  {
                      Advice = "Out-of-date definitions miss recent malware. Update them now (Windows asks for permission).",
                      FixLabel = "Update now", Fix = Fixes.Elevated("sec.av.sig", "sigupdate", "Virus definitions updated."),
                  };
        }
        else if (thirdParty is not null)
        {
            // Without Defender coverage, the third party's productState flag decides freshness.
            yield return thirdParty.UpToDate
                ? new("sec.av.sig", "Virus definitions", $"{thirdParty.Name} reports its definitions are up to date.", Severity.None, 10)
                : new("sec.av.sig", "Virus definitions", $"{thirdParty.Name} reports its definitions are out of date.", Severity.High, 10)
                  {
                      Advice = $"Open {thirdParty.Name} and run its update - out-of-date definitions miss new malware.",
                  };
        }

        // The remaining items describe Defender settings only, so they are skipped when another
        // product protects the PC or Defender status is missing.
        if (!defenderCovering || mp is null) yield break;

        // The item is omitted when the tamper flag is missing or not a boolean.
        if (B(mp["tamper"]) is { } tamper)
            yield return tamper
                ? new("sec.av.tamper", "Tamper protection", "On - malware can't switch Defender off behind your back.", Severity.None, 8)
                : new("sec.av.tamper", "Tamper protection", "Off - a malicious program could switch Defender off silently.", Severity.Medium, 8)
                  {
                      Advice = "Turn on Tamper protection in Windows Security > Virus & threat protection settings.",
                      FixLabel = "Open Windows Security",
                      Fix = Fixes.Open("sec.av.tamper", "windowsdefender://threatsettings", "Windows Security"),
                  };

        // Without preference data, the PUA and ransomware items are omitted rather than reported
        // as off.
        if (pref is null) yield break;

        // 1 means on, 2 means audit-only logging, and any other value (including a missing one,
        // taken as 0) means off.
        long pua = L(pref["pua"]) ?? 0;
        yield return pua == 1
            ? new("sec.av.pua", "Unwanted-app blocking", "On - adware and bundled junk are blocked.", Severity.None, 6)
            : new("sec.av.pua", "Unwanted-app blocking", pua == 2
                  ? "Only logging - adware and bundled junk are not blocked."
                  : "Off - adware and bundled junk installers aren't blocked.", Severity.Low, 6)
              {
                  Advice = "Free downloads often hide toolbars, miners and adware. Blocking them costs nothing.",
                  FixLabel = "Turn on", Fix = Fixes.Elevated("sec.av.pua", "pua", "Unwanted-app blocking is on.")
              };

        // Only 1 counts as on; every other value, including missing, is reported as off.
        long cfa = L(pref["cfa"]) ?? 0;
        yield return cfa == 1
            ? new("sec.cfa", "Ransomware protection", "Controlled folder access is on.", Severity.None, 4)
            : new("sec.cfa", "Ransomware protection", "Controlled folder access is off.", Severity.Low, 4)
              {
                  Advice = "When on, only trusted apps can change your Documents, Pictures and Desktop, so ransomware can't encrypt them. Some older apps may need to be allowed the first time.",
                  FixLabel = "Open settings", Fix = Fixes.Open("sec.cfa", "windowsdefender://ransomwareprotection", "Ransomware protection"),
              };
    }

    static IEnumerable<ProtectionItem> Firewall(JsonObject r)
    {
        // When the sc group failed, "fw" is absent and the product list is empty, so the registry
        // path decides.
        var products = Products(r["fw"]);
        var third = products.FirstOrDefault(p => !p.IsDefender && p.Enabled);
        // Any enabled non-Defender firewall product ends the check without reading the Windows
        // Firewall profiles.
        if (third is not null)
        {
            yield return new("sec.fw", "Firewall", $"{third.Name} is guarding your network connections.", Severity.None, 20);
            yield break;
        }

        var off = new List<string>();
        // For each profile the policy value wins. Without it the local setting is used, and with
        // neither the profile is assumed on.
        foreach (var (key, label) in FwProfiles)
        {
            int? policy = Native.GetInt(Native.Hklm, @"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + key, "EnableFirewall");
            int effective = policy ?? Native.GetInt(Native.Hklm, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + key, "EnableFirewall") ?? 1;
            if (effective == 0) off.Add(label);
        }
        if (off.Count == 0)
        {
            yield return new("sec.fw", "Firewall", "On for domain, private and public networks.", Severity.None, 20);
            yield break;
        }

        // Public off or all three off gives Critical. For example, [Domain] gives High, while
        // [Private, Public] gives Critical.
        var sev = off.Contains("Public") || off.Count == 3 ? Severity.Critical : Severity.High;
        // For off = [Domain, Public], the detail reads "Off for domain, public networks."
        yield return new("sec.fw", "Firewall", $"Off for {string.Join(", ", off).ToLowerInvariant()} network{(off.Count > 1 ? "s" : "")}.", sev, 20)
        {
            Advice = "Without the firewall, other devices on the same Wi-Fi can reach services on this PC directly. Turning it on for every network is safe - apps you allowed keep working.",
            FixLabel = "Turn on", Fix = Fixes.Elevated("sec.fw", "firewall", "Firewall is on for all networks."),
        };
    }

    // Judged by the last installation, falling back to the newest hotfix.
    static IEnumerable<ProtectionItem> Updates(JsonObject r)
    {
        // Null when the Update Agent COM call failed in the probe.
        var wu = r["wu"] as JsonObject;
        // The install date is preferred; "hotfix" is only present when the probe found no install
        // date.
        var last = Date(wu?["install"]) ?? Date(r["hotfix"]);
        if (last is null) { yield return new("sec.wu", "Windows Update", "Couldn't find when updates were last installed.", Severity.Info, 15) { Advice = "Open Windows Update to check you're up to date.", FixLabel = "Open Windows Update", Fix = Fixes.Open("sec.wu", "ms-settings:windowsupdate", "Windows Update") }; yield break; }

        // Local time minus the parsed UTC time converted to local, so the span in days is
        // independent of time zone.
        double days = (DateTime.Now - last.Value).TotalDays;
        // 45 days gives Medium, 61 days gives High, and up to 30 days gives None.
        var sev = days > 60 ? Severity.High : days > 30 ? Severity.Medium : Severity.None;
        yield return sev == Severity.None
            ? new("sec.wu", "Windows Update", $"Updates last installed {Days(days)}.", Severity.None, 15)
            : new("sec.wu", "Windows Update", $"No updates installed for {(int)days} days.", sev, 15)
              {
                  Advice = "Windows gets security fixes every month; attackers target the holes they close. Check for updates now.",
                  FixLabel = "Open Windows Update", Fix = Fixes.Open("sec.wu", "ms-settings:windowsupdate", "Windows Update"),
              };
    }

    static IEnumerable<ProtectionItem> BitLocker(JsonObject r)
    {
        // Reading the shell property failed, so the state is unknown rather than "not supported".
        if (r["blErr"] is not null) { yield return Unknown("sec.bitlocker", "Drive encryption"); yield break; }

        // Codes map to messages as written below: null/0 unsupported, 1/6 encrypted, 3 encrypting,
        // 2 not encrypted, and anything else paused or turning off.
        var prot = L(r["bl"]);
        // Only used in the message text.
        string drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        // For code 2, an EditionID starting with "Core" opens the device encryption page; any
        // other edition opens the BitLocker control panel applet.
        yield return prot switch
        {
            null or 0 => new ProtectionItem("sec.bitlocker", "Drive encryption", "This PC doesn't support drive encryption.", Severity.Info, 12),
            1 or 6 => new ProtectionItem("sec.bitlocker", "Drive encryption", $"Drive {drive} is encrypted.", Severity.None, 12),
            3 => new ProtectionItem("sec.bitlocker", "Drive encryption", $"Drive {drive} is being encrypted now.", Severity.None, 12),
            2 => new ProtectionItem("sec.bitlocker", "Drive encryption", $"Drive {drive} is not encrypted.", Severity.Medium, 12)
                 {
                     Advice = "If this PC is lost or stolen, anyone can pull the drive and read your files. Encryption stops that and costs nothing; keep the recovery key somewhere safe.",
                     FixLabel = "Open encryption settings",
                     Fix = (Native.Get(Native.Hklm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID") as string ?? "").StartsWith("Core", StringComparison.OrdinalIgnoreCase)
                         ? Fixes.Open("sec.bitlocker", "ms-settings:deviceencryption", "Device encryption settings")
                         : Fixes.Open("sec.bitlocker", "control.exe", "BitLocker settings", "/name Microsoft.BitLockerDriveEncryption"),
                 },
            _ => new ProtectionItem("sec.bitlocker", "Drive encryption", $"Encryption on drive {drive} is paused or being turned off.", Severity.Low, 12)
                 { Advice = "Resume BitLocker so the drive stays protected if the PC is lost.", FixLabel = "Open settings", Fix = Fixes.Open("sec.bitlocker", "ms-settings:deviceencryption", "Encryption settings") },
        };
    }

    static IEnumerable<ProtectionItem> Guest(JsonObject r)
    {
        // Null when the probe found no built-in Guest account (SID ending -501) or the query
        // failed.
        var g = r["guest"] as JsonObject;
        // The error key separates "query failed" (unknown) from "no such account" (fine).
        if (g is null)
            yield return r["guestErr"] is not null ? Unknown("sec.guest", "Guest account") : new("sec.guest", "Guest account", "There is no Guest account.", Severity.None, 8);
        else if (B(g["disabled"]) == false)
            yield return new("sec.guest", "Guest account", "The Guest account is switched on.", Severity.Medium, 8)
            {
                Advice = "Anyone can sign in as Guest without a password and, on some networks, reach shared folders. Switch it off.",
                FixLabel = "Switch off", Fix = Fixes.Elevated("sec.guest", "guest", "The Guest account is switched off."),
            };
        else
            yield return new("sec.guest", "Guest account", "The Guest account is switched off.", Severity.None, 8);
    }

    // ---------------------------------------------------------------- registry (direct, no process spawn)

    static List<ProtectionItem> RegistryChecks()
    {
        // Each registry check is guarded on its own, so one unreadable key only turns its own item
        // into unknown.
        var items = new List<ProtectionItem>();
        items.AddRange(Guard("sec.wu.reboot", "Restart to finish updates", RebootPending));
        items.AddRange(Guard("sec.uac", "User Account Control", Uac));
        items.AddRange(Guard("sec.smartscreen", "SmartScreen", SmartScreen));
        items.AddRange(Guard("sec.secureboot", "Secure Boot", SecureBoot));
        items.AddRange(Guard("sec.rdp", "Remote Desktop", RemoteDesktop));
        items.AddRange(Guard("sec.ra", "Remote Assistance", RemoteAssistance));
        items.AddRange(Guard("sec.smb1", "Old file sharing (SMBv1)", Smb1));
        items.AddRange(Guard("sec.autoplay", "AutoPlay", AutoPlay));
        items.AddRange(Guard("sec.signin", "Sign-in protection", SignIn));
        items.AddRange(Guard("sec.admin", "Everyday account", AdminAccount));
        items.AddRange(Guard("sec.hvci", "Memory integrity", MemoryIntegrity));
        return items;
    }

    /// <summary>True when the service is installed and not disabled.</summary>
    internal static bool ServiceEnabled(string svc)
    {
        // Missing key gives null, so an absent service counts as not enabled. Start value 4 is
        // Disabled.
        int? start = Native.GetInt(Native.Hklm, @"SYSTEM\CurrentControlSet\Services\" + svc, "Start");
        return start is not null && start != 4;
    }

    static IEnumerable<ProtectionItem> RebootPending()
    {
        // Either key existing counts as pending; their contents are not read.
        bool pending = Native.KeyExists(Native.Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending") ||
                       Native.KeyExists(Native.Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        yield return pending
            ? new("sec.wu.reboot", "Restart to finish updates", "Updates are installed but wait for a restart.", Severity.Low, 5)
              {
                  Advice = "Security fixes only take effect after a restart. Save your work and restart when convenient.",
                  FixLabel = "Open Windows Update", Fix = Fixes.Open("sec.wu.reboot", "ms-settings:windowsupdate", "Windows Update"),
              }
            : new("sec.wu.reboot", "Restart to finish updates", "No restart is waiting.", Severity.None, 5);
    }

    static IEnumerable<ProtectionItem> Uac()
    {
        // Missing values fall back to 1, 5 and 1, treated as the Windows defaults.
        int lua = Native.GetInt(Native.Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") ?? 1;
        int consent = Native.GetInt(Native.Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin") ?? 5;
        int secure = Native.GetInt(Native.Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "PromptOnSecureDesktop") ?? 1;

        // Local helper so that every weakened case shares the same advice and restore-default fix.
        ProtectionItem Bad(string detail, Severity s) => new("sec.uac", "User Account Control", detail, s, 15)
        {
            Advice = "With UAC weakened, any program can make system changes without you noticing. Restore the Windows default (restart needed if it was fully off).",
            FixLabel = "Restore default", Fix = Fixes.Elevated("sec.uac", "uac", "User Account Control is back to the Windows default. Restart the PC to finish."),
        };

        // Checks run from most to least severe, and exactly one UAC item is produced.
        if (lua == 0) { yield return Bad("UAC is switched off - programs get full control without asking.", Severity.Critical); yield break; }
        // ConsentPromptBehaviorAdmin 0 means elevation without any prompt.
        if (consent == 0) { yield return Bad("Programs can take admin rights without asking you.", Severity.High); yield break; }

        // Only reached when UAC is on and prompting; this is the mildest weakness.
        if (secure == 0) yield return Bad("Permission prompts don't use the secure desktop, so malware could click them.", Severity.Low);
        else yield return new("sec.uac", "User Account Control", "On - Windows asks before programs make system changes.", Severity.None, 15);
    }

    /// <summary>SmartScreen for downloaded apps can be off while Edge's separate warnings stay on, so check each.</summary>
    static IEnumerable<ProtectionItem> SmartScreen()
    {
        // A policy value, when present, decides alone.
        int? sys = Native.GetInt(Native.Hklm, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen");
        string? explorer = Native.Get(Native.Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled") as string;
        // Apps count as off when the policy is 0, or when there is no policy and Explorer's string
        // is "Off". Any other string or a missing value counts as on.
        bool appsOff = (sys is 0) || (sys is null && string.Equals(explorer, "Off", StringComparison.OrdinalIgnoreCase));
        yield return appsOff
            ? new("sec.smartscreen", "SmartScreen for apps and files", "Off - downloaded programs open without a reputation check.", Severity.Medium, 8)
              {
                  Advice = "SmartScreen warns before you run an unknown or known-bad download. Turn on \"Check apps and files\".",
                  FixLabel = "Open Windows Security", Fix = Fixes.Open("sec.smartscreen", "windowsdefender://appbrowser", "App & browser control"),
              }
            : new("sec.smartscreen", "SmartScreen for apps and files", "On - unknown downloads get a warning first.", Severity.None, 8);

        // The machine policy is checked before the user policy.
        int? edgePolicy = Native.GetInt(Native.Hklm, @"SOFTWARE\Policies\Microsoft\Edge", "SmartScreenEnabled")
                       ?? Native.GetInt(Native.Hkcu, @"SOFTWARE\Policies\Microsoft\Edge", "SmartScreenEnabled");
        // The empty name reads the key's default value.
        int? edgeUser = Native.GetInt(Native.Hkcu, @"SOFTWARE\Microsoft\Edge\SmartScreenEnabled", "");
        // The user setting only matters when no Edge policy exists.
        bool edgeOff = edgePolicy is 0 || (edgePolicy is null && edgeUser is 0);
        yield return edgeOff
            ? new("sec.smartscreen.edge", "SmartScreen in Microsoft Edge", "Off - Edge won't warn about phishing or malware sites.", Severity.Low, 5)
              {
                  Advice = "In Edge, open Settings > Privacy, search, and services and turn on Microsoft Defender SmartScreen.",
                  FixLabel = "Open Edge settings", Fix = Fixes.Open("sec.smartscreen.edge", "microsoft-edge:edge://settings/privacy", "Edge settings"),
              }
            : new("sec.smartscreen.edge", "SmartScreen in Microsoft Edge", "On - Edge warns about phishing and malware sites.", Severity.None, 5);
    }

    static IEnumerable<ProtectionItem> SecureBoot()
    {
        // 1 means on and 0 means off; a missing value or any other value is reported as legacy
        // BIOS mode.
        int? sb = Native.GetInt(Native.Hklm, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
        yield return sb switch
        {
            1 => new ProtectionItem("sec.secureboot", "Secure Boot", "On - only trusted software can start before Windows.", Severity.None, 6),
            0 => new ProtectionItem("sec.secureboot", "Secure Boot", "Off - a rootkit could load before Windows and hide from antivirus.", Severity.Low, 6)
                 { Advice = "Secure Boot is switched on in the PC's firmware (UEFI/BIOS) setup, under Boot or Security. Check the maker's guide first; it doesn't touch your files." },
            _ => new ProtectionItem("sec.secureboot", "Secure Boot", "This PC starts in legacy (BIOS) mode, so Secure Boot isn't available.", Severity.Info, 6),
        };
    }

    static IEnumerable<ProtectionItem> RemoteDesktop()
    {
        // The policy value is preferred over the local Terminal Server value.
        int? deny = Native.GetInt(Native.Hklm, TsPolicy, "fDenyTSConnections") ?? Native.GetInt(Native.Hklm, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections");
        // A missing value in both places is treated as connections denied, so Remote Desktop reads
        // as off.
        if ((deny ?? 1) != 0) { yield return new("sec.rdp", "Remote Desktop", "Off - nobody can sign in to this PC over the network.", Severity.None, 10); yield break; }

        // UserAuthentication 0 means no network-level authentication before the sign-in screen.
        int? nla = Native.GetInt(Native.Hklm, @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication");
        // A missing value is treated as network-level authentication on.
        bool nlaOff = (nla ?? 1) == 0;
        // Remote Desktop on is always at least Medium; without network-level authentication it is
        // High.
        yield return new("sec.rdp", "Remote Desktop",
                nlaOff ? "On, without network-level sign-in - anyone can reach the sign-in screen and guess passwords."
                       : "On - this PC accepts remote sign-ins.",
                nlaOff ? Severity.High : Severity.Medium, 10)
        {
            Advice = "Remote Desktop is a favourite target for password-guessing attacks. If you don't connect to this PC remotely, switch it off.",
            FixLabel = "Switch off", Fix = Fixes.Elevated("sec.rdp", "rdp", "Remote Desktop is off."),
        };
    }

    static IEnumerable<ProtectionItem> RemoteAssistance()
    {
        // Policy first, then the local setting; a missing value counts as off.
        int? val = Native.GetInt(Native.Hklm, TsPolicy, "fAllowToGetHelp") ?? Native.GetInt(Native.Hklm, @"SYSTEM\CurrentControlSet\Control\Remote Assistance", "fAllowToGetHelp");
        yield return (val ?? 0) == 1
            ? new("sec.ra", "Remote Assistance", "On - helpers you invite can connect to this PC.", Severity.Low, 4)
              {
                  Advice = "Scammers posing as tech support use invitations to take over PCs. Switch it off unless you use it; Quick Assist still works.",
                  FixLabel = "Switch off", Fix = Fixes.Elevated("sec.ra", "ra", "Remote Assistance is off."),
              }
            : new("sec.ra", "Remote Assistance", "Off.", Severity.None, 4);
    }

    /// <summary>WannaCry spread through SMBv1; modern PCs don't need it and switching it off is one of the best-known quick wins.</summary>
    static IEnumerable<ProtectionItem> Smb1()
    {
        // Same test as ServiceEnabled: the service key exists and is not disabled.
        static bool Running(string svc)
        {
            int? start = Native.GetInt(Native.Hklm, @"SYSTEM\CurrentControlSet\Services\" + svc, "Start");
            return start is not null && start != 4;  // 4 = Disabled; 2 = Automatic; 3 = Manual
        }

        // Checks the SMBv1 client driver service.
        bool clientOn = Running("mrxsmb10");
        // The server side counts as on only when the srv service is enabled and LanmanServer's
        // SMB1 value is not 0. A missing SMB1 value counts as on.
        bool serverOn = Running("srv") && (Native.GetInt(Native.Hklm, @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1") ?? 1) != 0;

        // Either side being on yields the High item.
        yield return clientOn || serverOn
            ? new ProtectionItem("sec.smb1", "Old file sharing (SMBv1)", "SMBv1, the protocol WannaCry spread through, is switched on.", Severity.High, 10)
              {
                  Advice = "Nothing modern needs SMBv1. Switching it off closes a well-known worm route; a restart finishes the change.",
                  FixLabel = "Switch off", Fix = Fixes.Elevated("sec.smb1", "smb1", "SMBv1 is switched off. Restart the PC to finish."),
              }
            : new ProtectionItem("sec.smb1", "Old file sharing (SMBv1)", "Off.", Severity.None, 10);
    }

    static IEnumerable<ProtectionItem> AutoPlay()
    {
        // Only an exact 0xFF counts. Any other mask, or a missing value, leaves this source
        // reading as not off.
        bool machine = Native.GetInt(Native.Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDriveTypeAutoRun") == 0xFF;
        bool user = Native.GetInt(Native.Hkcu, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDriveTypeAutoRun") == 0xFF;
        // The per-user AutoPlay switch is the third way for AutoPlay to count as off.
        bool disabled = Native.GetInt(Native.Hkcu, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers", "DisableAutoplay") == 1;
        // Any one of the three sources is enough for "off".
        yield return (machine || user || disabled)
            ? new("sec.autoplay", "AutoPlay", "Off - USB sticks and discs don't start anything by themselves.", Severity.None, 5)
            : new ProtectionItem("sec.autoplay", "AutoPlay", "On - plugging in a USB stick or disc can start an action automatically.", Severity.Low, 5)
              {
                  Advice = "Infected USB sticks rely on AutoPlay. With it off you open drives yourself from File Explorer.",
                  FixLabel = "Switch off", Fix = Fixes.AutoPlayOff("sec.autoplay"),
              };
    }

    /// <summary>Looks for a Windows Hello PIN, a Microsoft account or a work account behind the current
    /// sign-in; with none of them found, the result is only "couldn't confirm".</summary>
    static IEnumerable<ProtectionItem> SignIn()
    {
        // Disposed at the end of the iterator, after the SID string has been read.
        using var id = WindowsIdentity.GetCurrent();
        string sid = id.User?.Value ?? "";

        // Counts as a PIN when a subkey named after the user's SID exists under this
        // credential-provider key.
        bool windows = Native.KeyExists(Native.Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{D6886603-9D2F-4EB2-B667-1971041FA96B}\" + sid);
        // Any subkey under this user's IdentityCRL properties is taken as a Microsoft account.
        bool microsoft = Native.SubKeys(Native.Hkcu, @"SOFTWARE\Microsoft\IdentityCRL\UserExtendedProperties").Length > 0;
        // A classic domain join or any cloud join entry counts as a work account.
        bool domain = Native.IsDomainJoined() || Native.SubKeys(Native.Hklm, @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo").Length > 0;

        if (windows || microsoft || domain)
        {
            // With several found, the PIN is named first, then the Microsoft account, then the
            // work account.
            string how = windows ? "a Windows Hello PIN" : microsoft ? "your Microsoft account password" : "your work account";
            yield return new("sec.signin", "Sign-in protection", $"Signing in needs {how}.", Severity.None, 10);
            yield break;
        }

        // Reported as Info, not as a problem, because none of these signs rules out a local
        // password.
        yield return new ProtectionItem("sec.signin", "Sign-in protection", "Couldn't confirm that this account has a password or PIN.", Severity.Info, 10)
        {
            Advice = "If you can sign in without typing anything, anyone with the PC can too. Add a PIN or password in Sign-in options.",
            FixLabel = "Open Sign-in options", Fix = Fixes.Open("sec.signin", "ms-settings:signinoptions", "Sign-in options"),
        };
    }

    static IEnumerable<ProtectionItem> AdminAccount()
    {
        // Full or Limited elevation only occurs for an administrator with a split token. In any
        // other case the token's own group membership is tested instead.
        var et = Native.GetElevationType();
        bool isAdmin;
        if (et is Native.ElevationType.Full or Native.ElevationType.Limited) isAdmin = true;
        else
        {
            using var identity = WindowsIdentity.GetCurrent();
            isAdmin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        yield return isAdmin
            ? new ProtectionItem("sec.admin", "Everyday account", "You use an administrator account day to day.", Severity.Info, 1)
              {
                  Advice = "This is the Windows default and is fine with UAC on. For extra safety, create a standard account for daily use and keep the admin one for installs - malware that slips through then can't change the system.",
                  FixLabel = "Open account settings", Fix = Fixes.Open("sec.admin", "ms-settings:otherusers", "Account settings"),
              }
            : new ProtectionItem("sec.admin", "Everyday account", "You use a standard account - programs can't change the system without an admin password.", Severity.None, 1);
    }

    static IEnumerable<ProtectionItem> MemoryIntegrity()
    {
        // Only 1 counts as on; a missing value or any other value gives the Info "Off." item.
        int? hvci = Native.GetInt(Native.Hklm, @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled");
        yield return hvci == 1
            ? new("sec.hvci", "Memory integrity", "On - Windows blocks untrusted drivers from the core of the system.", Severity.None, 4)
            : new ProtectionItem("sec.hvci", "Memory integrity", "Off.", Severity.Info, 4)
              {
                  Advice = "Memory integrity (Core isolation) stops malicious drivers from tampering with Windows. Turn it on if your PC supports it; Windows tells you if a driver is in the way. Needs a restart.",
                  FixLabel = "Open Core isolation", Fix = Fixes.Open("sec.hvci", "windowsdefender://coreisolation", "Core isolation"),
              };
    }
}
