using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// Deep cleanup: what each category holds, and deleting it. Files are deleted for good (not to the
/// Recycle Bin); files that are in use are skipped, and links to other folders are never followed.
/// Categories that live in Windows' own folders are cleaned by an elevated copy of the app.
/// </summary>
internal static class CleanupEngine
{
    /// <summary>The elevated task: args are the ids of the administrator categories to clean.</summary>
    public const string ElevatedTask = "boost.cleanup";

    private const string RecycleBin = "recycle_bin";

    public static readonly IReadOnlyList<CleanCategory> Categories =
    [
        new("user_temp", "Temporary files", "Files apps leave behind in your temporary folder.", false, true, false),
        new("browser_cache", "Browser caches", "Saved copies of web pages in Edge, Chrome, Firefox and other browsers. Sites load them again when needed; you stay signed in.", false, true, false),
        new("thumbnails", "Thumbnail cache", "Small previews of pictures and videos. Windows makes them again when you open a folder.", false, true, false),
        new("shader_cache", "Graphics shader cache", "Graphics data that games and apps keep. It is built again when needed.", false, true, false),
        new(RecycleBin, "Recycle Bin", "Files you deleted earlier, on all drives.", false, false, false),
        new("windows_temp", "Windows temporary files", "Temporary files Windows and installers leave in the Windows folder.", true, true, false),
        new("windows_update", "Windows Update downloads", "Update files Windows has already installed. It downloads them again if it ever needs them.", true, false, false),
        new("windows_old", "Previous Windows version", "The Windows.old folder kept after a Windows upgrade. Windows cleanup removes it.", true, false, true),
    ];

    private static readonly ConcurrentDictionary<string, CleanEstimate> Last = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every estimate finished so far, also those of a scan that was cancelled.</summary>
    public static IReadOnlyDictionary<string, CleanEstimate> LastEstimates => Last;

    private static CleanCategory? Find(string id) =>
        Categories.FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    // ---- where each category lives ------------------------------------------------

    /// <summary>A folder and the files in it (all levels down) that belong to a category.</summary>
    internal sealed record Target(string Dir, string Pattern = "*");

    /// <summary>
    /// The folders of one category that exist now. An unknown base folder (such as Windows on
    /// another system) gives nothing rather than a relative path.
    /// </summary>
    internal static IReadOnlyList<Target> Targets(string id)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var list = new List<Target>();
        void Add(string root, string rel, string pattern = "*")
        {
            if (string.IsNullOrEmpty(root)) return;
            var dir = Path.Combine(root, rel).TrimEnd('\\');
            if (Directory.Exists(dir) && !list.Any(t => t.Dir.Equals(dir, StringComparison.OrdinalIgnoreCase)))
                list.Add(new Target(dir, pattern));
        }
        switch (id)
        {
            case "user_temp":
                Add(Path.GetTempPath(), "");
                break;
            case "browser_cache":
                // Chromium keeps one set of caches per profile folder under "User Data".
                foreach (var data in new[] { @"Google\Chrome\User Data", @"Microsoft\Edge\User Data",
                             @"BraveSoftware\Brave-Browser\User Data", @"Vivaldi\User Data" })
                    foreach (var profile in SubDirs(local, data))
                        foreach (var cache in new[] { "Cache", "Code Cache", "GPUCache" })
                            Add(profile, cache);
                Add(local, @"Opera Software\Opera Stable\Cache");
                foreach (var profile in SubDirs(local, @"Mozilla\Firefox\Profiles"))
                    Add(profile, "cache2");
                break;
            case "thumbnails":
                Add(local, @"Microsoft\Windows\Explorer", "thumbcache_*.db");
                break;
            case "shader_cache":
                Add(local, "D3DSCache");
                Add(local, @"NVIDIA\DXCache");
                Add(local, @"NVIDIA\GLCache");
                Add(local, @"AMD\DxCache");
                Add(local, @"AMD\GLCache");
                break;
            case "windows_temp":
                Add(windows, "Temp");
                break;
            case "windows_update":
                Add(windows, @"SoftwareDistribution\Download");
                break;
            case "windows_old":
                if (!string.IsNullOrEmpty(windows)) Add(Path.GetPathRoot(windows) ?? "", "Windows.old");
                break;
        }
        return list;
    }

    private static IEnumerable<string> SubDirs(string root, string rel)
    {
        if (string.IsNullOrEmpty(root)) return [];
        try
        {
            var dir = Path.Combine(root, rel);
            return Directory.Exists(dir) ? Directory.GetDirectories(dir) : [];
        }
        catch { return []; }
    }

    /// <summary>
    /// The folders the given categories clean, one "• path" line each, for the confirm texts:
    /// only the categories that need administrator rights when admin is set, only the others
    /// otherwise. Past max lines the rest is counted.
    /// </summary>
    public static string FolderList(IEnumerable<string> ids, bool admin, int max = 20)
    {
        var lines = ids.Select(Find).OfType<CleanCategory>().Distinct()
            .Where(c => c.NeedsAdmin == admin && !c.LaunchOnly)
            .SelectMany(c => Targets(c.Id))
            .Select(t => t.Pattern == "*" ? t.Dir : Path.Combine(t.Dir, t.Pattern))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var shown = lines.Take(max).Select(l => "• " + l).ToList();
        if (lines.Count > max) shown.Add($"• … and {lines.Count - max} more");
        return string.Join("\n", shown);
    }

    /// <summary>True when one of the categories needs administrator rights this process lacks.</summary>
    public static bool NeedsElevation(IEnumerable<string> ids) =>
        ids.Select(Find).Any(c => c is { NeedsAdmin: true, LaunchOnly: false }) && !IsAdmin();

    private static bool IsAdmin()
    {
        try { return Elevation.IsAdmin; } catch { return false; }
    }

    /// <summary>Opens Windows' own cleanup (Disk Cleanup, or Storage settings where it is gone).</summary>
    public static bool OpenWindowsCleanup(Window? owner)
    {
        var cleanmgr = Path.Combine(Environment.SystemDirectory, "cleanmgr.exe");
        return (File.Exists(cleanmgr) && Ui.Open(cleanmgr)) || Ui.Open("ms-settings:storagepolicies");
    }

    // ---- estimate -----------------------------------------------------------------

    /// <summary>How much each category holds now (null ids = all categories).</summary>
    public static Task<IReadOnlyList<CleanEstimate>> EstimateAsync(IEnumerable<string>? ids,
        IProgress<string>? p, CancellationToken ct)
    {
        var cats = ids is null ? Categories.ToList() : ids.Select(Find).OfType<CleanCategory>().Distinct().ToList();
        return Task.Run<IReadOnlyList<CleanEstimate>>(() =>
        {
            var list = new List<CleanEstimate>();
            foreach (var c in cats)
            {
                ct.ThrowIfCancellationRequested();
                p?.Report("Checking " + c.Title.ToLowerInvariant() + "…");
                var e = c.Id == RecycleBin ? EstimateRecycleBin() : Estimate(c.Id, Targets(c.Id), ct);
                // Each finished estimate is kept at once, so a cancelled scan still shows it.
                Last[c.Id] = e;
                list.Add(e);
            }
            return list;
        }, ct);
    }

    /// <summary>Adds up the files of a category's folders.</summary>
    internal static CleanEstimate Estimate(string id, IReadOnlyList<Target> targets, CancellationToken ct)
    {
        var e = new CleanEstimate { Id = id };
        if (id == "windows_old" && targets.Count == 0)
        {
            e.Available = false;
            e.Note = "There is no previous Windows version on this PC";
            return e;
        }
        foreach (var t in targets)
        {
            var (bytes, files) = FileOps.Measure(t.Dir, ct, t.Pattern);
            e.Bytes += bytes;
            e.Files += files;
        }
        return e;
    }

    private static CleanEstimate EstimateRecycleBin()
    {
        var info = new Native.SHQUERYRBINFO { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Native.SHQUERYRBINFO>() };
        try
        {
            if (Native.SHQueryRecycleBin(null, ref info) == 0)
                return new CleanEstimate { Id = RecycleBin, Bytes = info.i64Size, Files = (int)Math.Min(int.MaxValue, info.i64NumItems) };
        }
        catch (Exception ex) { Log.Write("boost.cleanup", "recycle bin: " + ex.Message); }
        return new CleanEstimate { Id = RecycleBin, Available = false, Note = "The Recycle Bin could not be read" };
    }

    // ---- clean --------------------------------------------------------------------

    /// <summary>
    /// Cleans the categories; the administrator ones go to an elevated copy, which Windows asks
    /// approval for once. Launch-only categories are left to Windows. Every run that freed
    /// something is recorded under <see cref="Journal.AreaCleanup"/> as journalTitle.
    /// </summary>
    public static async Task<CleanResult> CleanAsync(IEnumerable<string> ids, IProgress<string>? p,
        CancellationToken ct, string journalTitle)
    {
        var cats = ids.Select(Find).OfType<CleanCategory>().Distinct().Where(c => !c.LaunchOnly).ToList();
        var admin = IsAdmin();
        var here = cats.Where(c => admin || !c.NeedsAdmin).ToList();
        var elevated = cats.Where(c => !admin && c.NeedsAdmin).ToList();
        long freed = 0;
        int deleted = 0, skipped = 0;
        bool cancelled = false, declined = false;
        var notes = new List<string>();
        try
        {
            foreach (var c in here)
            {
                ct.ThrowIfCancellationRequested();
                p?.Report("Cleaning " + c.Title.ToLowerInvariant() + "…");
                if (c.Id == RecycleBin)
                {
                    var bin = EstimateRecycleBin();
                    if (bin.Bytes == 0 && bin.Files == 0) continue;
                    // The Recycle Bin of every drive, with no prompt, progress window or sound.
                    int rc = await Task.Run(() => Native.SHEmptyRecycleBin(0, null, 1 | 2 | 4), ct);
                    if (rc == 0) { freed += bin.Bytes; deleted += bin.Files; }
                    else notes.Add("The Recycle Bin could not be emptied.");
                    continue;
                }
                var r = await Task.Run(() => CleanFolders(Targets(c.Id), ct), ct);
                freed += r.Freed;
                deleted += r.Deleted;
                skipped += r.Skipped;
            }

            if (elevated.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                p?.Report("Waiting for administrator approval…");
                // The elevated copy reports only an exit code, so what it freed is measured here,
                // before and after.
                var before = await Task.Run(() => Measure(elevated, ct), ct);
                int rc = await Elevation.RunAsync(ElevatedTask, TimeSpan.FromMinutes(30), () => p?.Report("Cleaning Windows folders…"),
                    ct, elevated.Select(c => c.Id).ToArray());
                if (rc == -1)
                {
                    declined = true;
                    notes.Add("Administrator approval was declined, so the Windows folders were not cleaned.");
                }
                else
                {
                    var after = await Task.Run(() => Measure(elevated, CancellationToken.None));
                    freed += Math.Max(0, before.Bytes - after.Bytes);
                    deleted += Math.Max(0, before.Files - after.Files);
                    skipped += after.Files;
                    if (rc == Elevation.StoppedWaiting) cancelled = true;
                    else if (rc != 0) notes.Add("The Windows folders could not all be cleaned.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            notes.Add("Stopped before the end.");
        }

        Log.Write("boost.cleanup", $"{journalTitle}: freed {freed} bytes, {deleted} deleted, {skipped} skipped" + (cancelled ? ", cancelled" : "") + (declined ? ", elevation declined" : ""));
        if (freed > 0 || deleted > 0)
            Journal.Record(Journal.AreaCleanup, journalTitle,
                $"Deleted {Fmt.Plural(deleted, "file")} ({Fmt.Bytes(freed)}) from: {string.Join(", ", cats.Select(c => c.Title))}. " +
                "Deleted files cannot be restored.");
        return new CleanResult(freed, deleted, skipped, notes, cancelled, declined);
    }

    private static (long Bytes, int Files) Measure(IEnumerable<CleanCategory> cats, CancellationToken ct)
    {
        long bytes = 0;
        int files = 0;
        foreach (var t in cats.SelectMany(c => Targets(c.Id)))
        {
            var (b, f) = FileOps.Measure(t.Dir, ct, t.Pattern);
            bytes += b;
            files += f;
        }
        return (bytes, files);
    }

    /// <summary>
    /// Deletes the matching files under each folder, all levels down, then the sub-folders left
    /// empty; the folders themselves stay. Files in use are counted as skipped. Links (junctions,
    /// symbolic links) are neither followed nor deleted.
    /// </summary>
    internal static (long Freed, int Deleted, int Skipped) CleanFolders(IEnumerable<Target> targets, CancellationToken ct)
    {
        long freed = 0;
        int deleted = 0, skipped = 0;
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        foreach (var t in targets)
        {
            if (!Directory.Exists(t.Dir)) continue;
            foreach (var f in new DirectoryInfo(t.Dir).EnumerateFiles(t.Pattern, opts))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    long len = f.Length;
                    if (f.Attributes.HasFlag(FileAttributes.ReadOnly)) f.Attributes &= ~FileAttributes.ReadOnly;
                    f.Delete();
                    freed += len;
                    deleted++;
                }
                catch { skipped++; }
            }
            if (t.Pattern != "*") continue;
            // Deepest first, so a folder emptied of its sub-folders goes too.
            foreach (var d in new DirectoryInfo(t.Dir).EnumerateDirectories("*", opts).Select(d => d.FullName)
                         .OrderByDescending(d => d.Length).ToList())
            {
                try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                catch { }
            }
        }
        return (freed, deleted, skipped);
    }

    // ---- elevated part ------------------------------------------------------------

    public static void RegisterElevated() => Elevation.Register(ElevatedTask, ElevClean);

    /// <summary>Runs in the elevated copy. Only administrator categories that can be cleaned are
    /// accepted; any other argument refuses the whole task (code 2).</summary>
    private static int ElevClean(string[] args)
    {
        var cats = args.Select(Find).ToList();
        if (cats.Count == 0 || cats.Any(c => c is not { NeedsAdmin: true, LaunchOnly: false })) return 2;
        var r = CleanFolders(cats.SelectMany(c => Targets(c!.Id)), CancellationToken.None);
        Log.Write("boost.cleanup", $"elevated: {string.Join(",", args)}: freed {r.Freed} bytes, {r.Deleted} deleted, {r.Skipped} skipped");
        return 0;
    }
}
