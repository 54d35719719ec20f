/*
 * Tests the rules the scan uses to judge what it finds. They cover which hosts lines get flagged,
 * how the elevated rewrite comments a hosts line out and puts it back byte for byte, the stable
 * hash that ids rest on, how autorun commands and startup files are scored, and how proxy settings
 * are read and rated. Each test calls static helpers directly with literal input, so the real
 * hosts file and registry are never touched. Only the rewrite and autorun tests write files, in
 * temp locations that their finally blocks remove.
 */
using System.Text;
using Belrivel.Core;
using Belrivel.Scan;
using Belrivel.Scan.Checks;

namespace Belrivel.Tests.Scan;

public class ScanRuleTests
{
    [Fact]
    public void Hosts_line_is_flagged_only_for_a_sensitive_name_sent_to_another_server()
    {
        Assert.Equal("www.onlinesbi.sbi", HostsLine.FlaggedHost("  203.0.113.7   www.onlinesbi.sbi  # note"));
        Assert.Null(HostsLine.FlaggedHost("127.0.0.1 www.paypal.com"));
        Assert.Null(HostsLine.FlaggedHost("0.0.0.0 www.paypal.com"));
        Assert.Null(HostsLine.FlaggedHost("203.0.113.7 example.org"));
        Assert.Null(HostsLine.FlaggedHost("# 203.0.113.7 www.paypal.com"));
        Assert.Null(HostsLine.FlaggedHost("203.0.113.7 www.paypal.com\n127.0.0.1 x"));
        Assert.False(HostsLine.Matches("203.0.113.7 www.paypal.com", "abc"));
    }

    [Fact]
    public void Elevated_hosts_rewrite_comments_the_line_out_and_restores_the_file_byte_for_byte()
    {
        const string bad = "203.0.113.7 www.onlinesbi.sbi  # x";
        // The text mixes CRLF and LF endings and holds a non-ASCII character written as Latin-1.
        // The flagged line appears three times: ending in LF, inside the shield markers, and as
        // the last line with no newline.
        var text = "# hosts caf\u00e9\r\n127.0.0.1 localhost\r\n" + bad + "\n"
                   + "# >>> Belrivel Web Shield\r\n" + bad + "\r\n# <<< Belrivel Web Shield\r\n" + bad;
        var original = Encoding.Latin1.GetBytes(text);
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, original);
            var hash = HostsLine.Hash(bad);

            Assert.Equal(0, ScanActions.RewriteHostsLine(path, hash, disable: true));
            // In the expected text, the LF-ended copy and the final unterminated copy gain the
            // prefix, while the copy between the markers stays as it is. The second Replace
            // anchors on the end marker so it only reaches the last line.
            var expected = text.Replace(bad + "\n", HostsLine.DisabledPrefix + bad + "\n")
                               .Replace("# <<< Belrivel Web Shield\r\n" + bad, "# <<< Belrivel Web Shield\r\n" + HostsLine.DisabledPrefix + bad);
            Assert.Equal(Encoding.Latin1.GetBytes(expected), File.ReadAllBytes(path));
            Assert.Equal((false, true), ScanActions.HostsState(path, hash));

            Assert.Equal(0, ScanActions.RewriteHostsLine(path, hash, disable: false));
            // Restoring removes just the added prefix, so the Latin-1 character and every original
            // line ending come back unchanged.
            Assert.Equal(original, File.ReadAllBytes(path));
            Assert.Equal((true, false), ScanActions.HostsState(path, hash));

            // Refused: a malformed hash, a line that isn't there, a line the scan doesn't flag.
            Assert.Equal(2, ScanActions.RewriteHostsLine(path, "not-a-hash", disable: true));
            // Exit code 3 is for a well-formed hash that matches no line. Exit code 5 is for a
            // line that is present but rejected by the flagging rule: localhost on loopback.
            Assert.Equal(3, ScanActions.RewriteHostsLine(path, HostsLine.Hash("10.0.0.1 nothere"), disable: true));
            Assert.Equal(5, ScanActions.RewriteHostsLine(path, HostsLine.Hash("127.0.0.1 localhost"), disable: true));
            // None of the three refused calls changed a byte of the file.
            Assert.Equal(original, File.ReadAllBytes(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Stable_hash_is_the_same_in_every_run()
    {
        // The literal pins the exact output, so an id derived from a path or key comes out the
        // same across processes and matches ids already saved to disk.
        Assert.Equal("ba7816bf8f01cfea", PathUtil.StableHash("abc"));
        Assert.Equal(PathUtil.StableHash("run:HKCU\\x"), PathUtil.StableHash("run:HKCU\\x"));
        Assert.NotEqual(PathUtil.StableHash("a"), PathUtil.StableHash("b"));
    }

    [Fact]
    public void Autorun_assessment_scores_hosts_hidden_commands_missing_files_and_scripts()
    {
        // The rating rests on the switches and the host program, not on the payload. Both signals
        // are reported and the result is High.
        var enc = AutorunCheck.AssessRunCommand("powershell.exe -NoProfile -WindowStyle Hidden -EncodedCommand SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQA");
        Assert.Equal(Severity.High, enc.Severity);
        Assert.Contains("runs through powershell.exe", enc.Signals);
        Assert.Contains("hidden, encoded or download command", enc.Signals);

        // The quoted path with spaces is split from its arguments. That file doesn't exist on the
        // test machine, so it is reported missing, rated only Low.
        var missing = AutorunCheck.AssessRunCommand("\"C:\\Program Files\\Vendor\\app.exe\" --tray");
        Assert.Equal((Severity.Low, true, "C:\\Program Files\\Vendor\\app.exe"), (missing.Severity, missing.Missing, missing.Target));

        // For a script host, Target is the script after the host's own switch rather than
        // wscript.exe, and with nothing else odd the result stays Low.
        var hosted = AutorunCheck.AssessRunCommand("wscript.exe //B \"C:\\Users\\bob\\AppData\\Roaming\\x\\run.vbs\"");
        Assert.Equal("C:\\Users\\bob\\AppData\\Roaming\\x\\run.vbs", hosted.Target);
        Assert.Equal(Severity.Low, hosted.Severity);

        // Arguments are judged alone: a minimized start plus a hidden window gives Medium, and a
        // harmless switch gives null rather than a low rating.
        Assert.Equal(Severity.Medium, AutorunCheck.AssessArgsOnly("/c start /min cmd -w hidden").Severity);
        Assert.Null(AutorunCheck.AssessArgsOnly("--minimized").Severity);

        // Download-and-run text counts as suspicious, but an execution-policy bypass that runs a
        // local script file does not.
        Assert.True(PathUtil.HasSuspiciousArgs("-c \"IEX (New-Object Net.WebClient).DownloadString('http://x/a')\""));
        Assert.False(PathUtil.HasSuspiciousArgs("-ExecutionPolicy Bypass -File C:\\Tools\\backup.ps1"));
        Assert.False(PathUtil.HasSuspiciousArgs("--background"));

        // A script run straight from the Startup folder, sitting in Temp: script 1, user folder 1, Temp 1.
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var vbs = Path.Combine(dir.FullName, "run.vbs");
            File.WriteAllText(vbs, "x");
            var direct = AutorunCheck.AssessStartupFile(vbs);
            Assert.Equal(Severity.High, direct.Severity);
            Assert.Equal(["a script, not a program", "runs from the Temp folder"], direct.Signals);

            // An unquoted program path with spaces ends where an existing file does.
            var exe = Path.Combine(dir.FullName, "My App", "app.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            File.WriteAllText(exe, "x");
            // The exe sits under "My App", so a plain split at the first space would be wrong.
            Assert.Equal((exe, "--tray now"), PathUtil.SplitCommand(exe + " --tray now"));
            // exe[..^4] drops ".exe", yet the split still returns the full exe path, so the
            // existing file is found with the extension added.
            Assert.Equal((exe, "-x"), PathUtil.SplitCommand(exe[..^4] + " -x"));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void Proxy_rules_read_endpoints_judge_setup_scripts_and_rate_managed_proxies()
    {
        // Scheme prefixes before "=" are dropped, bracketed IPv6 loses its brackets, and an entry
        // with no port gets 80.
        Assert.Equal([("127.0.0.1", 8888), ("::1", 8443), ("proxy.corp.example", 80)],
            ProxyRisk.Endpoints("http=127.0.0.1:8888;https=[::1]:8443;proxy.corp.example"));
        // Any 127.x address counts as loopback, not only 127.0.0.1.
        Assert.True(ProxyRisk.IsLoopback("localhost") && ProxyRisk.IsLoopback("::1") && ProxyRisk.IsLoopback("127.0.0.2"));
        Assert.False(ProxyRisk.IsLoopback("10.1.2.3"));

        // PacRisk returns a reason for a risky setup-script address and null for an acceptable
        // one, and an address it cannot parse is treated as risky.
        Assert.Contains("bare internet address", ProxyRisk.PacRisk("http://198.51.100.4/p.pac"));
        Assert.Contains("file on this PC", ProxyRisk.PacRisk("file:///C:/x/proxy.pac"));
        Assert.Contains("unusual address", ProxyRisk.PacRisk("ftp://host/p.pac"));
        Assert.NotNull(ProxyRisk.PacRisk("not an address"));
        // A named host passes, and so does a private-range address such as 192.168.1.10.
        Assert.Null(ProxyRisk.PacRisk("http://wpad.corp.example/wpad.dat"));
        Assert.Null(ProxyRisk.PacRisk("http://192.168.1.10/proxy.pac"));

        // A managed proxy that isn't suspicious is Info either way, and when it is suspicious,
        // being joined lowers High to Medium.
        Assert.Equal(Severity.Info, ProxyRisk.ManagedSeverity(joined: true, suspicious: false));
        Assert.Equal(Severity.Info, ProxyRisk.ManagedSeverity(joined: false, suspicious: false));
        Assert.Equal(Severity.Medium, ProxyRisk.ManagedSeverity(joined: true, suspicious: true));
        Assert.Equal(Severity.High, ProxyRisk.ManagedSeverity(joined: false, suspicious: true));
    }
}
