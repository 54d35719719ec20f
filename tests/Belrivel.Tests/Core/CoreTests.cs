/*
 * Tests the shared core services: the settings store, the change journal with its local and
 * elevated undo paths, elevated-task dispatch, the protection score and hub, notifications, backup
 * file names, remote-tool detection and the feed cache. The journal tests run inside
 * InTempJournal, so each starts from an empty journal file and leaves the overrides cleared. Tests
 * that attach to a static event detach in finally and filter by their own key or title.
 */
using Belrivel.Core;

namespace Belrivel.Tests.Core;

public class CoreTests
{
    [Fact]
    public void Settings_store_round_trips_values_and_reports_the_changed_key()
    {
        const string key = "test.core.settings";
        string? changed = null;
        EventHandler<string> onChanged = (_, k) => { if (k == key) changed = k; };   // other tests set keys meanwhile
        Settings.Changed += onChanged;
        try
        {
            // Get returns the default until a value is set. Set writes to settings.json under
            // AppPaths.Data and raises Changed with the key.
            Assert.Equal(7, Settings.Get(key, 7));
            Settings.Set(key, 42);
            Assert.Equal(42, Settings.Get(key, 0));
            Assert.Equal(key, changed);
            Assert.Contains(key, File.ReadAllText(Path.Combine(AppPaths.Data, "settings.json")));
        }
        finally
        {
            Settings.Changed -= onChanged;
            // Setting null is the cleanup step, so the key does not outlive the test.
            Settings.Set<int?>(key, null);
        }
    }

    /// <summary>Runs <paramref name="body"/> on a change journal in a temp folder, as the interactive app.</summary>
    private static async Task InTempJournal(Func<Task> body)
    {
        var dir = Directory.CreateTempSubdirectory();
        SystemChanges.FilePathOverride = Path.Combine(dir.FullName, "changes.json");
        SystemChanges.IsElevatedOverride = false;
        // The reset comes after the overrides, so the journal's next read uses the temp file and
        // no rows from another test are carried over.
        SystemChanges.ResetForTests();
        try { await body(); }
        finally
        {
            // Every override is cleared before the final reset, including the elevated runner a
            // test may have set.
            SystemChanges.FilePathOverride = null;
            SystemChanges.IsElevatedOverride = null;
            SystemChanges.ElevatedRunnerOverride = null;
            SystemChanges.ResetForTests();
            dir.Delete(true);
        }
    }

    [Fact]
    public Task Change_journal_records_and_undoes_locally_once() => InTempJournal(async () =>
    {
        string[]? got = null;
        // The undo id passed to Record selects this handler, and the record's argument array is
        // what the handler receives.
        SystemChanges.RegisterLocalUndo("test.undo", a => { got = a; return Task.FromResult(true); });
        var row = SystemChanges.Record("test", "Changed a thing", "detail", "test.undo", ["a", "b"], false);
        var plain = SystemChanges.Record("test", "No undo", "detail", null, [], false);

        // Ordering by id == row.Id only moves row last, so the check holds whatever order All
        // returns.
        Assert.Equal([plain.Id, row.Id], SystemChanges.All().Select(c => c.Id).OrderBy(id => id == row.Id));
        // A row recorded with a null undo id cannot be undone, so UndoAsync returns false.
        Assert.False(await SystemChanges.UndoAsync(plain.Id));
        Assert.True(await SystemChanges.UndoAsync(row.Id));
        Assert.Equal(["a", "b"], got);
        got = null;
        Assert.True(await SystemChanges.UndoAsync(row.Id));   // already undone: not run again
        Assert.Null(got);

        SystemChanges.ResetForTests();                          // read back from the file
        // The Undone flag survives a reload from the file.
        Assert.True(SystemChanges.All().Single(c => c.Id == row.Id).Undone);

        // A ledger that cannot be read at the first read stays as it is; the new row is not written over it.
        var cut = File.ReadAllText(SystemChanges.FilePathOverride!)[..^1];
        File.WriteAllText(SystemChanges.FilePathOverride!, cut);
        SystemChanges.ResetForTests();
        SystemChanges.Record("test", "Later", "", null, [], false);
        Assert.Equal(cut, File.ReadAllText(SystemChanges.FilePathOverride!));
    });

    [Fact]
    public Task Undo_all_sends_the_admin_rows_to_one_elevated_batch_and_marks_what_it_reversed() => InTempJournal(async () =>
    {
        var reversed = new List<string>();
        // The handler returns 1 for stuck and 0 otherwise, so two of the three undos succeed.
        Elevation.RegisterUndo("test.undo.admin", a => { if (a[0] == "stuck") return 1; reversed.Add(a[0]); return 0; });
        var started = new List<string>();
        // The elevated copy is the program started as "--elevated <task> <args>": Program.Main answers it with TryDispatch.
        SystemChanges.ElevatedRunnerOverride = (task, args) =>
        {
            // The runner records each task id and passes the same arguments to TryDispatch in this
            // process, using 2 when no handler claims them.
            started.Add(task);
            return Task.FromResult(Elevation.TryDispatch(["--elevated", task, .. args]) ?? 2);
        };
        // All three rows are recorded with true as the last argument, which routes their undo
        // through the elevated runner.
        var rows = new[] { "first", "stuck", "last" }.Select(a => SystemChanges.Record("test", a, "", "test.undo.admin", [a], true)).ToList();

        // (2, 1) is two reversed and one failed, and the runner is started only once for all three
        // rows.
        Assert.Equal((2, 1), await SystemChanges.UndoAllAsync());
        Assert.Equal([SystemChanges.UndoBatchTaskId], started);
        // Newest-first order visits last, stuck, first, and stuck fails, so it is missing from the
        // list.
        Assert.Equal(["last", "first"], reversed);                // newest first
        // The failed middle row is not marked Undone.
        Assert.Equal([true, false, true], rows.Select(r => SystemChanges.All().Single(c => c.Id == r.Id).Undone));
    });

    [Fact]
    public void Elevated_dispatch_gives_0_1_2_and_ignores_a_normal_start()
    {
        // This handler returns 0 only for the single argument x, and 9 otherwise.
        Elevation.Register("test.ok", a => a.Length == 1 && a[0] == "x" ? 0 : 9);
        Elevation.Register("test.throws", _ => throw new InvalidOperationException());
        Assert.Null(Elevation.TryDispatch(["--open", "scan"]));
        // The 0 is the handler's own result, 1 comes from a handler that throws, and 2 from an
        // unknown task id.
        Assert.Equal(0, Elevation.TryDispatch(["--elevated", "test.ok", "x"]));
        Assert.Equal(1, Elevation.TryDispatch(["--elevated", "test.throws"]));
        Assert.Equal(2, Elevation.TryDispatch(["--elevated", "test.missing"]));
        // The batch undo task id is reserved, so registering a handler under it throws.
        Assert.Throws<ArgumentException>(() => Elevation.Register("core.undo_batch", _ => 0));
    }

    [Fact]
    public void Score_weighs_ok_items_skips_info_and_caps_on_red_items()
    {
        // The weight defaults to 10 when not given.
        ProtectionItem I(string id, Severity s, int w = 10) => new(id, id, "", s, w);
        Assert.Equal(100, ProtectionScore.Compute([]));
        // The Info item is skipped, so the total is 10 + 20 + 10 = 40. The Good and Protected
        // items give 30 of it, and 30 / 40 = 75.
        Assert.Equal(75, ProtectionScore.Compute([I("a", Severity.Good, 10), I("b", Severity.Protected, 20), I("c", Severity.Low, 10), I("i", Severity.Info, 50)]));
        // Here 90 of 91 weight points are ok, yet one High item holds the score at 79 and one
        // Critical item at 49.
        Assert.Equal(79, ProtectionScore.Compute([I("a", Severity.None, 90), I("b", Severity.High, 1)]));
        Assert.Equal(49, ProtectionScore.Compute([I("a", Severity.None, 90), I("b", Severity.Critical, 1)]));
        // A High item of weight 5 beats a Medium item of weight 30, so severity ranks before
        // weight, and Info is never offered.
        Assert.Equal("c", ProtectionScore.NextFix([I("a", Severity.Medium, 30), I("c", Severity.High, 5), I("i", Severity.Info)])!.Id);

        // The order the score, the pages and the threat rules rest on.
        Assert.True(Severity.Info < Severity.Ok && Severity.Ok < Severity.Low && Severity.Low < Severity.Medium);
        Assert.True(Severity.Concern < Severity.Attention && Severity.Attention < Severity.Warn && Severity.Caution < Severity.Risky);
        Assert.True(Severity.Medium < Severity.High && Severity.High < Severity.Critical);
        // Info and the default value count as ok, and Notice does not.
        Assert.True(new ProtectionItem("i", "i", "", Severity.Info).IsOk && new ProtectionItem("d", "d", "", default).IsOk);
        Assert.False(new ProtectionItem("n", "n", "", Severity.Notice).IsOk);
    }

    [Fact]
    public void Publishing_a_check_raises_Updated_with_its_items_and_their_score()
    {
        // This is the same pair as the capped score case, so 49 is expected.
        IReadOnlyList<ProtectionItem> items = [new("a", "a", "", Severity.Good, 90), new("b", "b", "", Severity.Critical, 1)];
        (IReadOnlyList<ProtectionItem> Items, int Score)? seen = null;
        // The handler reads the hub's properties during the event, which shows Items and Score are
        // already set when Updated fires.
        EventHandler onUpdated = (_, _) => seen = (ProtectionHub.Items, ProtectionHub.Score);
        ProtectionHub.Updated += onUpdated;
        try { ProtectionHub.Publish(items); }
        finally { ProtectionHub.Updated -= onUpdated; }
        // Assert.Same shows that the hub holds the published list itself.
        Assert.Same(items, seen!.Value.Items);
        Assert.Equal(49, seen.Value.Score);
        Assert.NotNull(ProtectionHub.CheckedAt);
    }

    [Fact]
    public void A_notification_reaches_the_shell_with_its_kind_and_feature()
    {
        // A unique title lets the handler ignore notes that other tests raise at the same time.
        var title = "test " + Guid.NewGuid();
        Notify.Note? got = null;
        EventHandler<Notify.Note> onRaised = (_, n) => { if (n.Title == title) got = n; };
        Notify.Raised += onRaised;
        try { Notify.Show(NotifyKind.Threat, title, "body", "scan"); }
        finally { Notify.Raised -= onRaised; }
        Assert.Equal((NotifyKind.Threat, "body", "scan"), (got!.Kind, got.Body, got.FeatureId));
    }

    [Fact]
    public void Admin_store_takes_plain_file_names_only()
    {
        // A name with dots, dashes and underscores passes; empty, .. and a backslash fail.
        Assert.True(AdminBackup.IsSafeName("dns-backup_1.json"));
        foreach (var bad in new[] { "", "..", "a\\b" })
            Assert.False(AdminBackup.IsSafeName(bad), bad);
    }

    [Fact]
    public void Remote_tools_are_found_by_process_name_in_any_case()
    {
        // RunningIn maps process names to tool names, so tv_x64 is found under a tool name unlike
        // its own. A set with no tool processes gives nothing.
        var found = RemoteTools.RunningIn(new HashSet<string>(["explorer", "AnyDesk", "tv_x64"], StringComparer.OrdinalIgnoreCase));
        Assert.Equal(["AnyDesk", "TeamViewer"], found.Select(t => t.Name).OrderBy(n => n));
        Assert.Empty(RemoteTools.RunningIn(new HashSet<string>(["explorer", "chrome"])));
    }

    [Fact]
    public async Task Feed_cache_serves_a_fresh_copy_and_falls_back_to_a_stale_one()
    {
        // A random file name under AppPaths.Cache keeps this test apart from real feed files and
        // from other runs.
        var file = "test-" + Guid.NewGuid().ToString("N") + ".json";
        var path = Path.Combine(AppPaths.Cache, file);
        File.WriteAllText(path, """{"v":1}""");
        try
        {
            // With a one-hour maximum age, a copy just written is served from the cache.
            Assert.Equal(1, (int)(await FeedClient.GetJsonAsync(file, TimeSpan.FromHours(1), CancellationToken.None))!["v"]!);
            // Backdating the write time by two days puts the copy past the one-hour limit.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-2));
            // Stale: the feed host is not reachable here, so the old copy is served.
            Assert.Equal("""{"v":1}""", System.Text.Encoding.UTF8.GetString(
                (await FeedClient.GetBytesAsync(file, TimeSpan.FromHours(1), CancellationToken.None))!));
            // With no cached copy to fall back on, the result is null.
            Assert.Null(await FeedClient.GetBytesAsync("missing-" + file, TimeSpan.FromHours(1), CancellationToken.None));
        }
        finally { File.Delete(path); }
    }
}
