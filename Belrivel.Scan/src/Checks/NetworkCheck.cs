using System.Net;
using System.Net.NetworkInformation;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Scan.Checks;

/// <summary>
/// DNS servers typed in by hand on a connected adapter. Malware that changes them can send any website name,
/// bank pages included, to its own server. Servers from the home network and the well-known public services
/// (Belrivel's own Safe DNS among them) are left alone; so is DNS the network hands out automatically.
/// </summary>
internal sealed class NetworkCheck : IScanCheck
{
    public string StepText => "Checking your network settings…";
    public double Weight => 2;

    private static readonly HashSet<string> KnownResolvers = new(StringComparer.OrdinalIgnoreCase)
    {
        "8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844",                  // Google
        "1.1.1.1", "1.0.0.1", "1.1.1.2", "1.0.0.2", "1.1.1.3", "1.0.0.3",                      // Cloudflare
        "2606:4700:4700::1111", "2606:4700:4700::1001", "2606:4700:4700::1112", "2606:4700:4700::1002",
        "9.9.9.9", "149.112.112.112", "9.9.9.10", "149.112.112.10", "9.9.9.11", "2620:fe::fe", "2620:fe::9", // Quad9
        "208.67.222.222", "208.67.220.220", "208.67.222.123", "208.67.220.123",               // OpenDNS
        "94.140.14.14", "94.140.15.15", "94.140.14.15", "94.140.15.16",                       // AdGuard
        "185.228.168.9", "185.228.169.9", "185.228.168.168", "185.228.169.168",               // CleanBrowsing
    };

    public Task RunAsync(ScanContext ctx)
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var odd = ManualDns(nic.Id).Where(ip => !IsExpected(ip)).Select(ip => ip.ToString()).Distinct().ToList();
            if (odd.Count == 0) continue;
            ctx.Add(new Finding
            {
                Id = "dns:" + PathUtil.StableHash(string.Join(",", odd.Order())),
                Kind = FindingKind.Note,
                Category = "Network",
                Title = "Website names are looked up on an unknown DNS server",
                Detail = $"{nic.Name} · set by hand: {string.Join(", ", odd)}",
                Advice = "A DNS server turns website names into addresses, so one that isn't honest can open a fake bank or login page at the right name. If you, your office or your internet provider didn't set this one, open Network settings and set DNS back to automatic.",
                Severity = Severity.Medium,
                Actions = FindingActions.OpenNetworkSettings | FindingActions.MarkSafe,
            });
        }
        return Task.CompletedTask;
    }

    internal static bool IsExpected(IPAddress ip) =>
        IPAddress.IsLoopback(ip) || ProxyRisk.IsLocalNetwork(ip) || KnownResolvers.Contains(ip.ToString());

    /// <summary>The NameServer values (typed in, not from DHCP) of one adapter, IPv4 and IPv6.</summary>
    private static List<IPAddress> ManualDns(string adapterId)
    {
        var list = new List<IPAddress>();
        foreach (var stack in new[] { "Tcpip", "Tcpip6" })
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{stack}\Parameters\Interfaces\{adapterId}");
                if (k?.GetValue("NameServer") is not string servers) continue;
                foreach (var s in servers.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries))
                    if (IPAddress.TryParse(s, out var ip)) list.Add(ip);
            }
            catch (Exception ex) { Log.Write("scan.network", stack + ": " + ex.Message); }
        }
        return list;
    }
}
