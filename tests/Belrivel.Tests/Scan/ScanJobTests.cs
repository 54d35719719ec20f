using System.Diagnostics;
using System.Runtime.Loader;
using Belrivel.Core;
using Belrivel.Scan;
using Belrivel.Scan.Checks;

namespace Belrivel.Tests.Scan;

// These share the real scan folder under AppPaths (allow list, last result, disabled items, signature cache), settings.json,
// the hosts file the scan reads and static services, so they run one at a time, apart from all other tests.
[Collection("Scan store")]
public class ScanJobTests
{
    private sealed class Collect : IProgress<ScanProgress>
    {
        public readonly List<ScanProgress> Seen = new();
        public void Report(ScanProgress p) { lock (Seen) Seen.Add(p); }
    }

    private const string Hijack = "203.0.113.7 www.onlinesbi.sbi";

    private sealed class Undo(Action undo) : IDisposable { public void Dispose() => undo(); }

    /// <summary>Puts the file back as it was (or removes it) when disposed.</summary>
    private static Undo Keep(string path)
    {
        var before = File.Exists(path) ? File.ReadAllBytes(path) : null;
        return new(() => { if (before is null) File.Delete(path); else File.WriteAllBytes(path, before); });
    }

    /// <summary>The hosts file the scan and its elevated helper read: System32\drivers\etc\hosts, which is
    /// drivers/etc/hosts under the working folder here, where Environment.SystemDirectory is "".</summary>
    private static Undo Hosts(string text)
    {
        var path = Path.GetFullPath(BrowserCheck.HostsPath);
        var drivers = Path.GetDirectoryName(Path.GetDirectoryName(path))!;
        var made = !Directory.Exists(drivers);
        var keep = Keep(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return new(() => { keep.Dispose(); if (made) Directory.Delete(drivers, true); });
    }

    /// <summary>A scan stores its signature verdicts, and through ScanService its result and time: all are put back.</summary>
    private static Undo KeepScanState()
    {
        Undo[] files = [Keep(Path.Combine(ScanStore.Dir, "sigcache.json")), Keep(Path.Combine(ScanStore.Dir, "last_scan.json")),
            Keep(Path.Combine(AppPaths.Data, "settings.json"))];
        return new(() => { foreach (var f in files) f.Dispose(); });
    }

    [Fact]
    public async Task Scan_through_the_engine_finds_remote_tools_hosts_hijacks_and_extensions_and_ends_at_100_percent()
    {
        // A copy of sleep named like AnyDesk is a running remote-access app as far as RemoteTools can tell.
        var dir = Directory.CreateTempSubdirectory();
        var fake = Path.Combine(dir.FullName, "anydesk");
        File.Copy("/bin/sleep", fake);
        using var p = Process.Start(fake, "30");
        using var state = KeepScanState();
        // A hijack line, and one inside Web Shield's own block, which the scan leaves alone.
        using var hosts = Hosts($"127.0.0.1 localhost\n{Hijack}\n# >>> Belrivel Web Shield\n203.0.113.8 www.paypal.com\n# <<< Belrivel Web Shield\n");
        // A Chrome profile where the scan reads it (LocalAppData), with one developer-mode extension and one turned off.
        var userData = BrowserCheck.Browsers[0].UserData;
        var madeUserData = !Directory.Exists(userData);
        var profile = Directory.CreateDirectory(Path.Combine(userData, "Profile " + Guid.NewGuid().ToString("N")[..8]));
        File.WriteAllText(Path.Combine(profile.FullName, "Preferences"), """
            {"extensions": {"settings": {
              "abcdefghijklmnopabcdefghijklmnop": {"location": 4, "manifest": {"name": "Page Helper", "permissions": ["<all_urls>"]}},
              "ponmlkjihgfedcbaponmlkjihgfedcba": {"location": 1, "state": 0, "manifest": {"name": "Turned off"}}}}}
            """);
        try
        {
            var progress = new Collect();
            // No time for the file sweep: it would walk the machine's own home and temp folders (it has its own test below).
            var options = new ScanOptions { StartDefenderScan = false, ReadDefenderHistory = false, FileBudget = TimeSpan.Zero };
            var r = await ScanEngine.RunAsync(options, progress, CancellationToken.None);

            Assert.False(r.Cancelled);
            var remote = Assert.Single(r.Items, i => i.Id == "remote:anydesk");
            Assert.Equal(Severity.High, remote.Severity);
            Assert.True(remote.Actions.HasFlag(FindingActions.OpenAppsFeatures));
            var hijack = Assert.Single(r.Items, i => i.Kind == FindingKind.Hosts);
            Assert.Equal(("www.onlinesbi.sbi is redirected to another server", Severity.Critical, Hijack, HostsLine.Hash(Hijack)),
                (hijack.Title, hijack.Severity, hijack.Data["line"], hijack.Data["lineHash"]));
            var ext = Assert.Single(r.Items, i => i.Kind == FindingKind.Extension);
            Assert.Equal(("ext:chrome:abcdefghijklmnopabcdefghijklmnop", "Chrome extension \"Page Helper\"", Severity.High, 1),
                (ext.Id, ext.Title, ext.Severity, r.ExtensionsChecked));
            Assert.Contains("loaded in developer mode", ext.Detail);
            // The network step ran to its end (it finds no typed-in DNS here: the adapters' settings are in the registry).
            Assert.Contains(progress.Seen, s => s.Step == "Checking your network settings…");
            Assert.DoesNotContain(r.Notes, n => n.StartsWith("Checking your network") || n.StartsWith("Checking browsers"));
            Assert.Equal(r.Items.Count, r.Items.Select(i => i.Id.ToLowerInvariant()).Distinct().Count());
            Assert.Equal(r.Items.OrderByDescending(i => i.Severity).Select(i => i.Severity), r.Items.Select(i => i.Severity));
            Assert.Equal(new ScanProgress(100, 0, "Done"), progress.Seen[^1]);
            Assert.Equal(progress.Seen.Select(s => s.Percent).Order(), progress.Seen.Select(s => s.Percent));

            // A stopped scan still ends at 100% and says so.
            var stopped = new Collect();
            var c = await ScanEngine.RunAsync(options, stopped, new CancellationToken(true));
            Assert.True(c.Cancelled);
            Assert.Equal(new ScanProgress(100, 0, "Scan stopped"), stopped.Seen[^1]);
        }
        finally
        {
            p.Kill();
            p.WaitForExit();
            dir.Delete(true);
            Directory.Delete(madeUserData ? userData : profile.FullName, true);
        }
    }

    [Fact]
    public void Findings_merge_by_id_keeping_the_highest_severity_and_every_place()
    {
        var ctx = new ScanContext(new ScanOptions(), null, [1], CancellationToken.None);
        ctx.Add(new Finding { Id = "file:x", Severity = Severity.Medium, Title = "medium", Detail = "in Downloads" });
        ctx.Add(new Finding { Id = "FILE:X", Severity = Severity.High, Title = "high", Detail = "listed as startup" });
        ctx.Add(new Finding { Id = "file:x", Severity = Severity.Low, Title = "low", Detail = "in Downloads" });
        ctx.Add(new Finding { Id = "other", Severity = Severity.Critical, Title = "other" });

        var items = ctx.Snapshot();
        Assert.Equal(["other", "high"], items.Select(i => i.Title));
        Assert.Equal("listed as startup · in Downloads", items[1].Detail);
    }

    [Fact]
    public void Result_store_round_trips_and_mark_safe_clear_and_retention_work()
    {
        var last = Path.Combine(ScanStore.Dir, "last_scan.json");
        var allow = Path.Combine(ScanStore.Dir, "allow.json");
        var lastBefore = File.Exists(last) ? File.ReadAllBytes(last) : null;
        var allowBefore = ScanStore.Read<List<string>>(allow);
        try
        {
            var hosts = new Finding
            {
                Id = "hosts:" + Guid.NewGuid().ToString("N"), Kind = FindingKind.Hosts, Severity = Severity.Critical, Title = "hosts",
                Actions = FindingActions.Disable | FindingActions.MarkSafe, Data = { ["line"] = "1.2.3.4 bank" },
            };
            var gone = new Finding { Id = "file:gone", Kind = FindingKind.File, Severity = Severity.High, Path = "/nonexistent/gone.exe" };
            ScanStore.SaveLast(new ScanResult { StartedAt = new DateTime(2026, 1, 2, 3, 4, 5), FilesChecked = 3, Items = { hosts, gone }, Notes = { "a note" } });

            Assert.Contains("\"Kind\": \"Hosts\"", File.ReadAllText(last));
            var back = ScanStore.LoadLast()!;
            Assert.Equal((new DateTime(2026, 1, 2, 3, 4, 5), 3, 1, 1, "a note"), (back.StartedAt, back.FilesChecked, back.Critical, back.High, back.Notes[0]));
            var h = back.Items[0];
            Assert.Equal((FindingKind.Hosts, Severity.Critical, FindingActions.Disable | FindingActions.MarkSafe, "1.2.3.4 bank"),
                (h.Kind, h.Severity, h.Actions, h.Data["line"]));

            // Retention: a file finding whose file is gone drops out.
            Assert.True(ScanService.Retally(back));
            Assert.Equal([hosts.Id], back.Items.Select(i => i.Id));

            // Mark safe: remembered (without regard to case), left out of later scans and dropped from stored results.
            ScanService.MarkSafe(hosts);
            Assert.True(ScanStore.IsAllowed(hosts.Id.ToUpperInvariant()));
            Assert.Contains(hosts.Id, File.ReadAllText(allow));
            var ctx = new ScanContext(new ScanOptions(), null, [1], CancellationToken.None);
            ctx.Add(hosts);
            Assert.Empty(ctx.Snapshot());
            Assert.True(ScanService.Retally(back));
            Assert.Empty(back.Items);

            ScanService.ClearResults();
            Assert.False(File.Exists(last));
            Assert.Null(ScanStore.LoadLast());
        }
        finally
        {
            ScanStore.ClearAllowed();
            if (allowBefore is null) File.Delete(allow);
            else foreach (var id in allowBefore) ScanStore.AddAllowed(id);
            if (lastBefore is null) File.Delete(last);
            else File.WriteAllBytes(last, lastBefore);
        }
    }

    [Fact]
    public void Signature_cache_keeps_each_verdict_on_disk_keyed_by_path_size_and_time()
    {
        var cache = Path.Combine(ScanStore.Dir, "sigcache.json");
        using var keep = Keep(cache);
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "x");
            Authenticode.Check(file);
            File.WriteAllText(file, "changed");
            Authenticode.Check(file);
            Assert.Equal(SigState.Error, Authenticode.Check(file + ".missing").State);
            Authenticode.Persist();

            var keys = ScanStore.Read<List<Dictionary<string, System.Text.Json.JsonElement>>>(cache)!.Select(r => r["K"].GetString()!).ToList();
            Assert.Contains(keys, k => k.StartsWith(file + "|1|"));
            Assert.Contains(keys, k => k.StartsWith(file + "|7|"));
            Assert.DoesNotContain(keys, k => k.StartsWith(file + ".missing"));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Signature_cache_is_read_back_from_its_file_at_the_next_start()
    {
        var cache = Path.Combine(ScanStore.Dir, "sigcache.json");
        using var keep = Keep(cache);
        var file = new FileInfo(Path.GetTempFileName());
        // This process has read the cache already: a fresh copy of the Scan part reads it as the program's next start does.
        var restart = new AssemblyLoadContext("next start", isCollectible: true);
        try
        {
            File.WriteAllText(cache, $$"""[{"K": "{{file.FullName}}|0|{{file.LastWriteTimeUtc.Ticks}}", "S": "Signed", "N": "Belrivel Test"}]""");
            var check = restart.LoadFromAssemblyPath(typeof(Authenticode).Assembly.Location)
                .GetType(typeof(Authenticode).FullName!)!.GetMethod(nameof(Authenticode.Check))!;
            // Without the saved verdict the file would be checked afresh (and read as Error here, without wintrust).
            Assert.Equal("SigInfo { State = Signed, Signer = Belrivel Test }", check.Invoke(null, [file.FullName])!.ToString());
        }
        finally
        {
            restart.Unload();
            file.Delete();
        }
    }

    [Fact]
    public async Task File_sweep_reports_posing_programs_and_scripts_and_keeps_to_its_limits()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            foreach (var n in new[] { "invoice.pdf.exe", "tool.exe", "run.bat", "notes.txt" })
                File.WriteAllText(Path.Combine(dir.FullName, n), "x");
            var sweep = new FileSweep([dir.FullName]);

            var ctx = new ScanContext(new ScanOptions(), null, [1], CancellationToken.None);
            await sweep.RunAsync(ctx);
            Assert.Equal(3, ctx.Result.FilesChecked);
            var found = ctx.Snapshot();
            Assert.Equal(["invoice.pdf.exe", "run.bat"], found.Select(f => Path.GetFileName(f.Path!)));
            Assert.All(found, f => Assert.Equal((FindingKind.File, true), (f.Kind, f.Actions.HasFlag(FindingActions.Delete))));
            Assert.True(found[0].Severity >= Severity.High);
            Assert.Contains("posing as a PDF file", found[0].Detail);
            Assert.Empty(ctx.Result.Notes);

            var limited = new ScanContext(new ScanOptions { FileLimit = 1 }, null, [1], CancellationToken.None);
            await sweep.RunAsync(limited);
            Assert.Equal(1, limited.Result.FilesChecked);
            Assert.Contains("stopped after 1 files", Assert.Single(limited.Result.Notes));

            var noTime = new ScanContext(new ScanOptions { FileBudget = TimeSpan.Zero }, null, [1], CancellationToken.None);
            await sweep.RunAsync(noTime);
            Assert.Equal(0, noTime.Result.FilesChecked);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public async Task Daily_scan_runs_without_a_Defender_quick_scan_and_gives_its_notice()
    {
        using var state = KeepScanState();
        using var hosts = Hosts(Hijack + "\n");
        var steps = new List<ScanProgress>();
        var notices = new List<Notify.Note>();
        EventHandler changed = (_, _) => { if (ScanService.IsDailyRun && ScanService.Progress is { } p) lock (steps) steps.Add(p); };
        EventHandler<Notify.Note> raised = (_, n) => notices.Add(n);
        ScanService.Changed += changed;
        Notify.Raised += raised;
        try
        {
            var r = (await ScanService.RunAsync(includeDefender: true, daily: true))!;
            Assert.True(r.Daily && ScanStore.LoadLast()!.Daily);
            // Defender's step weighs 4, or 120 with a quick scan, which would start the next step at 69%.
            Assert.InRange(steps.First(p => p.Step == "Checking for remote-access apps…").Percent, 1, 10);

            // The daily loop gives the notice for this result; the loop itself waits 3 minutes and reads idle time
            // from user32, which is not here, so its notice step is called as the loop calls it.
            typeof(ScanService).GetMethod("NotifyDaily", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [r]);
            var n = Assert.Single(notices);
            Assert.Equal((NotifyKind.Warning, "scan"), (n.Kind, n.FeatureId));
            Assert.StartsWith("Daily scan found", n.Title);
            Assert.StartsWith("www.onlinesbi.sbi is redirected to another server", n.Body);
        }
        finally
        {
            ScanService.Changed -= changed;
            Notify.Raised -= raised;
        }
    }

    [Fact]
    public async Task Protection_card_asks_for_a_first_scan_starts_it_and_then_shows_the_result()
    {
        using var state = KeepScanState();
        using var hosts = Hosts(Hijack + "\n");
        var source = new ScanProtectionSource();
        ScanService.ClearResults();

        var first = Assert.Single(await source.CheckAsync(CancellationToken.None));
        Assert.Equal(("scan.last", Severity.Medium, "Scan now", "This PC has not been scanned yet."), (first.Id, first.Severity, first.FixLabel, first.Detail));
        // With no Scan page open, "Scan now" starts the scan itself.
        await first.Fix!(CancellationToken.None);
        for (var i = 0; ScanService.IsScanning && i < 3000; i++) await Task.Delay(20);

        var cards = await source.CheckAsync(CancellationToken.None);
        Assert.Equal(("scan.last", Severity.Good, null), (cards[0].Id, cards[0].Severity, cards[0].FixLabel));
        Assert.StartsWith("just now · ", cards[0].Detail);
        var hijack = ScanService.Last!.Items.Single(i => i.Kind == FindingKind.Hosts);
        var card = Assert.Single(cards, c => c.Id == "scan.f." + PathUtil.StableHash(hijack.Id));
        Assert.Equal((hijack.Title, Severity.Critical, "Review"), (card.Title, card.Severity, card.FixLabel));
    }

    [Fact]
    public async Task Hosts_line_disable_and_restore_keep_the_entry_until_the_line_is_back()
    {
        var disabled = Path.Combine(ScanStore.Dir, "disabled.json");
        using var keep = Keep(disabled);
        const string text = "127.0.0.1 localhost\n" + Hijack + "\n";
        using var hosts = Hosts(text);
        var hash = HostsLine.Hash(Hijack);
        var f = new Finding { Id = "hosts:" + PathUtil.StableHash(Hijack), Kind = FindingKind.Hosts, Title = "hijack", Data = { ["line"] = Hijack, ["lineHash"] = hash } };
        Module.RegisterElevated();

        // The elevated copy cannot be started here: a disable that did not happen records nothing.
        Assert.False((await ScanActions.DisableAsync(f)).Ok);
        Assert.DoesNotContain(ScanStore.DisabledEntries, e => e.Id == f.Id);

        // The approved elevated copy comments the line out, and the disable records its entry.
        Assert.Equal(0, Elevation.TryDispatch(["--elevated", ScanActions.ElevatedHosts, "disable", hash]));
        Assert.Contains(HostsLine.DisabledPrefix + Hijack + "\n", File.ReadAllText(BrowserCheck.HostsPath));
        var entry = new DisabledEntry { Id = f.Id, Kind = FindingKind.Hosts, Title = f.Title, Data = new(f.Data) };
        ScanStore.AddDisabled(entry);

        // While the line is commented out, Restore needs the elevated copy: it fails and the entry stays.
        Assert.False((await ScanActions.RestoreAsync(entry)).Ok);
        Assert.Contains(f.Id, File.ReadAllText(disabled));

        // Undone from System changes, the line is back as it was; Restore then drops the entry.
        Assert.Equal(0, Elevation.TryDispatch(["--elevated", ScanActions.UndoHosts, hash]));
        Assert.Equal(text, File.ReadAllText(BrowserCheck.HostsPath));
        Assert.Equal(new ScanActions.Outcome(true, "Already restored."), await ScanActions.RestoreAsync(entry));
        Assert.DoesNotContain(f.Id, File.ReadAllText(disabled));
    }

    [Fact]
    public async Task Every_scan_repair_and_undo_id_is_registered_for_the_elevated_copy_and_the_journal()
    {
        Module.RegisterElevated();
        // An unknown id answers 2; these reach their own handler, which cannot read HKLM, the task list or (maybe) a
        // hosts file here. scan.startup_common refuses with 2 itself here (no all-users Startup folder): its undo is seen.
        Assert.NotEqual(2, Elevation.TryDispatch(["--elevated", ScanActions.ElevatedAutorun, "disable", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "eA=="]));
        Assert.NotEqual(2, Elevation.TryDispatch(["--elevated", ScanActions.ElevatedTask, "enable", @"\Belrivel test"]));
        Assert.NotEqual(2, Elevation.TryDispatch(["--elevated", ScanActions.ElevatedHosts, "restore", HostsLine.Hash("x")]));
        Assert.All(new[] { ScanActions.UndoAutorunHklm, ScanActions.UndoStartupCommon, ScanActions.UndoTask, ScanActions.UndoHosts },
            id => Assert.True(Elevation.IsUndoTask(id), id));

        // The journal's own undos (Settings > System changes) find a handler for each of the Scan's ids: here each
        // refuses its arguments, and the log says when none was found. Module.CreateFeatures registers them through
        // ScanActions.RegisterUndo (CreateFeatures itself needs PresentationFramework, absent here).
        var dir = Directory.CreateTempSubdirectory();
        SystemChanges.FilePathOverride = Path.Combine(dir.FullName, "changes.json");
        SystemChanges.IsElevatedOverride = false;
        SystemChanges.ResetForTests();
        var log = Path.Combine(AppPaths.Logs, $"belrivel-{DateTime.Now:yyyy-MM-dd}.log");
        int Missing() => File.Exists(log) ? System.Text.RegularExpressions.Regex.Count(File.ReadAllText(log), "no local undo handler for scan") : 0;
        var before = Missing();
        try
        {
            ScanActions.RegisterUndo();
            foreach (var id in new[] { ScanActions.UndoRunHkcu, ScanActions.UndoStartupUser, ScanActions.UndoTaskUser, ScanActions.UndoProxy })
                Assert.False(await SystemChanges.UndoAsync(SystemChanges.Record("Scan", "test", "", id, ["a", "b"], false).Id));
            Assert.Equal(before, Missing());
        }
        finally
        {
            SystemChanges.FilePathOverride = null;
            SystemChanges.IsElevatedOverride = null;
            SystemChanges.ResetForTests();
            dir.Delete(true);
        }
    }
}

[CollectionDefinition("Scan store", DisableParallelization = true)]
public class ScanStoreCollection { }
