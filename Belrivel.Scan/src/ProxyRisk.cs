using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Scan;

/// <summary>
/// How the system proxy is judged: where it points, what program answers there, and whether an organisation
/// manages it (then Belrivel reports it but never turns it off).
/// </summary>
internal static class ProxyRisk
{
    /// <summary>
    /// The host and port of each server in a ProxyServer value: "host:port", "http=host:port;https=host:port",
    /// with or without a scheme. A server without a port gets 80, as WinINet does.
    /// </summary>
    public static List<(string Host, int Port)> Endpoints(string server)
    {
        var list = new List<(string, int)>();
        foreach (var part in server.Split([';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var s = part;
            var eq = s.IndexOf('=');
            if (eq >= 0) s = s[(eq + 1)..];
            if (!s.Contains("://")) s = "http://" + s;
            if (Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Host.Length > 0)
                list.Add((u.Host.Trim('[', ']'), u.Port));
        }
        return list;
    }

    public static bool IsLoopback(string host)
    {
        var h = host.Trim('[', ']');
        return h.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || (IPAddress.TryParse(h, out var ip) && IPAddress.IsLoopback(ip));
    }

    /// <summary>Private, link-local and unique-local addresses: the home or office network.</summary>
    public static bool IsLocalNetwork(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>
    /// What listens on this local port, when it is not a program signed by its maker: "name.exe, not signed".
    /// Null when nothing listens (nothing there to blame) or the listener is a signed program.
    /// </summary>
    public static string? UnknownLocalListener(int port)
    {
        var pid = ListenerPid(port);
        if (pid is null) return null;
        var path = ImagePath(pid.Value);
        // A program whose file can't be read can't be vouched for.
        if (path is null) return "process " + pid.Value;
        var sig = Authenticode.Check(path);
        if (sig.State == SigState.Signed) return null;
        return Path.GetFileName(path) + ", " + sig.State switch
        {
            SigState.Unsigned => "not signed",
            SigState.Tampered => "signature is broken",
            SigState.Untrusted => "signature is not trusted",
            _ => "signature could not be read",
        };
    }

    /// <summary>Why an automatic configuration (PAC) script address looks wrong, or null when it looks ordinary.</summary>
    public static string? PacRisk(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return "the setup script address is not a web address";
        if (u.IsFile) return "the setup script is a file on this PC";
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return "the setup script has an unusual address (" + u.Scheme + ":)";
        if (IsLoopback(u.Host))
            return UnknownLocalListener(u.Port) is { } who ? "the setup script comes from a program on this PC (" + who + ")" : null;
        // Company scripts live on a named server; one served from a bare internet address is how banking
        // malware reroutes selected sites.
        if (IPAddress.TryParse(u.Host.Trim('[', ']'), out var ip) && !IsLocalNetwork(ip))
            return "the setup script comes from a bare internet address (" + u.Host + ")";
        return null;
    }

    public static string? JoinedDomain() => DomainJoin.DomainName();

    /// <summary>Where a Windows policy sets or locks the proxy, as text for the finding; null when none does.</summary>
    public static string? PolicySource()
    {
        foreach (var (root, label) in new[] { (Registry.LocalMachine, "HKLM"), (Registry.CurrentUser, "HKCU") })
        {
            try
            {
                const string settings = @"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";
                using (var k = root.OpenSubKey(settings))
                    if (k is not null && (k.GetValue("ProxySettingsPerUser") is int perUser && perUser == 0
                            || new[] { "ProxyServer", "ProxyEnable", "AutoConfigURL" }.Any(v => k.GetValue(v) is not null)))
                        return "set by policy (" + label + "\\" + settings + ")";
                const string lockKey = @"Software\Policies\Microsoft\Internet Explorer\Control Panel";
                using (var k = root.OpenSubKey(lockKey))
                    if (k?.GetValue("Proxy") is int p && p != 0 || k?.GetValue("AutoConfig") is int a && a != 0)
                        return "locked by policy (" + label + "\\" + lockKey + ")";
            }
            catch { /* unreadable hive: not evidence of a policy */ }
        }
        return null;
    }

    /// <summary>
    /// Severity for a managed proxy: only informational unless something looks wrong; then a domain-joined PC
    /// (whose IT team may run local agents) gets Medium, a policy without a domain High.
    /// </summary>
    public static Severity ManagedSeverity(bool joined, bool suspicious) =>
        !suspicious ? Severity.Info : joined ? Severity.Medium : Severity.High;

    /// <summary>Who manages the proxy, as text for a refusal, or null when nobody does.</summary>
    public static string? ManagedBy() =>
        JoinedDomain() is { } d ? "this PC is joined to the domain \"" + d + "\"" : PolicySource();

    // ---- the process behind a local port

    /// <summary>The process listening on a TCP port (IPv4 first, then IPv6), or null.</summary>
    private static int? ListenerPid(int port)
    {
        try
        {
            // Row layouts of MIB_TCPROW_OWNER_PID and MIB_TCP6ROW_OWNER_PID: size, port offset, pid offset.
            foreach (var (af, rowSize, portAt, pidAt) in new[] { (2, 24, 8, 20), (23, 56, 20, 52) })
            {
                var size = 0;
                GetExtendedTcpTable(0, ref size, false, af, TcpTableOwnerPidListener, 0);
                if (size <= 0) continue;
                var buf = Marshal.AllocHGlobal(size);
                try
                {
                    if (GetExtendedTcpTable(buf, ref size, false, af, TcpTableOwnerPidListener, 0) != 0) continue;
                    var n = Marshal.ReadInt32(buf);
                    for (var i = 0; i < n; i++)
                    {
                        var row = buf + 4 + i * rowSize;
                        // The port is in network byte order in the low 16 bits.
                        var raw = Marshal.ReadInt32(row + portAt);
                        if ((((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF)) == port) return Marshal.ReadInt32(row + pidAt);
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
        }
        catch (Exception ex) { Log.Write("scan.proxy", "listeners: " + ex.Message); }
        return null;
    }

    private static string? ImagePath(int pid)
    {
        try
        {
            var h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (h == 0) return null;
            try
            {
                var sb = new StringBuilder(1024);
                var len = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref len) ? sb.ToString(0, len) : null;
            }
            finally { CloseHandle(h); }
        }
        catch { return null; }
    }

    private const int TcpTableOwnerPidListener = 3;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int af, int tableClass, uint reserved);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
