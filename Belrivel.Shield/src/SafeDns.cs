using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Belrivel.Core;

namespace Belrivel.Shield;

/// <summary>
/// Safe DNS: point the machine at Cloudflare's malware-blocking resolvers
/// (1.1.1.2 / 1.0.0.2), so a bad domain is refused by name however the
/// connection is made - a browser, an app, anything. Turning it on or off
/// runs elevated.
///
/// Setting a static DNS server is what DISABLES the router's DHCP-supplied
/// DNS on that adapter - deliberately. Clients on a LAN still reach each
/// other by IP, so nothing local breaks.
///
/// Safety rules:
///  - Touch only up adapters that are NOT VPN/virtual and do not live on a
///    company network (see IsCompanyNetwork).
///  - Remember the previous DNS and SOURCE (static or automatic) per adapter
///    and restore exactly that.
///  - After setting, prove the internet still works; if not, put it back.
///  - Refuse to turn ON while no internet works - that would just break it.
///  - Do nothing at all on a domain-joined PC.
/// </summary>
public static class SafeDns
{
    public static readonly string[] V4 = { "1.1.1.2", "1.0.0.2" };
    public static readonly string[] V6 = { "2606:4700:4700::1112", "2606:4700:4700::1002" };
    internal const string BackupArea = "shield";
    internal const string BackupName = "dns_previous.json";

    /// <summary>
    /// These exit codes are the contract with the non-elevated caller. Changing a value changes
    /// what the caller reports.
    /// </summary>
    public const int ExitOk = 0;
    public const int ExitBadArgs = 3;
    public const int ExitFailed = 5;
    public const int ExitNoSafeBackup = 7;
    public const int ExitManaged = 8;
    public const int ExitNoEligible = 9;        // active adapter(s), all of them off-limits (VPN / company net)
    public const int ExitRevertedNoInternet = 10; // set, tested, no internet => put back automatic
    public const int ExitNoInternetBefore = 11; // turning ON while the internet already isn't working - refuse

    // ---------------------------------------------------------------
    // Adapter selection.
    // An adapter counts as active only when it is up, is not loopback or a
    // tunnel, and has a real default gateway. Virtual adapters and every
    // known VPN client are never touched regardless - they handle their
    // own DNS.
    // ---------------------------------------------------------------
    static readonly string[] VirtualWords =
    {
        "vpn", "virtual", "hyper-v", "vethernet", "vmware", "virtualbox", "vbox",
        "tap-", "tap ", "tun", "wintun", "wireguard", "openvpn", "anyconnect",
        "cisco", "fortinet", "forticlient", "globalprotect", "pangp", "palo alto",
        "juniper", "pulse secure", "ivanti", "zscaler", "netskope", "sonicwall",
        "check point", "checkpoint", "f5 ", "tailscale", "zerotier", "hamachi",
        "nordlynx", "expressvpn", "surfshark", "protonvpn", "mullvad", "windscribe",
        "cloudflare warp", "warp", "npcap", "loopback", "docker", "wsl", "container",
        "teredo", "isatap", "6to4", "kernel debug", "bluetooth"
    };

    static IEnumerable<NetworkInterface> ActiveAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n =>
        {
            // An adapter whose properties cannot be read is treated as inactive, so it is neither
            // changed nor reported.
            try
            {
                if (n.OperationalStatus != OperationalStatus.Up) return false;
                var t = n.NetworkInterfaceType;
                if (t == NetworkInterfaceType.Loopback || t == NetworkInterfaceType.Tunnel)
                    return false;                      // loopback (no DNS there) and every tunnel
                return n.GetIPProperties().GatewayAddresses
                    .Any(g => !g.Address.Equals(IPAddress.Any) &&
                              !g.Address.Equals(IPAddress.IPv6Any));
            }
            catch { return false; }
        });

    public static bool IsVirtualOrVpn(NetworkInterfaceType type, string name, string description)
    {
        if (type is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback)
            return true;
        // The name and description are padded with a space on each side so entries with a trailing
        // space such as "tap " or "f5 " can match at the very end of the text. Matching is a plain
        // substring test, so "warp" also hits any longer word that contains it. Any hit here keeps
        // the adapter off-limits.
        var text = " " + (name + " " + description).ToLowerInvariant() + " ";
        return VirtualWords.Any(w => text.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>
    /// Is this adapter on a work network that runs its own resolver? The tell
    /// is local: a connection-specific DNS suffix that is not one a home router
    /// announces, and a private DNS server that is not the gateway itself.
    /// Home routers answer with home/lan/localdomain suffixes and serve DNS
    /// from the gateway address.
    /// </summary>
    public static bool IsCompanyNetwork(string? dnsSuffix, IEnumerable<IPAddress> dnsServers,
                                        IEnumerable<IPAddress> gateways)
    {
        var sfx = (dnsSuffix ?? "").Trim().TrimEnd('.');
        if (sfx.Length == 0 || HomeSuffixes.Contains(sfx)) return false;
        // The last label is the text after the final dot, or the whole suffix when there is no
        // dot. For example, "corp.example.lan" gives "lan", which counts as a home network.
        var lastLabel = sfx[(sfx.LastIndexOf('.') + 1)..];
        if (lastLabel is "home" or "arpa" or "lan" or "box" or "router" or "gateway" or "localdomain")
            return false;
        var gw = gateways.Select(g => g.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return dnsServers.Any(d => IsPrivate(d) && !gw.Contains(d.ToString()));
    }

    // Home domains a consumer router really announces (case-insensitive). If a
    // company name is ever added here a managed office would be silenced, so
    // only include names that are genuinely consumer gear.
    static readonly HashSet<string> HomeSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "home", "lan", "local", "localdomain", "domain", "router", "home.arpa", "station",
        "gateway", "hub", "box", "fritz.box", "speedport.ip", "home.gateway", "bbrouter",
        "attlocal.net", "mynetworksettings.com", "dlink", "realtek", "huawei", "tp-link",
        "tplinkwifi.net", "totolink", "netgear", "ziggo", "virginmedia", "bthomehub",
        "sky", "broadband", "dhcp", "workgroup", "mshome.net", "internal"
    };

    static bool IsPrivate(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return false;
        // RFC1918 / CGNAT for v4; ULA fc00::/7 and site-local fec0::/10 for v6.
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            // The IPv4 ranges are 10/8, 172.16–172.31, 192.168/16, and 100.64–100.127 (100.64/10).
            return b[0] == 10 ||
                   (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                   (b[0] == 192 && b[1] == 168) ||
                   (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
        }
        // (byte & 0xFE) == 0xFC matches first bytes 0xFC and 0xFD, which together make up
        // fc00::/7.
        return ip.AddressFamily == AddressFamily.InterNetworkV6 &&
               ((ip.GetAddressBytes()[0] & 0xFE) == 0xFC || ip.IsIPv6SiteLocal);
    }

    static string? SkipReason(NetworkInterface a)
    {
        try
        {
            if (IsVirtualOrVpn(a.NetworkInterfaceType, a.Name, a.Description))
                return "VPN or virtual adapter";
            var props = a.GetIPProperties();
            // Static DNS already set here: the network's own resolver is not in use.
            bool alreadyOurs = StaticServers(a.Id).Length > 0 || StaticServers(a.Id, v6: true).Length > 0;
            if (!alreadyOurs && IsCompanyNetwork(props.DnsSuffix, props.DnsAddresses,
                                                 props.GatewayAddresses.Select(g => g.Address)))
                return $"company network ({props.DnsSuffix})";
            return null;
        }
        catch (Exception ex) { return "unreadable: " + ex.Message; }
    }

    static IEnumerable<NetworkInterface> EligibleAdapters() => ActiveAdapters().Where(a => SkipReason(a) == null);

    /// <summary>Why Safe DNS cannot be turned on here, in words for the user;
    /// null when nothing stands in the way.</summary>
    public static string? RefusalReason()
    {
        // A domain-joined PC is refused before any adapter is read.
        var domain = global::Belrivel.Core.DomainJoin.DomainName();
        if (domain != null)
            return "This PC is managed by an organisation (domain " + domain + "). Its own DNS servers are needed for sign-in, file shares, printers and company sites, so Safe DNS stays off here. Web Shield still works.";
        try
        {
            // The refusal applies only when adapters are up but none are eligible. With no active
            // adapter at all, null is returned and the set step decides, returning ExitFailed.
            if (ActiveAdapters().Any() && !EligibleAdapters().Any())
                return "The network in use is a VPN, a virtual adapter or a company network with its own DNS servers. Safe DNS leaves those alone, so there is nothing to change. Web Shield still works.";
        }
        catch { /* adapters unreadable: nothing to report */ }
        return null;
    }

    /// <summary>
    /// Is any adapter already on the Safe DNS pair? Reads only the registry,
    /// no internet probe, so it is cheap enough for the UI thread.
    /// </summary>
    public static bool AnyAdapterUsesSafeDns()
    {
        try
        {
            var safe = new HashSet<string>(V4.Concat(V6), StringComparer.OrdinalIgnoreCase);
            // Unlike IsActive, any single Safe DNS entry on any adapter counts here, including
            // adapters that are not currently eligible.
            return NetworkInterface.GetAllNetworkInterfaces().Any(a =>
                GuidId.IsMatch(a.Id) &&
                StaticServers(a.Id).Concat(StaticServers(a.Id, v6: true)).Any(safe.Contains));
        }
        catch { return false; }
    }

    /// <summary>ON = every eligible adapter resolves through 1.1.1.2 and nothing but
    /// the Safe DNS servers. False when there is no eligible adapter at all.</summary>
    public static bool IsActive()
    {
        try
        {
            // The comparison is done on IPAddress values rather than on strings, so differing text
            // spellings of the same IPv6 address still match.
            var safe = V4.Concat(V6).Select(IPAddress.Parse).ToHashSet();
            var adapters = EligibleAdapters().ToList();
            // With no eligible adapters, the answer is off rather than "vacuously all on".
            if (adapters.Count == 0) return false;
            return adapters.All(a =>
            {
                // fec0::/10 entries are Windows' built-in IPv6 defaults, not a configured server.
                var servers = a.GetIPProperties().DnsAddresses.Where(d => !d.IsIPv6SiteLocal).ToList();
                return servers.Count > 0 &&
                       servers.Any(d => d.Equals(IPAddress.Parse("1.1.1.2"))) &&
                       servers.All(safe.Contains);
            });
        }
        catch { return false; }
    }

    /// <summary>The only accepted arguments: exactly one, "safe" or "auto".
    /// Anything else is refused.</summary>
    public static string? ParseArgs(string[] args) =>
        args is [var mode] && mode is "safe" or "auto" ? mode : null;

    /// <summary>Self-elevated entry point. Returns a process exit code.</summary>
    public static int HandleElevated(string[] args)
    {
        // Anything other than exactly one argument, "safe" or "auto", returns 3 without touching
        // any adapter.
        return ParseArgs(args) switch
        {
            "safe" => Task.Run(SetSafeAsync).GetAwaiter().GetResult(),
            "auto" => Task.Run(RestoreAsync).GetAwaiter().GetResult(),
            _ => ExitBadArgs
        };
    }

    /// <summary>Undo: put DNS back to previous / automatic if this tool changed it.</summary>
    public static int HandleUndo(string[] args)
    {
        // Undo accepts only "auto". A "safe" argument here is refused with 3.
        if (ParseArgs(args) != "auto") return ExitBadArgs;
        return Task.Run(RestoreAsync).GetAwaiter().GetResult();
    }

    // ---------------------------------------------------------------
    // Set
    // ---------------------------------------------------------------
    /// <summary>
    /// Numeric interface index for an adapter (IPv4 first, then IPv6), or -1
    /// when the OS no longer has it or it cannot be read.
    /// </summary>
    static int InterfaceIndex(NetworkInterface a)
    {
        IPInterfaceProperties p;
        try { p = a.GetIPProperties(); }
        catch { return -1; }                // accessor can throw: skip this adapter

        try
        {
            var v4 = p.GetIPv4Properties();
            if (v4 != null) return v4.Index;
        }
        catch (NetworkInformationException) { /* no IPv4 property sheet */ }
        try
        {
            var v6 = p.GetIPv6Properties();
            if (v6 != null) return v6.Index;
        }
        catch (NetworkInformationException) { /* index unavailable */ }
        return -1;
    }

    static string Mac(NetworkInterface a)
    {
        try { return a.GetPhysicalAddress().ToString().ToUpperInvariant(); }
        catch { return ""; }
    }

    /// <summary>
    /// Current STATIC DNS servers for an adapter, read straight from the
    /// registry (Tcpip / Tcpip6 Parameters\Interfaces\{guid}\NameServer).
    /// Reading, unlike writing, needs no elevation. Empty means the adapter
    /// is on automatic (DHCP) DNS - which is exactly what gets restored.
    /// </summary>
    static string[] StaticServers(string adapterGuid, bool v6 = false)
    {
        // Only a strict GUID goes into the registry path.
        if (!GuidId.IsMatch(adapterGuid)) return Array.Empty<string>();
        try
        {
            var key = @"SYSTEM\CurrentControlSet\Services\" + (v6 ? "Tcpip6" : "Tcpip") +
                      @"\Parameters\Interfaces\" + adapterGuid;
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            // A missing key or value reads as empty, and empty means automatic DNS.
            var raw = (k?.GetValue("NameServer") as string) ?? "";       // space/comma separated
            // NameServer may list entries separated by commas or by spaces. Entries that are not
            // IP addresses are dropped, so a malformed value reads as fewer servers, not as an
            // error.
            return raw.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(Canonical)
                      .OfType<string>().ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Canonical text form of a NameServer entry: parsed, then rendered, with
    /// any IPv6 scope id dropped, so one resolver always compares equal to
    /// itself. Null when the value is not an IP address at all.
    /// </summary>
    internal static string? Canonical(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) ||
            !IPAddress.TryParse(raw.Trim(), out var ip)) return null;
        // IPv4 has no scope id to strip and setting one throws, so gate on the
        // family instead of catching.
        if (ip.AddressFamily == AddressFamily.InterNetworkV6) ip.ScopeId = 0;
        else if (ip.AddressFamily != AddressFamily.InterNetwork) return null;
        var s = ip.ToString();
        // After parsing, the text may contain only hex digits, dots and colons. This keeps
        // anything else out of the quoted PowerShell operands.
        return s.All(c => Uri.IsHexDigit(c) || c is '.' or ':') ? s : null;   // belt and braces
    }

    static async Task<int> SetSafeAsync()
    {
        try
        {
            var domain = global::Belrivel.Core.DomainJoin.DomainName();
            if (domain != null)
            {
                Log.Write("shield.dns", "refused: domain-joined PC (" + domain + ") - nothing changed");
                return ExitManaged;
            }
            foreach (var adapter in ActiveAdapters())
            {
                var why = SkipReason(adapter);
                if (why != null) Log.Write("shield.dns", $"left alone: {Trim(adapter.Name, 64)} ({why})");
            }
            var adapters = EligibleAdapters().ToList();
            if (adapters.Count == 0)
                return ActiveAdapters().Any() ? ExitNoEligible : ExitFailed;   // only VPN/company nets => nothing we may touch

            // Turning ON from a dead internet only breaks it further and looks
            // like this tool broke the machine. Check first, and refuse.
            if (!await InternetWorksAsync())
            {
                Log.Write("shield.dns", "no working internet (or a sign-in page) before the change - nothing changed");
                return ExitNoInternetBefore;
            }
            // Keys are compared case-insensitively, so the same GUID in a different case does not
            // create two records.
            var saved = LoadSaved().ToDictionary(s => s.Guid, StringComparer.OrdinalIgnoreCase);
            var safe = new HashSet<string>(V4.Concat(V6), StringComparer.OrdinalIgnoreCase);
            var ps = new StringBuilder("$ErrorActionPreference='Stop';");
            int count = 0;
            // Index (an int) is the ONLY adapter-derived token written into $ps;
            // Alias/Mac are saved separately.
            foreach (var a in adapters)
            {
                if (!GuidId.IsMatch(a.Id)) continue;
                int idx = InterfaceIndex(a);
                // InterfaceIndex returns -1 when it cannot read the adapter, and such an adapter
                // is skipped. It is never saved, so it never appears in the restore plan either.
                if (idx < 0) continue;                 // adapter gone or unreadable: leave it alone
                var oldV4 = StaticServers(a.Id);
                var oldV6 = StaticServers(a.Id, v6: true);
                // An adapter already in the backup, or already showing a Safe DNS server, keeps
                // its earlier record. Saving it again would record the Safe DNS pair as the
                // "previous" value, and a later restore would then bring back Safe DNS instead.
                bool alreadyOurs = saved.ContainsKey(a.Id) || oldV4.Concat(oldV6).Any(safe.Contains);
                if (!alreadyOurs)                      // a re-run must not overwrite the real previous value
                    saved[a.Id] = new SavedAdapter(a.Id, Trim(a.Name, 128), Mac(a), oldV4, oldV6);
                var v4 = string.Join(",", V4.Select(s => "'" + s + "'"));
                var v6 = string.Join(",", V6.Select(s => "'" + s + "'"));
                // The only values placed in the script are the integer idx and the fixed V4 and V6
                // constants. No adapter text ever reaches PowerShell.
                ps.Append($"Set-DnsClientServerAddress -InterfaceIndex {idx} -ServerAddresses @({v4},{v6});");
                count++;
            }
            // This is reached when every eligible adapter failed the GUID or index check. In that
            // case nothing is saved and nothing is set.
            if (count == 0) return ExitFailed;
            var backup = JsonSerializer.SerializeToUtf8Bytes(saved.Values.ToList());
            // The backup is written before any change is made. If it cannot be saved, nothing is
            // changed, so every change always has a saved previous state.
            if (!AdminBackup.Save(BackupArea, BackupName, backup))
            {
                // Without means to put this back we do not act.
                Log.Write("shield.dns", "previous servers could not be saved - nothing changed");
                return ExitNoSafeBackup;
            }
            // The script starts with $ErrorActionPreference='Stop', so the first failing adapter
            // aborts the rest of the script. The process then reports a non-zero exit code.
            var (set, setOut) = await Shell.PowerShellAsync(ps.ToString(), timeoutMs: 60000);
            if (set != 0) { Log.Write("shield.dns", "set failed: " + setOut); return ExitFailed; }
            // The resolver cache is flushed and then the code waits 1.5 s before probing. Without
            // this, cached answers from the old servers could make the probe pass even though the
            // new servers do not work.
            await FlushAsync();
            await Task.Delay(1500);
            if (!await InternetWorksAsync())
            {
                Log.Write("shield.dns", "internet check failed after the change - putting the previous DNS back");
                // When the revert succeeds the caller gets 10, which means "on, then put back".
                // When the revert itself fails the caller gets 5.
                return await RestoreAsync() == ExitOk ? ExitRevertedNoInternet : ExitFailed;
            }
            Log.Write("shield.dns", $"Safe DNS on for {count} adapter(s)");
            return ExitOk;
        }
        catch (Exception ex) { Log.Error("shield.dns", ex); return ExitFailed; }
    }

    // Microsoft's own connectivity probe: returns EXACTLY this body with HTTP
    // 200 and no redirect, and is what Windows itself treats as "internet" -
    // it exercises the resolver AND catches the captive sign-in pages many
    // shop / hotel / company proxies serve.
    const string ProbeUrl = "http://www.msftconnecttest.com/connecttest.txt";
    const string ProbeBody = "Microsoft Connect Test";

    /// <summary>Bounded and retried: two attempts of at most 8 s each, with a
    /// short pause after each miss. Redirects are not followed and the body
    /// must match exactly, so a captive portal counts as no internet.</summary>
    public static async Task<bool> InternetWorksAsync()
    {
        // The probe tries twice, waiting 1.5 s after each miss. The worst case is 2 × (8 s timeout
        // + 1.5 s) = 19 s.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // The token and HttpClient.Timeout both bound a single attempt to 8 s.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                // Redirects are not followed, so a portal's redirect is read as a failure instead
                // of a followed page.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
                var body = await http.GetStringAsync(ProbeUrl, cts.Token);
                // The body is trimmed before comparison, so a trailing newline still counts as a
                // match.
                if (body.Trim() == ProbeBody) return true;
            }
            catch { /* one miss is not a verdict */ }
            await Task.Delay(1500);
        }
        return false;
    }

    // ---------------------------------------------------------------
    // Revert (IP-only set, not "reset to DHCP", so the user's addresses
    // are put back exactly as they were)
    // ---------------------------------------------------------------
    static async Task<int> RestoreAsync()
    {
        try
        {
            var saved = LoadSaved();
            var live = NetworkInterface.GetAllNetworkInterfaces();
            // PlanRestore works on plain data only: an id, a MAC and an index
            // per adapter, and returns the decided steps.
            var plan = PlanRestore(saved, live.Select(a => new LiveAdapter(a.Id, Mac(a), InterfaceIndex(a))).ToList(),
                ActiveAdapters().Where(a => UsesOnlySafeServers(a.Id)).Select(a => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase));
            foreach (var skipped in plan.Skipped) Log.Write("shield.dns", "restore skipped (adapter gone or changed): " + skipped);
            // $f starts at 0 and becomes the process exit code at the end. Any failed step makes
            // the whole restore report failure, so the backup is kept for a retry.
            var ps = new StringBuilder("$f=0;");
            foreach (var step in plan.Steps)
            {
                // Each step sits in its own try/catch. One failing adapter sets $f=1 and prints
                // its message, but the remaining adapters are still restored.
                ps.Append("try{");
                // Each adapter is first reset to automatic and only then given its saved static
                // list. An empty Servers array therefore ends on automatic, and a non-empty one
                // replaces whatever Safe DNS had set.
                ps.Append($"Set-DnsClientServerAddress -InterfaceIndex {step.Index} -ResetServerAddresses -ErrorAction Stop;");
                if (step.Servers.Length > 0)
                    ps.Append($"Set-DnsClientServerAddress -InterfaceIndex {step.Index} -ServerAddresses @({string.Join(",", step.Servers.Select(x => "'" + x + "'"))}) -ErrorAction Stop;");
                ps.Append("}catch{$f=1;Write-Output $_.Exception.Message};");
            }
            ps.Append("exit $f");
            // With no steps, PowerShell is not started and the result counts as success.
            var (code, psOut) = plan.Steps.Count > 0
                ? await Shell.PowerShellAsync(ps.ToString(), timeoutMs: 60000)
                : (0, "");
            if (code != 0) Log.Write("shield.dns", "restore output: " + psOut);
            // The backup is deleted only when every step succeeded, or when there were no steps at
            // all. After a partial failure the file stays, so another `auto` run can still use it.
            if (code == 0) AdminBackup.Delete(BackupArea, BackupName);   // job done - no throwaway files left behind
            await FlushAsync();
            Log.Write("shield.dns", $"DNS back to previous / automatic on {plan.Steps.Count} adapter(s), {plan.Skipped.Count} skipped");
            return code == 0 ? ExitOk : ExitFailed;
        }
        catch (Exception ex) { Log.Error("shield.dns", ex); return ExitFailed; }
    }

    /// <summary>One adapter's previous DNS as saved before Safe DNS was set.
    /// Empty V4 and V6 mean it was on automatic.</summary>
    public sealed record SavedAdapter(string Guid, string Alias, string Mac, string[] V4, string[] V6);

    /// <summary>One live adapter as the restore decision needs it: an
    /// identifier, its MAC and its interface index.</summary>
    public sealed record LiveAdapter(string Guid, string Mac, int Index);

    /// <summary>One adapter's step: put it back on automatic (Reset) and to the
    /// recorded value. Empty Servers is the "was automatic" case.</summary>
    public sealed record RestoreStep(string Guid, int Index, string[] Servers);

    /// <summary>Everything being asked for: the steps to act on and the ones
    /// refused, with the line the log shows.</summary>
    public sealed record RestorePlan(List<RestoreStep> Steps, List<string> Skipped);

    /// <summary>
    /// The full restore decision over plain data - the elevated side turns
    /// it into one PowerShell line per step. A saved adapter is acted on only
    /// when it is still present with a real index and, where both are known,
    /// the same MAC; each index is used at most once.
    /// </summary>
    public static RestorePlan PlanRestore(IReadOnlyList<SavedAdapter> saved, IReadOnlyList<LiveAdapter> live,
                                          IReadOnlySet<string> stillSafeOnly)
    {
        // GUID-keyed, because an index means a DIFFERENT adapter after a
        // Wi-Fi/Ethernet switch or a VPN add/remove - the indexes used are
        // the fresh live ones.
        var adapters = new Dictionary<string, LiveAdapter>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in live)
            if (GuidId.IsMatch(a.Guid ?? "")) adapters.TryAdd(a.Guid, a);

        var steps = new List<RestoreStep>();
        var skipped = new List<string>();
        var seen = new HashSet<int>();

        foreach (var s in saved)
        {
            // A saved adapter is skipped when its GUID is no longer present, when its index is 0
            // or -1 (unreadable), or when both MACs are known and differ. An empty MAC on either
            // side lets the step through, so the GUID match alone decides.
            if (!adapters.TryGetValue(s.Guid, out var a) || a.Index <= 0 ||
                // An empty MAC on either side (adapter could not be read) is no
                // mismatch; an actual MAC mismatch refuses.
                (s.Mac is { Length: > 0 } && a.Mac is { Length: > 0 } &&
                 !string.Equals(s.Mac, a.Mac, StringComparison.OrdinalIgnoreCase)))
            { skipped.Add(s.Alias + " " + s.Guid); continue; }
            // Each live index gets at most one step. A second saved entry that resolves to the
            // same index is dropped silently and is not listed in Skipped.
            if (!seen.Add(a.Index)) continue;
            var v4 = s.V4.Select(Canonical).OfType<string>().ToArray();
            var v6 = s.V6.Select(Canonical).OfType<string>().ToArray();
            steps.Add(new RestoreStep(a.Guid, a.Index, v4.Concat(v6).ToArray()));
        }

        // Adapters still on the exact Safe DNS set but with no recorded backup
        // of their own are still put back to automatic - `auto` always wants
        // automatic on whatever Safe DNS still holds, recorded or not.
        foreach (var guid in stillSafeOnly)
        {
            // Adapters with a saved entry were already handled above, including ones skipped for a
            // MAC mismatch. Those are not reset here.
            if (saved.Any(s => string.Equals(s.Guid, guid, StringComparison.OrdinalIgnoreCase))) continue;
            // Indexes already used by a saved step are not reused, and an index of 0 or -1 is
            // skipped.
            if (!adapters.TryGetValue(guid, out var a) || a.Index <= 0 || !seen.Add(a.Index)) continue;
            steps.Add(new RestoreStep(a.Guid, a.Index, Array.Empty<string>()));
        }

        return new RestorePlan(steps, skipped);
    }

    /// <summary>An adapter still on the exact Safe DNS pair, with servers that
    /// are well-formed IPs: current but unrecorded, so `auto` restores
    /// automatic without needing a backup.</summary>
    static bool UsesOnlySafeServers(string guid)
    {
        var combined = StaticServers(guid).Concat(StaticServers(guid, v6: true)).ToList();
        var safe = new HashSet<string>(V4.Concat(V6), StringComparer.OrdinalIgnoreCase);
        // An adapter with no static servers, meaning automatic, is not counted. Neither is one
        // that mixes in any other server.
        return combined.Count > 0 && combined.All(safe.Contains);
    }

    // ---------------------------------------------------------------
    // Saved-state file (JSON)
    // ---------------------------------------------------------------
    static List<SavedAdapter> LoadSaved()
    {
        var bytes = AdminBackup.Load(BackupArea, BackupName);
        if (bytes == null) return new List<SavedAdapter>();
        return ParseSaved(bytes);
    }

    /// <summary>GUIDs become registry paths and PowerShell targets, so only a
    /// strict GUID survives; MACs become the identity check and the log, so
    /// hex only; servers become ServerAddresses operands, so literal IPs
    /// only. One element that fails is SKIPPED - the rest of the backup
    /// still restores (fail closed per adapter, not per file).</summary>
    public static List<SavedAdapter> ParseSaved(byte[] bytes)
    {
        try
        {
            // 256 KiB is roomy for a handful of adapters.
            if (bytes.Length > 262144) return new List<SavedAdapter>();
            // An entry fails the check if its GUID is not strict, its MAC is not empty or 12/16
            // uppercase hex, it has more than 8 servers per family, or an address is in the wrong
            // family. A failing entry is dropped while the others are kept. Null arrays also drop
            // the entry, which prevents a later null dereference.
            return JsonSerializer.Deserialize<List<SavedAdapter>>(bytes)
                ?.Where(s => s != null && s.Guid != null && GuidId.IsMatch(s.Guid) &&
                             MacHex.IsMatch(s.Mac ?? "") && s.V4 != null && s.V6 != null &&
                             s.V4.Length <= 8 && s.V6.Length <= 8 &&
                             s.V4.All(x => IPAddress.TryParse(x, out var ip) &&
                                           ip.AddressFamily == AddressFamily.InterNetwork && Canonical(x) != null) &&
                             s.V6.All(x => IPAddress.TryParse(x, out var ip) &&
                                           ip.AddressFamily == AddressFamily.InterNetworkV6 && Canonical(x) != null))
                .Select(s => s with
                {
                    Alias = Trim(s.Alias ?? "", 128),
                    Mac = s.Mac ?? "",
                    // Canonical BEFORE the restore paths string.Join these, so
                    // the pair checks and the restorer see one spelling only.
                    V4 = s.V4.Select(x => Canonical(x)!).ToArray(),
                    V6 = s.V6.Select(x => Canonical(x)!).ToArray()
                })
                .ToList() ?? new List<SavedAdapter>();
        }
        catch { return new List<SavedAdapter>(); }
    }

    // Braced GUID, as NetworkInterface.Id reports it.
    static readonly System.Text.RegularExpressions.Regex GuidId =
        new(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Windows MAC text: 12 hex uppercase, 16 for some virtual adapters, or empty.</summary>
    static readonly System.Text.RegularExpressions.Regex MacHex =
        new(@"^(?:[0-9A-F]{12}|[0-9A-F]{16})?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// This cuts to the first max characters. For example, Trim("abcdef", 4) gives "abcd".
    /// </summary>
    static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    // ipconfig.exe by full path from the system directory.
    static Task FlushAsync() => Shell.RunAsync(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"),
                                               "/flushdns", timeoutMs: 15000);
}
