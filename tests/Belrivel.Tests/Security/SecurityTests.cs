/*
 * Tests how security probe results become protection items and a protection score. Rules reaches
 * the private PsChecks by reflection and feeds it hand-written JSON in the merged probe shape, so
 * each rule is exercised without running PowerShell. ProtectionScore then turns the items into a
 * score and a next fix. Other tests run the full SecurityState check and the elevated security fix
 * and undo dispatch with bad arguments.
 */
using BindingFlags = System.Reflection.BindingFlags;
using System.Text.Json.Nodes;
using Belrivel.Core;
using Belrivel.Security;

namespace Belrivel.Tests.Security;

public class SecurityTests
{
    // The rules that read the PowerShell probes' merged JSON (Checks.PsChecks).
    private static List<ProtectionItem> Rules(string json) =>
        ((IEnumerable<ProtectionItem>)typeof(Module).Assembly.GetType("Belrivel.Security.Checks")!
            .GetMethod("PsChecks", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [JsonNode.Parse(json)])!).ToList();

    /// <summary>
    /// Uses round-trip UTC timestamps relative to now, so age-based rules see the same age whenever
    /// the test runs.
    /// </summary>
    private static string Iso(int daysAgo) => DateTime.UtcNow.AddDays(-daysAgo).ToString("o");

    [Fact]
    public void Good_probe_marks_every_item_protected_on_the_page_and_in_the_score()
    {
        // Every field is in its healthy form: signatures a day old, updates installed 3 days ago,
        // a firewall entry, the BitLocker flag set, and the guest account disabled. Each yields
        // one item, in the order asserted below.
        var items = Rules($$$"""
            {"mp":{"rtp":true,"av":true,"mode":"Normal","tamper":true,"sigAge":1,"sigUpd":"{{{Iso(1)}}}"},
             "pref":{"pua":1,"cfa":1},"fw":[{"name":"Acme Firewall","state":4096}],
             "wu":{"install":"{{{Iso(3)}}}"},"bl":1,"guest":{"name":"Guest","disabled":true}}
            """);
        Assert.Equal(["sec.av", "sec.av.sig", "sec.av.tamper", "sec.av.pua", "sec.cfa", "sec.fw", "sec.wu", "sec.bitlocker", "sec.guest"],
            items.Select(i => i.Id));
        // SecurityPage lists `== Severity.Ok` as protected and `!IsOk` as needing attention.
        Assert.All(items, i => Assert.True(i.Severity == Severity.Ok && i.IsOk));
        // All-Ok items give the full 100, and NextFix finds nothing to suggest.
        Assert.Equal(100, ProtectionScore.Compute(items));
        Assert.Null(ProtectionScore.NextFix(items));
    }

    [Fact]
    public void Bad_probe_gives_findings_with_their_severities_and_caps_the_score()
    {
        // Real-time protection is off with an empty antivirus list, updates are 90 days old, and
        // the guest account is enabled.
        var items = Rules($$$"""
            {"mp":{"rtp":false,"av":true,"mode":"Normal"},"av":[],"fw":[{"name":"Acme Firewall","state":4096}],
             "wu":{"install":"{{{Iso(90)}}}"},"guest":{"name":"Guest","disabled":false}}
            """).ToDictionary(i => i.Id);
        // The Critical AV item carries a Fix and is the one NextFix picks over the High and Medium
        // items.
        Assert.Equal(Severity.Critical, items["sec.av"].Severity);
        Assert.NotNull(items["sec.av"].Fix);
        Assert.Equal(Severity.High, items["sec.wu"].Severity);
        Assert.Equal(Severity.Medium, items["sec.guest"].Severity);
        Assert.False(items.ContainsKey("sec.av.tamper"));   // only judged while Defender covers the PC
        Assert.True(ProtectionScore.Compute(items.Values) <= 49);
        Assert.Equal("sec.av", ProtectionScore.NextFix(items.Values)!.Id);
    }

    [Fact]
    public void Failed_probes_read_as_unknown_and_neither_earn_nor_cost_points()
    {
        // Each failure flag makes its rule report Info instead of judging. The firewall item is
        // left out because its outcome isn't asserted here.
        var items = Rules("""{"defFailed":true,"scFailed":true,"wuFailed":true,"miscFailed":true,"blErr":"x"}""");
        var unknown = items.Where(i => i.Id != "sec.fw").ToList();
        Assert.Equal(["sec.av", "sec.wu", "sec.bitlocker", "sec.guest"], unknown.Select(i => i.Id));
        Assert.All(unknown, i => Assert.Equal(Severity.Info, i.Severity));
        Assert.Equal(100, ProtectionScore.Compute(unknown));

        // A missing Windows Update date is not a finding either.
        Assert.Equal(Severity.Info, Rules("""{"wu":{}}""").Single(i => i.Id == "sec.wu").Severity);
    }

    [Fact]
    public async Task Check_run_where_nothing_can_be_probed_gives_every_check_as_unknown()
    {
        // Runs the real probes, so the outcome depends on the host, and Last must be the very list
        // returned.
        var items = await SecurityState.RunAsync(CancellationToken.None);
        Assert.Same(items, SecurityState.Last);
        // Each check is listed, in order; where every probe and registry read fails, as unknown.
        Assert.Equal(["sec.av", "sec.fw", "sec.wu", "sec.bitlocker", "sec.guest", "sec.wu.reboot", "sec.uac", "sec.smartscreen",
            "sec.secureboot", "sec.rdp", "sec.ra", "sec.smb1", "sec.autoplay", "sec.signin", "sec.admin", "sec.hvci"], items.Select(i => i.Id));
        if (!OperatingSystem.IsWindows())   // off Windows nothing can be probed
            Assert.All(items, i => Assert.True(i.Severity == Severity.Info && i.Advice != null, i.Id));
    }

    [Fact]
    public void Elevated_fix_and_undo_refuse_bad_arguments_with_exit_code_2()
    {
        // Registers the module's elevated handlers so TryDispatch can route security.fix and
        // security.undo.
        Module.RegisterElevated();
        // A well-formed key, used so that each refusal below comes from the id or the argument
        // count rather than the key's form.
        const string key = "0123456789abcdef0123456789abcdef";
        Assert.Equal(2, Elevation.TryDispatch(["--elevated", "security.fix", "format_disk"]));
        Assert.Equal(2, Elevation.TryDispatch(["--elevated", "security.fix", "firewall"]));            // reversible: key needed
        Assert.Equal(2, Elevation.TryDispatch(["--elevated", "security.fix", "firewall", "..\\x"]));   // not a plain key
        Assert.Equal(2, Elevation.TryDispatch(["--elevated", "security.fix", "sigupdate", key]));     // not reversible: no key
        // Undo refuses an id that isn't reversible even with a good key, and refuses a reversible
        // id whose key is malformed.
        Assert.Equal(2, Elevation.TryDispatch(["--elevated", "security.undo", "sigupdate", key]));
        Assert.Equal(2, Elevation.TryDispatch(["--elevated", "security.undo", "firewall", "ABC"]));
    }
}
