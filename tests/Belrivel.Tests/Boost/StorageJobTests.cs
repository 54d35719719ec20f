/*
 * Runs Boost storage jobs against real temporary folders. Jobs that touch process-wide state
 * (TMPDIR, HOME, the change journal, settings.json) sit in a non-parallel collection. They go
 * through InSandbox, which points TMPDIR and the journal at a fresh root and restores both in
 * finally. The other tests each make their own temp folder and delete it afterwards. The jobs
 * cover cleanup estimates and cleaning, Downloads sorting and undo through the journal, the health
 * check, the temp-files card, the popup switch, large-file and duplicate searches, and Storage
 * Sense policy rules.
 */
using System.Text.Json.Nodes;
using Belrivel.Boost;
using Belrivel.Core;

namespace Belrivel.Tests.Boost;

/// <summary>Jobs that point process-wide settings (TMPDIR, HOME, the change journal, settings.json) at a
/// temp folder or change them, so they run alone.</summary>
[Collection("Boost environment")]
public class BoostEnvironmentTests
{
    /// <summary>Runs the body with TMPDIR on an empty root/temp and the change journal in root.</summary>
    private static async Task InSandbox(Func<string, Task> body)
    {
        // A fresh root for each run keeps one test's files out of another's.
        var root = Directory.CreateTempSubdirectory("boost-env").FullName;
        var oldTmp = Environment.GetEnvironmentVariable("TMPDIR");
        // On Unix .NET takes the temp path from TMPDIR, so the user_temp category now reads the
        // sandbox temp folder.
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(root, "temp")).FullName);
        SystemChanges.FilePathOverride = Path.Combine(root, "changes.json");
        // The journal treats the process as not elevated, whatever account the tests run under.
        SystemChanges.IsElevatedOverride = false;
        // The journal is reset after the overrides are set and again after they are cleared, so no
        // state carries across the switch.
        SystemChanges.ResetForTests();
        try { await body(root); }
        finally
        {
            // This is restored in finally, so a failing body still gives later tests the real temp
            // folder.
            Environment.SetEnvironmentVariable("TMPDIR", oldTmp);
            SystemChanges.FilePathOverride = null;
            SystemChanges.IsElevatedOverride = null;
            SystemChanges.ResetForTests();
            // The recursive delete also removes the sandbox journal file.
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public Task Deep_cleanup_estimates_and_cleans_a_category_folder_without_following_links() => InSandbox(async root =>
    {
        var temp = Path.Combine(root, "temp");   // the user_temp category's folder
        var outside = Directory.CreateDirectory(Path.Combine(root, "outside")).FullName;
        // There are 1000 + 500 bytes in two files inside temp; the 300 bytes outside are reachable
        // only through the link.
        File.WriteAllBytes(Path.Combine(temp, "a.tmp"), new byte[1000]);
        Directory.CreateDirectory(Path.Combine(temp, "sub", "deeper"));
        File.WriteAllBytes(Path.Combine(temp, "sub", "deeper", "b.tmp"), new byte[500]);
        File.WriteAllBytes(Path.Combine(outside, "keep.txt"), new byte[300]);
        Directory.CreateSymbolicLink(Path.Combine(temp, "link"), outside);

        var est = Assert.Single(await CleanupEngine.EstimateAsync(["user_temp"], null, default));
        // 1500 is 1000 + 500; the 300 bytes behind the symbolic link are not counted.
        Assert.Equal((1500L, 2, true), (est.Bytes, est.Files, est.Available));
        // The estimate is kept under its category id as the same instance.
        Assert.Same(est, CleanupEngine.LastEstimates["user_temp"]);

        var r = await CleanupEngine.CleanAsync(["user_temp"], null, default, "Test clean");
        // The bytes freed match the estimate, and no file is skipped.
        Assert.Equal((1500L, 2, 0, false), (r.FreedBytes, r.FilesDeleted, r.FilesSkipped, r.Cancelled));
        Assert.False(Directory.Exists(Path.Combine(temp, "sub")));          // emptied sub-folders go
        Assert.True(Directory.Exists(temp));                                  // the folder itself stays
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));          // the link is not followed
        // The clean is journaled in the cleanup area under the title passed in.
        Assert.Contains(SystemChanges.All(), c => c.Area == Journal.AreaCleanup && c.Title == "Test clean");
    });

    [Fact]
    public Task Downloads_are_sorted_into_kind_folders_and_the_move_is_undone_from_the_journal() => InSandbox(async root =>
    {
        // AppPaths.Root is read here, while HOME is still the real one.
        _ = AppPaths.Root;   // fixed before HOME moves
        var dl = Directory.CreateDirectory(Path.Combine(root, "home", "Downloads")).FullName;
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        // FolderPath resolves Downloads under HOME, as the next assertion checks.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
        string? journal = null;
        try
        {
            Assert.Equal(dl, DownloadsOrganizer.FolderPath());
            // These are a document, a picture with an uppercase extension, an installer, and a
            // .part file that counts as unfinished.
            foreach (var n in new[] { "report.pdf", "photo.JPG", "setup.exe", "movie.part" })
                File.WriteAllText(Path.Combine(dl, n), n);
            Directory.CreateDirectory(Path.Combine(dl, "Documents"));
            // A file of the same name already in Documents forces the moved one to take another
            // name.
            File.WriteAllText(Path.Combine(dl, "Documents", "report.pdf"), "mine");   // already there

            var items = await DownloadsOrganizer.ScanAsync(default);
            // The scan lists all four, including the .part file that will not be moved.
            Assert.Equal(4, items.Count);
            var list = new ToolboxJournal.MoveList { Downloads = dl };
            foreach (var i in items)
            {
                var from = i.Path;
                // made names a folder this move created; it is recorded so undo can remove it once
                // it is empty again.
                var (ok, to, _) = DownloadsOrganizer.MoveToKindFolder(i, out var made);
                if (made != null) list.CreatedFolders.Add(made);
                if (ok) list.Moves.Add(new() { From = from, To = to });
            }
            Assert.Equal(3, list.Moves.Count);                                      // the unfinished one stays
            Assert.True(File.Exists(Path.Combine(dl, "movie.part")));
            // The name clash gives "report (2).pdf", and the file already there keeps its content.
            Assert.Equal("report.pdf", File.ReadAllText(Path.Combine(dl, "Documents", "report (2).pdf")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(dl, "Documents", "report.pdf")));
            Assert.True(File.Exists(Path.Combine(dl, "Pictures", "photo.JPG")));
            Assert.True(File.Exists(Path.Combine(dl, "Installers", "setup.exe")));
            // Pictures and Installers are created; Documents already existed, so the count is 2.
            Assert.Equal(2, list.CreatedFolders.Count);

            // Filed as the Downloads view files it, undone as Settings > System changes undoes it.
            journal = ToolboxJournal.SaveMoveList(list);
            // Registering makes the undo task name known before the records point at it.
            Journal.RegisterAll();
            Journal.Record(Journal.AreaStorage, "Sorted", "", "boost.undo.downloads_move", [journal!]);
            // The second record points one folder up from a move list.
            Journal.Record(Journal.AreaStorage, "Sorted", "", "boost.undo.downloads_move", ["../" + journal]);
            var rows = SystemChanges.All();
            // The rows come back in the order they were recorded, so rows[0] is the valid record.
            Assert.True(await SystemChanges.UndoAsync(rows[0].Id));
            // Undo puts the moved file back under its first name, even though it sat at "report
            // (2).pdf".
            Assert.Equal("report.pdf", File.ReadAllText(Path.Combine(dl, "report.pdf")));
            Assert.True(File.Exists(Path.Combine(dl, "photo.JPG")) && File.Exists(Path.Combine(dl, "setup.exe")));
            Assert.False(Directory.Exists(Path.Combine(dl, "Pictures")));          // created by the run, empty again
            // Only the user's own file stays in Documents: the folder was not made by the run, so
            // it is kept.
            Assert.Equal(["report.pdf"], Directory.GetFiles(Path.Combine(dl, "Documents")).Select(Path.GetFileName));
            Assert.False(await SystemChanges.UndoAsync(rows[1].Id));               // a name outside the move lists
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", oldHome);
            // The saved move list lives in the boost data folder, not the sandbox, so it needs its
            // own delete.
            if (journal != null) File.Delete(Path.Combine(AppPaths.For("boost"), "downloads_moves", journal));
        }
    });

    [Fact]
    public Task Health_check_turns_smart_boost_on_from_its_group() => InSandbox(async _ =>
    {
        // SmartBoost.Enabled is process-wide, so it is saved here and put back in finally.
        var was = SmartBoost.Enabled;
        SmartBoost.Enabled = false;
        try
        {
            var rep = await HealthCheck.RunAsync(new Progress<string>(), default);
            Assert.False(rep.Cancelled);
            // The security group comes last in the report.
            Assert.Equal("security", rep.Groups[^1].Id);
            var smart = Assert.Single(rep.Groups, g => g.Id == "smart");
            // With smart boost off, its group offers to turn it on.
            Assert.Equal("Turn on", smart.ProceedLabel);
            var issues = rep.Issues;
            await smart.Proceed!(new Progress<string>(), default);
            Assert.True(SmartBoost.Enabled);
            // After Proceed, the group is Good and has no action left, and the report counts one
            // issue fewer.
            Assert.Equal((Severity.Good, null, issues - 1), (smart.Severity, smart.Proceed, rep.Issues));
        }
        finally { SmartBoost.Enabled = was; }
    });

    [Fact]
    public Task Temp_files_card_is_good_then_offers_a_clean_over_a_big_temp_folder() => InSandbox(async root =>
    {
        var source = new BoostProtectionSource();
        // The card is picked by id from everything the source reports.
        async Task<ProtectionItem> Card() => Assert.Single(await source.CheckAsync(default), i => i.Id == "boost.temp");
        File.WriteAllBytes(Path.Combine(root, "temp", "a.tmp"), new byte[1000]);
        var card = await Card();
        // A 1000-byte temp folder gives a Good card with no action offered.
        Assert.Equal((Severity.Good, null), (card.Severity, card.FixLabel));

        using (var big = File.Create(Path.Combine(root, "temp", "big.tmp")))
            big.SetLength(1L << 30);   // 1 GB, sparse: it takes no disk space
        card = await Card();
        Assert.Equal((Severity.Notice, "Clean"), (card.Severity, card.FixLabel));
        Assert.NotNull(card.Fix);
    });

    [Fact]
    public void Pop_up_blocking_keeps_its_switch_in_settings()
    {
        // Blocking an app is not run here: SetBlocked asks the guard's WPF timer, which Linux lacks.
        var was = PopupGuard.Enabled;
        try
        {
            // The switch is flipped to the opposite value, so the write shows whatever the
            // starting value was.
            PopupGuard.Enabled = !was;
            Assert.Equal(!was, PopupGuard.Enabled);
            // Reading settings.json from disk proves the switch was saved under boost.popups, not
            // only held in memory.
            var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(AppPaths.Data, "settings.json")))!;
            Assert.Equal(!was, saved["boost.popups"]!.GetValue<bool>());
        }
        finally { PopupGuard.Enabled = was; }
    }
}

[CollectionDefinition("Boost environment", DisableParallelization = true)]
public class BoostEnvironmentCollection { }

/// <summary>
/// These tests stay outside that collection and clean up their own temp folders in finally.
/// </summary>
public class StorageJobTests
{
    [Fact]
    public void Cleaning_a_pattern_target_deletes_only_matching_files()
    {
        var dir = Directory.CreateTempSubdirectory("boost-thumbs").FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(dir, "thumbcache_256.db"), new byte[10]);
            File.WriteAllBytes(Path.Combine(dir, "iconcache_16.db"), new byte[10]);
            // The pattern limits the target to files whose names match thumbcache_*.db.
            var t = new CleanupEngine.Target(dir, "thumbcache_*.db");
            Assert.Equal(10, CleanupEngine.Estimate("thumbnails", [t], default).Bytes);
            // The result is 10 bytes freed, 1 file deleted and 0 skipped; iconcache_16.db does not
            // match and stays.
            Assert.Equal((10L, 1, 0), CleanupEngine.CleanFolders([t], default));
            Assert.Equal(["iconcache_16.db"], Directory.GetFiles(dir).Select(Path.GetFileName));
            // A category given no targets reports itself as not available.
            Assert.False(CleanupEngine.Estimate("windows_old", [], default).Available);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Large_files_are_found_biggest_first_and_an_excluded_folder_is_left_out()
    {
        var root = Directory.CreateTempSubdirectory("boost-large").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            Directory.CreateDirectory(Path.Combine(root, "skip"));
            File.WriteAllBytes(Path.Combine(root, "a", "b", "disk.iso"), new byte[3000]);
            File.WriteAllBytes(Path.Combine(root, "a", "film.mkv"), new byte[4000]);
            File.WriteAllBytes(Path.Combine(root, "small.txt"), new byte[100]);
            File.WriteAllBytes(Path.Combine(root, "skip", "huge.zip"), new byte[9000]);
            var skip = Path.Combine(root, "skip");

            // With a minimum of 1000 bytes and up to 10 results, small.txt (100 bytes) is too
            // small and skip is excluded, so film.mkv (4000) comes before disk.iso (3000).
            var found = await LargeFileFinder.FindAsync([root], 1000, 10, null, default, [skip]);
            Assert.Equal(["film.mkv", "disk.iso"], found.Select(f => f.Name));
            // With no exclusions and a limit of 1, the biggest file, huge.zip (9000), is the one
            // returned.
            var top = await LargeFileFinder.FindAsync([root], 1000, 1, null, default);
            Assert.Equal("huge.zip", Assert.Single(top).Name);
        }
        finally { Directory.Delete(root, true); }

        // Exclusion matches whole folder names and ignores case and a trailing separator, so
        // Films2 is not inside Films.
        Assert.True(LargeFileExclusions.IsExcluded(@"C:\Data\Films\a.mkv", [@"C:\Data\Films\"]));
        Assert.True(LargeFileExclusions.IsExcluded(@"c:\data\films", [@"C:\Data\Films"]));
        Assert.False(LargeFileExclusions.IsExcluded(@"C:\Data\Films2\a.mkv", [@"C:\Data\Films"]));
        // Paths inside another listed path are dropped, regardless of case, and trailing
        // separators are trimmed; C:\Users\ab is a sibling of C:\Users\a, so it stays.
        Assert.Equal([@"C:\Users\a", @"C:\Users\ab"],
            UserFolders.WithoutNested([@"C:\Users\a\", @"C:\Users\A\Documents", @"C:\Users\ab"]));
        // "Whole drive C:" keeps its root: "C:" would be the current folder on drive C.
        Assert.Equal([@"C:\"], UserFolders.WithoutNested([@"C:\", @"C:\Users\a"]));
    }

    [Fact]
    public async Task Duplicates_are_found_by_content_and_the_oldest_copy_is_kept()
    {
        var root = Directory.CreateTempSubdirectory("boost-dupes").FullName;
        try
        {
            // Same size, same first and last 64 KB; only the middle tells two of them apart.
            var data = new byte[200 * 1024];
            // A fixed seed makes the content the same on every run.
            new Random(1).NextBytes(data);
            var other = (byte[])data.Clone();
            // Flipping one byte at 100 KB changes the middle of the 200 KB file, outside its first
            // and last 64 KB.
            other[100 * 1024] ^= 0xFF;
            Directory.CreateDirectory(Path.Combine(root, "x"));
            File.WriteAllBytes(Path.Combine(root, "a.bin"), data);
            File.WriteAllBytes(Path.Combine(root, "x", "copy.bin"), data);
            File.WriteAllBytes(Path.Combine(root, "near.bin"), other);
            // The two one-byte files match each other but fall below the 1024-byte minimum, so
            // they form no group.
            File.WriteAllBytes(Path.Combine(root, "x", "tiny1.txt"), [1]);
            File.WriteAllBytes(Path.Combine(root, "tiny2.txt"), [1]);
            // The older write time marks copy.bin as the copy to keep.
            File.SetLastWriteTime(Path.Combine(root, "x", "copy.bin"), new DateTime(2020, 1, 1));

            var groups = await DuplicateFinder.FindAsync([root], 1024, null, default);
            var g = Assert.Single(groups);
            Assert.Equal(["a.bin", "copy.bin"], g.Files.Select(f => f.Name).Order());
            // Two copies with one kept free the size of a single file.
            Assert.Equal(data.Length, g.Reclaimable);
            // Selected marks the copies to delete.
            Assert.Equal(["a.bin"], g.Files.Where(f => f.Selected).Select(f => f.Name));   // copy.bin is older: kept
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Storage_Sense_state_follows_policy_and_refuses_what_policy_fixes()
    {
        // With no policy both controls are open, and the effective values are the user's own.
        var free = new StorageSenseState(On: true, Cadence: 7, PolicyOn: null, PolicyCadence: null);
        Assert.True(free.CanToggle && free.CanSetCadence && free.EffectiveOn);
        Assert.Equal(7, free.EffectiveCadence);

        // A policy set to on overrides the user's off and locks the toggle, but the cadence can
        // still be set.
        var forcedOn = free with { On = false, PolicyOn = true };
        Assert.True(forcedOn.EffectiveOn && forcedOn.CanSetCadence);
        Assert.False(forcedOn.CanToggle);
        // A policy set to off makes the feature effectively off and locks the cadence as well.
        var forcedOff = free with { PolicyOn = false };
        Assert.False(forcedOff.EffectiveOn || forcedOff.CanSetCadence);
        // A policy cadence of 30 replaces the user's 7.
        var fixedCadence = free with { PolicyCadence = 30 };
        Assert.Equal(30, fixedCadence.EffectiveCadence);
        Assert.False(fixedCadence.CanSetCadence);

        // Refusals come before any registry access (the key is null here).
        Assert.False(StorageSense.SetEnabled(null!, StorageSense.UserKey, forcedOn, false).ok);
        // A cadence of 3 is refused even with no policy; the other refusals come from policy.
        Assert.False(StorageSense.SetCadence(null!, StorageSense.UserKey, free, 3).ok);
        Assert.False(StorageSense.SetCadence(null!, StorageSense.UserKey, fixedCadence, 1).ok);
        Assert.False(StorageSense.SetCadence(null!, StorageSense.UserKey, forcedOff, 1).ok);
    }
}
