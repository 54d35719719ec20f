/*
 * Tests the parts of the web shield that block harmful domains. HostsEditor writes, updates and
 * removes a marked section of a hosts file and keeps hash-checked backups. FeedSignature and
 * ThreatFeed verify and parse the signed domain list. WebShield picks the domains to block and
 * undoes its changes on uninstall, and SafeDns plans how to put back each adapter's DNS servers.
 * Most tests work in a temp folder, and those that touch settings or cache files save the old
 * values and restore them in finally.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Belrivel.Core;
using Belrivel.Shield;
using Belrivel.Tests.Core;

namespace Belrivel.Tests.Shield;

// The uninstall undo edits HostsEditor.HostsPath: on Linux (Environment.SystemDirectory is "") that is
// drivers/etc/hosts under the working folder, the file Scan's hosts checks read too.
[Collection("Hosts file")]
public class WebShieldTests
{
    /// <summary>
    /// Lines the user wrote, with CRLF endings. The tests check that they survive byte for byte
    /// around the shield's section.
    /// </summary>
    private const string Foreign = "# my own entries\r\n127.0.0.1 localhost\r\n10.0.0.5 nas.home\r\n";

    /// <summary>
    /// Signs with RSA, SHA-256 and PKCS#1 padding, and returns the base64 signature plus a newline
    /// as ASCII bytes, the shape of a signature file.
    /// </summary>
    private static byte[] SignWith(RSA rsa, byte[] json) =>
        Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) + "\n");

    [Fact]
    public void Hosts_block_is_written_updated_and_removed_keeping_foreign_lines()
    {
        // The hosts file lives in a fresh temp folder and is written as Latin-1.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var hosts = Path.Combine(dir, "hosts");
        File.WriteAllText(hosts, Foreign, Encoding.Latin1);
        try
        {
            Assert.Equal(HostsEditor.ExitOk, HostsEditor.WriteHosts(hosts, dir, ["bad.example.net", "evil.example.org"], false, flushDns: false));
            var text = HostsEditor.ReadText(hosts);
            Assert.StartsWith(Foreign, text);
            Assert.Contains("0.0.0.0 bad.example.net\r\n", text);
            Assert.Equal(["bad.example.net", "evil.example.org"], HostsEditor.ParseSection(text).Domains);
            // The copy taken before the first change is kept as the original.
            Assert.Equal(Foreign, File.ReadAllText(Path.Combine(dir, HostsEditor.OriginalName), Encoding.Latin1));

            // A second write leaves only the new list in the section; the old domain is gone and
            // the foreign lines still come first.
            Assert.Equal(HostsEditor.ExitOk, HostsEditor.WriteHosts(hosts, dir, ["new.example.com"], true, flushDns: false));
            text = HostsEditor.ReadText(hosts);
            Assert.Equal(["new.example.com"], HostsEditor.ParseSection(text).Domains);
            Assert.DoesNotContain("bad.example.net", text);
            Assert.StartsWith(Foreign, text);

            // A null domain list removes the section, leaving the file exactly as it was before
            // any write.
            Assert.Equal(HostsEditor.ExitOk, HostsEditor.WriteHosts(hosts, dir, null, false, flushDns: false));
            Assert.Equal(Foreign, HostsEditor.ReadText(hosts));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Hosts_backup_restores_only_the_copy_that_was_offered()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var hosts = Path.Combine(dir, "hosts");
        File.WriteAllText(hosts, Foreign, Encoding.Latin1);
        try
        {
            // After the block is written, ReadBackupInfo offers the saved copy together with its
            // hash, and RestoreBackup must be given that same hash.
            HostsEditor.WriteHosts(hosts, dir, ["bad.example.net"], false, flushDns: false);
            var offered = HostsEditor.ReadBackupInfo(dir)!;
            var blocked = HostsEditor.ReadText(hosts);

            // A well-formed hash that does not match the backup makes the restore refuse, and the
            // hosts file stays blocked.
            Assert.Equal(HostsEditor.ExitBackupInvalid, HostsEditor.RestoreBackup(hosts, dir, new string('0', 64), flushDns: false));
            Assert.Equal(blocked, HostsEditor.ReadText(hosts));

            Assert.Equal(HostsEditor.ExitOk, HostsEditor.RestoreBackup(hosts, dir, offered.Hash, flushDns: false));
            Assert.Equal(Foreign, HostsEditor.ReadText(hosts));
            // The replaced file becomes the new backup, so the restore itself can be undone.
            Assert.Equal(blocked, File.ReadAllText(Path.Combine(dir, HostsEditor.BackupName), Encoding.Latin1));

            // Four binary bytes replace the backup. ReadBackupInfo then offers nothing, and the
            // restore refuses even with the exact hash of those bytes, so content is checked as
            // well as the hash.
            File.WriteAllBytes(Path.Combine(dir, HostsEditor.BackupName), [0x4D, 0x5A, 0x00, 0x01]);
            Assert.Null(HostsEditor.ReadBackupInfo(dir));
            Assert.Equal(HostsEditor.ExitBackupInvalid, HostsEditor.RestoreBackup(hosts, dir, HostsEditor.HashHex([0x4D, 0x5A, 0x00, 0x01]), flushDns: false));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Elevated_hosts_arguments_accept_only_the_known_commands()
    {
        // 64 hex characters give an argument in the form of a hash.
        var hash = new string('a', 64);
        // Only known verbs with the right argument count pass. An extra argument, a malformed
        // hash, a path that climbs out with .. or a network-share path each yield null.
        Assert.Equal(HostsEditor.HostsOp.Off, HostsEditor.ParseArgs(["off"])!.Op);
        Assert.Equal(HostsEditor.HostsOp.RestoreBackup, HostsEditor.ParseArgs(["restore_backup", hash])!.Op);
        Assert.Null(HostsEditor.ParseArgs(["restore_backup", "not-a-hash"]));
        Assert.Null(HostsEditor.ParseArgs(["off", "extra"]));
        Assert.Null(HostsEditor.ParseArgs(["on", @"C:\Users\a\AppData\Local\Belrivel\cache\..\..\evil\shield_hosts.txt"]));
        Assert.Null(HostsEditor.ParseArgs(["on", @"\\server\share\Belrivel\cache\shield_hosts.txt"]));
        // The undo parser refuses on with a path, even a plain one under the cache folder.
        Assert.Null(HostsEditor.ParseUndoArgs(["on", @"C:\Users\a\AppData\Local\Belrivel\cache\shield_hosts.txt"]));
    }

    [Fact]
    public void Feed_signature_is_accepted_with_its_key_and_refused_when_one_byte_changes()
    {
        // A fresh 2048-bit key signs the JSON, and its public half goes to Verify as base64
        // SubjectPublicKeyInfo.
        using var rsa = RSA.Create(2048);
        var key = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        var json = Encoding.UTF8.GetBytes("""{"version":7,"updated":"2026-12-01","domains":[{"d":"Evil.Example.NET.","k":"phishing"},{"d":"*.track.example.com","k":"tracker"},{"d":"bad.example.org"},{"d":"not a host","k":"scam"}]}""");
        var sig = SignWith(rsa, json);

        Assert.True(FeedSignature.Verify(json, sig, key));
        var tampered = (byte[])json.Clone();
        // Flipping the lowest bit of one byte of the JSON must break the signature.
        tampered[20] ^= 1;
        Assert.False(FeedSignature.Verify(tampered, sig, key));
        // The shipped key does not accept a pair someone else signed.
        Assert.False(FeedSignature.Verify(json, sig));
        // FromSigned checks against the shipped key, so it returns null for this pair.
        Assert.Null(ThreatFeed.FromSigned(json, sig));

        // Parse lower-cases hosts, drops a trailing dot and a leading *., maps kinds to upper-case
        // names (tracker to ADS, a missing kind to OTHER) and discards an entry that is not a host
        // name.
        var feed = ThreatFeed.Parse((JsonObject)JsonNode.Parse(json)!);
        Assert.Equal(7, feed.Version);
        Assert.Equal(new Dictionary<string, string> { ["evil.example.net"] = "PHISHING", ["track.example.com"] = "ADS", ["bad.example.org"] = "OTHER" }, feed.Kinds);
        // Lookup takes a full URL and matches subdomains of a listed host, MatchedEntry names the
        // listed host that matched, but the parent domain does not match.
        Assert.Equal("PHISHING", feed.Lookup("https://login.evil.example.net/x"));
        Assert.Equal("evil.example.net", feed.MatchedEntry("a.b.evil.example.net"));
        Assert.Null(feed.Lookup("example.net"));
    }

    [Fact]
    public async Task Threat_feed_load_refuses_a_saved_list_signed_by_another_key()
    {
        // Saved under the names LoadAsync keeps its verified copy in, signed by a key that is not the feed's.
        var path = Path.Combine(AppPaths.Cache, "threat_domains.verified.json");
        // Keeps any existing verified copy and signature so finally can restore them, or delete
        // the files this test wrote.
        var old = new[] { path, path + ".sig" }.Select(p => File.Exists(p) ? File.ReadAllBytes(p) : null).ToArray();
        using var rsa = RSA.Create(2048);
        var json = """{"version":99,"domains":[{"d":"forged.example.net","k":"phishing"}]}"""u8.ToArray();
        File.WriteAllBytes(path, json);
        File.WriteAllBytes(path + ".sig", SignWith(rsa, json));
        try
        {
            // force: true makes the load run now. The forged host must not be found whether
            // Current ends up null or holds another list.
            await ThreatFeed.LoadAsync(CancellationToken.None, force: true);
            Assert.Null(ThreatFeed.Current?.Lookup("forged.example.net"));
        }
        finally
        {
            foreach (var (p, bytes) in new[] { path, path + ".sig" }.Zip(old))
                if (bytes is null) File.Delete(p); else File.WriteAllBytes(p, bytes);
        }
    }

    [Fact]
    public async Task Elevated_calls_are_registered_and_the_uninstall_undo_removes_the_block()
    {
        // Registers the module's elevated handlers, after which TryDispatch returns each handler's
        // exit code.
        Module.RegisterElevated();
        // Each handler refuses arguments it does not know (3); an id nobody registered gives 2.
        foreach (var (id, arg) in new[] { ("shield.hosts", "x"), ("shield.dns", "x"), ("shield.hosts_undo", "on"), ("shield.dns_undo", "safe"), ("shield.uninstall_undo", "x") })
            Assert.Equal(3, Elevation.TryDispatch(["--elevated", id, arg]));

        // Never the real hosts file: this runs only where the hosts path is relative to the test's folder.
        Assert.Equal("", Environment.SystemDirectory);
        // With SystemDirectory empty, HostsPath is relative. Its grandparent folder is created
        // here and deleted whole in finally.
        var hosts = HostsEditor.HostsPath;
        var drivers = Path.GetDirectoryName(Path.GetDirectoryName(hosts))!;
        var restore = UserDataGuard.KeepSettings("shield.enabled", "shield.dns");
        Directory.CreateDirectory(Path.GetDirectoryName(hosts)!);
        // The file holds the foreign lines plus a section made by the same builder the shield
        // uses.
        File.WriteAllText(hosts, Foreign + HostsEditor.BuildSection(["bad.example.net"], DateTime.UtcNow), Encoding.Latin1);
        try
        {
            // No admin prompt can run here: the caller says what is left and how to remove it by hand.
            var (left, _, message) = await WebShield.UndoForUninstallAsync();
            Assert.True(left);
            Assert.Contains(WebShield.ManualHostsReset, message);

            // The exit code also carries the DNS half, which fails here (no ipconfig.exe to flush with).
            Elevation.TryDispatch(["--elevated", "shield.uninstall_undo"]);
            // The exit code is not checked; the hosts half still ran, leaving only the foreign
            // lines, and a second undo reports nothing left in hosts.
            Assert.Equal(Foreign, HostsEditor.ReadText(hosts));
            Assert.False((await WebShield.UndoForUninstallAsync()).hostsLeft);
        }
        finally
        {
            Directory.Delete(drivers, true);
            restore();
        }
    }

    [Fact]
    public void Desired_domains_leave_out_ads_allowed_sites_and_the_never_block_list()
    {
        var feed = ThreatFeed.Parse((JsonObject)JsonNode.Parse("""
            {"version":1,"domains":[{"d":"evil.example.net","k":"phishing"},{"d":"ads.example.net","k":"ads"},
              {"d":"shop.allowed.example.com","k":"scam"},{"d":"login.microsoft.com","k":"phishing"}]}
            """)!);
        // The allow list and the ad setting are kept and restored in finally.
        var allow = Settings.Get("shield.allow", new List<string>());
        var ads = WebShield.BlockAds;
        try
        {
            Settings.Set("shield.allow", new List<string>());
            // SetAllowed takes a URL or a host and stores the lower-cased host.
            WebShield.SetAllowed("https://Allowed.Example.com/path", true);
            Assert.Contains("allowed.example.com", WebShield.AllowList);

            WebShield.BlockAds = false;
            // Ads appear only when BlockAds is on. The phishing-marked sign-in host is left out in
            // both cases, being on the never-block list, and so is the subdomain of the allowed
            // host. The result comes back sorted.
            Assert.Equal(["evil.example.net"], WebShield.DesiredDomains(feed));
            WebShield.BlockAds = true;
            Assert.Equal(["ads.example.net", "evil.example.net"], WebShield.DesiredDomains(feed));

            // Once the allow entry is removed, the subdomain is wanted again.
            WebShield.SetAllowed("allowed.example.com", false);
            Assert.Contains("shop.allowed.example.com", WebShield.DesiredDomains(feed));
        }
        finally { Settings.Set("shield.allow", allow); WebShield.BlockAds = ads; }
    }

    [Fact]
    public void Safe_dns_off_puts_back_each_adapters_own_servers()
    {
        const string wifi = "{11111111-1111-1111-1111-111111111111}", eth = "{22222222-2222-2222-2222-222222222222}",
                     gone = "{33333333-3333-3333-3333-333333333333}", unsaved = "{44444444-4444-4444-4444-444444444444}";
        // Of four saved entries, the one whose id is not a GUID is dropped, leaving three.
        var saved = SafeDns.ParseSaved(Encoding.UTF8.GetBytes($$"""
            [{"Guid":"{{wifi}}","Alias":"Wi-Fi","Mac":"AABBCCDDEEFF","V4":["192.168.1.1"],"V6":[]},
             {"Guid":"{{eth}}","Alias":"Ethernet","Mac":"001122334455","V4":[],"V6":[]},
             {"Guid":"{{gone}}","Alias":"Old","Mac":"","V4":[],"V6":[]},
             {"Guid":"not-a-guid","Alias":"Bad","Mac":"","V4":[],"V6":[]}]
            """));
        Assert.Equal(3, saved.Count);

        // Current adapters: wifi with the same MAC at index 5, eth with a different MAC, and an
        // adapter with no saved entry that is named in the third argument.
        var plan = SafeDns.PlanRestore(saved,
            [new(wifi, "AABBCCDDEEFF", 5), new(eth, "FFFFFFFFFFFF", 6), new(unsaved, "", 7)],
            new HashSet<string> { unsaved });
        // wifi gets its saved server back on index 5, and the unsaved adapter gets an empty server
        // list.
        Assert.Equal([(wifi, 5, "192.168.1.1"), (unsaved, 7, "")],
            plan.Steps.Select(s => (s.Guid, s.Index, string.Join(",", s.Servers))));
        // A different card behind the same id, and an adapter that is gone, are left alone.
        Assert.Equal(["Ethernet " + eth, "Old " + gone], plan.Skipped);
    }

    [Fact]
    public void Safe_dns_leaves_vpns_and_company_networks_alone()
    {
        // A tunnel is recognised from its description even when its type says Ethernet.
        Assert.True(SafeDns.IsVirtualOrVpn(NetworkInterfaceType.Ethernet, "Ethernet 3", "WireGuard Tunnel"));
        Assert.False(SafeDns.IsVirtualOrVpn(NetworkInterfaceType.Wireless80211, "Wi-Fi", "Intel(R) Wi-Fi 6 AX201"));

        var gw = new[] { IPAddress.Parse("192.168.1.1") };
        // A company network needs a DNS suffix that is not a home router's name and a private DNS
        // server other than the gateway. The gateway itself or a public server does not count.
        Assert.True(SafeDns.IsCompanyNetwork("corp.example.com", [IPAddress.Parse("10.1.2.3")], gw));
        Assert.False(SafeDns.IsCompanyNetwork("fritz.box", [IPAddress.Parse("10.1.2.3")], gw));
        Assert.False(SafeDns.IsCompanyNetwork("corp.example.com", gw, gw));
        Assert.False(SafeDns.IsCompanyNetwork("corp.example.com", [IPAddress.Parse("8.8.8.8")], gw));
    }
}
