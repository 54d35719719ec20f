/*
 * Checks the registry backup format and two boost rules. A snapshot that is encoded and then
 * decoded must match exactly, down to a raw multi-string value and nested sub-keys, while any
 * damaged encoding decodes to null. Name matching for browsers and call apps, and the fixed list
 * of cleanup categories that need no administrator, are pinned as well.
 */
using System.Text;
using Belrivel.Boost;

namespace Belrivel.Tests.Boost;

public class BoostRuleTests
{
    /// <summary>
    /// The sample has a string, a DWORD, a raw type-7 (multi-string) value holding "a" and "b" in
    /// UTF-16 with a double null at the end, and a sub-key two levels deep, so the round trip
    /// covers each kind.
    /// </summary>
    private static RegSnapshot Sample() => new()
    {
        Hive = "HKCU",
        KeyPath = @"Software\Policies\Google\Chrome",
        Values = [RegBackup.Sz("HomepageLocation", "https://example.test"), RegBackup.Dword("HomepageIsNewTabPage", 0),
                  new RegValue("RestoreOnStartupURLs", 7, Encoding.Unicode.GetBytes("a\0b\0\0"))],
        SubKeys = [new RegTree { Name = "RestoreOnStartupURLs", Values = [RegBackup.Sz("1", "https://x.test", expand: true)],
                                 SubKeys = [new RegTree { Name = "deep" }] }],
    };

    [Fact]
    public void Registry_backup_round_trips_exactly_and_a_damaged_backup_is_refused()
    {
        var snap = Sample();
        var back = RegBackup.Decode(RegBackup.Encode(snap));
        Assert.NotNull(back);
        Assert.True(RegBackup.SameContent(snap, back));
        // The raw type number and bytes must survive unchanged, not just compare equal through
        // SameContent.
        Assert.Equal(7u, back.Values[2].Type);
        Assert.Equal(snap.Values[2].Data, back.Values[2].Data);
        Assert.False(back.IsEmpty);
        // A snapshot with neither values nor sub-keys counts as empty.
        Assert.True(new RegSnapshot { Hive = "HKCU", KeyPath = "x" }.IsEmpty);
        var changed = Sample();
        changed.Values[1] = RegBackup.Dword("HomepageIsNewTabPage", 1);
        Assert.False(RegBackup.SameContent(snap, changed));

        var json = Encoding.UTF8.GetString(RegBackup.Encode(snap));
        // Each variant changes one thing in an otherwise valid encoding.
        string[] damaged =
        [
            json[..(json.Length / 2)],                                     // cut short
            json.Replace("\"HKCU\"", "\"HKCR\""),                          // another hive
            json.Replace(@"Google\\Chrome", @"Google\\..\\Chrome"),        // steps out of the key
            json.Replace("\"V\":1", "\"V\":2"),                            // another version
            json.Replace("\"Type\":7", "\"Type\":12"),                     // no such registry type
            json.Replace("\"Name\":\"deep\"", "\"Name\":\"a\\\\b\""),      // a sub-key name with a separator
            json.Replace("\"SubKeys\":[{", "\"SubKeys\":null,\"X\":[{"),   // sub-key list missing
        ];
        foreach (var d in damaged)
        {
            // This proves each Replace actually hit its text, so every case really tests a change.
            Assert.NotEqual(json, d);
            Assert.Null(RegBackup.Decode(Encoding.UTF8.GetBytes(d)));
        }
        // Empty input decodes to null as well.
        Assert.Null(RegBackup.Decode([]));
    }

    [Fact]
    public void Boosts_spare_browsers_and_call_apps_and_automatic_cleanup_needs_no_administrator()
    {
        // Matching ignores surrounding spaces, letter case and the .exe extension; another
        // extension does not match.
        Assert.True(ProtectedApps.IsCallOrBrowser(" Zoom.EXE "));
        Assert.True(ProtectedApps.IsCallOrBrowser("msedgewebview2"));
        Assert.False(ProtectedApps.IsCallOrBrowser("Zoom.bat"));
        Assert.False(ProtectedApps.IsCallOrBrowser("notepad"));

        // The assertion compares in order, so the order of the ids is part of what is checked.
        Assert.Equal(["user_temp", "browser_cache", "thumbnails", "shader_cache"], AutoCleanup.SafeIds);
    }
}
