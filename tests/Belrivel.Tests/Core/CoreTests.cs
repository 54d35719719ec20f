using Belrivel.Core;

namespace Belrivel.Tests.Core;

public class CoreTests
{
    [Fact]
    public void Settings_store_round_trips_values_and_reports_the_changed_key()
    {
        var key = "test." + Guid.NewGuid().ToString("N");
        string? changed = null;
        EventHandler<string> onChanged = (_, k) => changed = k;
        Settings.Changed += onChanged;
        try
        {
            Assert.Equal(7, Settings.Get(key, 7));
            Settings.Set(key, 42);
            Assert.Equal(42, Settings.Get(key, 0));
            Assert.Equal(key, changed);
            Assert.Contains(key, File.ReadAllText(Path.Combine(AppPaths.Data, "settings.json")));
        }
        finally { Settings.Changed -= onChanged; }
    }

    [Fact]
    public async Task Change_journal_records_and_undoes_locally_once()
    {
        var dir = Directory.CreateTempSubdirectory();
        SystemChanges.FilePathOverride = Path.Combine(dir.FullName, "changes.json");
        SystemChanges.IsElevatedOverride = false;
        SystemChanges.ResetForTests();
        try
        {
            string[]? got = null;
            SystemChanges.RegisterLocalUndo("test.undo", a => { got = a; return Task.FromResult(true); });
            var row = SystemChanges.Record("test", "Changed a thing", "detail", "test.undo", ["a", "b"], false);
            var plain = SystemChanges.Record("test", "No undo", "detail", null, [], false);

            Assert.Equal([plain.Id, row.Id], SystemChanges.All().Select(c => c.Id).OrderBy(id => id == row.Id));
            Assert.False(await SystemChanges.UndoAsync(plain.Id));
            Assert.True(await SystemChanges.UndoAsync(row.Id));
            Assert.Equal(["a", "b"], got);
            got = null;
            Assert.True(await SystemChanges.UndoAsync(row.Id));   // already undone: not run again
            Assert.Null(got);

            SystemChanges.ResetForTests();                          // read back from the file
            Assert.True(SystemChanges.All().Single(c => c.Id == row.Id).Undone);
        }
        finally
        {
            SystemChanges.FilePathOverride = null;
            SystemChanges.IsElevatedOverride = null;
            SystemChanges.ResetForTests();
        }
    }

    [Fact]
    public void Elevated_dispatch_gives_0_1_2_and_ignores_a_normal_start()
    {
        Elevation.Register("test.ok", a => a.Length == 1 && a[0] == "x" ? 0 : 9);
        Elevation.Register("test.throws", _ => throw new InvalidOperationException());
        Assert.Null(Elevation.TryDispatch(["--open", "scan"]));
        Assert.Equal(0, Elevation.TryDispatch(["--elevated", "test.ok", "x"]));
        Assert.Equal(1, Elevation.TryDispatch(["--elevated", "test.throws"]));
        Assert.Equal(2, Elevation.TryDispatch(["--elevated", "test.missing"]));
        Assert.Throws<ArgumentException>(() => Elevation.Register("core.undo_batch", _ => 0));
    }

    [Fact]
    public void Score_weighs_ok_items_skips_info_and_caps_on_red_items()
    {
        ProtectionItem I(string id, Severity s, int w = 10) => new(id, id, "", s, w);
        Assert.Equal(100, ProtectionScore.Compute([]));
        Assert.Equal(75, ProtectionScore.Compute([I("a", Severity.Good, 10), I("b", Severity.Protected, 20), I("c", Severity.Low, 10), I("i", Severity.Info, 50)]));
        Assert.Equal(79, ProtectionScore.Compute([I("a", Severity.None, 90), I("b", Severity.High, 1)]));
        Assert.Equal(49, ProtectionScore.Compute([I("a", Severity.None, 90), I("b", Severity.Critical, 1)]));
        Assert.Equal("c", ProtectionScore.NextFix([I("a", Severity.Medium, 30), I("c", Severity.High, 5), I("i", Severity.Info)])!.Id);

        // The order the score, the pages and the threat rules rest on.
        Assert.True(Severity.Info < Severity.Ok && Severity.Ok < Severity.Low && Severity.Low < Severity.Medium);
        Assert.True(Severity.Concern < Severity.Attention && Severity.Attention < Severity.Warn && Severity.Caution < Severity.Risky);
        Assert.True(Severity.Medium < Severity.High && Severity.High < Severity.Critical);
        Assert.True(new ProtectionItem("i", "i", "", Severity.Info).IsOk && new ProtectionItem("d", "d", "", default).IsOk);
        Assert.False(new ProtectionItem("n", "n", "", Severity.Notice).IsOk);
    }

    [Fact]
    public void Admin_store_takes_plain_file_names_only()
    {
        Assert.True(AdminBackup.IsSafeName("dns-backup_1.json"));
        foreach (var bad in new[] { "", "..", "a\\b" })
            Assert.False(AdminBackup.IsSafeName(bad), bad);
    }

    [Fact]
    public void Remote_tools_are_found_by_process_name_in_any_case()
    {
        var found = RemoteTools.RunningIn(new HashSet<string>(["explorer", "AnyDesk", "tv_x64"], StringComparer.OrdinalIgnoreCase));
        Assert.Equal(["AnyDesk", "TeamViewer"], found.Select(t => t.Name).OrderBy(n => n));
        Assert.Empty(RemoteTools.RunningIn(new HashSet<string>(["explorer", "chrome"])));
    }

    [Fact]
    public async Task Feed_cache_serves_a_fresh_copy_and_falls_back_to_a_stale_one()
    {
        var file = "test-" + Guid.NewGuid().ToString("N") + ".json";
        var path = Path.Combine(AppPaths.Cache, file);
        File.WriteAllText(path, """{"v":1}""");
        try
        {
            Assert.Equal(1, (int)(await FeedClient.GetJsonAsync(file, TimeSpan.FromHours(1), CancellationToken.None))!["v"]!);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-2));
            // Stale: the feed host is not reachable here, so the old copy is served.
            Assert.Equal("""{"v":1}""", System.Text.Encoding.UTF8.GetString(
                (await FeedClient.GetBytesAsync(file, TimeSpan.FromHours(1), CancellationToken.None))!));
            Assert.Null(await FeedClient.GetBytesAsync("missing-" + file, TimeSpan.FromHours(1), CancellationToken.None));
        }
        finally { File.Delete(path); }
    }
}
