using System.Diagnostics;
using Belrivel.Core;
using Belrivel.Scan;
using Belrivel.Scan.Checks;

namespace Belrivel.Tests.Scan;

// These share the real scan folder under AppPaths (allow list, last result, signature cache), so they run one at a time.
[Collection("Scan store")]
public class ScanJobTests
{
    private sealed class Collect : IProgress<ScanProgress>
    {
        public readonly List<ScanProgress> Seen = new();
        public void Report(ScanProgress p) { lock (Seen) Seen.Add(p); }
    }

    [Fact]
    public async Task Scan_through_the_engine_finds_a_running_remote_tool_and_ends_at_100_percent()
    {
        // A copy of sleep named like AnyDesk is a running remote-access app as far as RemoteTools can tell.
        var dir = Directory.CreateTempSubdirectory();
        var fake = Path.Combine(dir.FullName, "anydesk");
        File.Copy("/bin/sleep", fake);
        using var p = Process.Start(fake, "30");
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
        var before = File.Exists(cache) ? File.ReadAllBytes(cache) : null;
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
        finally
        {
            File.Delete(file);
            if (before is null) File.Delete(cache);
            else File.WriteAllBytes(cache, before);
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
}

[CollectionDefinition("Scan store", DisableParallelization = true)]
public class ScanStoreCollection { }
