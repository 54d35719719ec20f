using System.Diagnostics;
using System.IO;
using Belrivel.Core;

namespace Belrivel.Boost;

internal sealed class LargeFile
{
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public DateTime Modified { get; init; }
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public string Type => StorageUi.TypeOf(Path);
}

internal static class LargeFileFinder
{
    // Files that are legitimately large and should not be offered for deletion from a clean-up list.
    private static readonly HashSet<string> SkipFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "pagefile.sys", "hiberfil.sys", "swapfile.sys"
    };

    /// <summary>
    /// Directories to leave out of a whole-drive scan: the OS folder, the installed-app
    /// folders, and other places Windows keeps its own files.
    /// </summary>
    public static IReadOnlyList<string> DriveSkipDirs()
    {
        // Plain names are skipped at any depth by folder name; the full paths below are skipped
        // only at that exact location.
        var dirs = new List<string> { "$Recycle.Bin", "System Volume Information", "AppData", "$WinREAgent", "Config.Msi" };
        foreach (var special in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     Environment.GetEnvironmentVariable("ProgramW6432")
                 })
        {
            if (!string.IsNullOrEmpty(special))
                dirs.Add(special.TrimEnd('\\'));
        }
        return dirs;
    }

    /// <summary>
    /// Walks the roots depth-first with an explicit stack and keeps the largest files in a
    /// fixed-size heap, so memory stays bounded however many files there are.
    /// <para>
    /// One unreadable folder is logged and skipped rather than ending the traversal, because
    /// that would strand everything still queued.
    /// </para>
    /// </summary>
    public static Task<List<LargeFile>> FindAsync(IReadOnlyList<string> roots, long minBytes, int max,
        IProgress<string>? p, CancellationToken ct, IReadOnlyList<string>? skipDirs = null)
    {
        return Task.Run(() =>
        {
            var skipPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var skipNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in skipDirs ?? [])
            {
                if (string.IsNullOrWhiteSpace(s)) continue;
                // Rooted entries are compared as full paths and all others by folder name alone,
                // so "AppData" is left out under every user profile.
                if (Path.IsPathRooted(s)) skipPaths.Add(s.TrimEnd('\\'));
                else skipNames.Add(s);
            }

            var opts = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
            };

            // Lowest size on top, so a full heap sheds its smallest file first.
            var best = new PriorityQueue<LargeFile, long>();
            long scanned = 0;
            var sw = Stopwatch.StartNew();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Stack<string>();
            // Roots are pushed in reverse so the first root is scanned first.
            foreach (var r in UserFolders.WithoutNested(roots).Reverse())
                queue.Push(r);

            while (queue.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var dir = queue.Pop();
                if (!visited.Add(dir)) continue;

                if (sw.ElapsedMilliseconds > 200)
                {
                    sw.Restart();
                    p?.Report($"{scanned:N0} files checked · {Fmt.ShortPath(dir, 80)}");
                }

                try
                {
                    var d = new DirectoryInfo(dir);

                    foreach (var f in d.EnumerateFiles("*", opts))
                    {
                        scanned++;
                        // Files are counted one by one, so cancellation is also checked every 1024
                        // files, not only between folders.
                        if ((scanned & 0x3FF) == 0) ct.ThrowIfCancellationRequested();
                        try
                        {
                            long len = f.Length;
                            // A file whose size or attributes cannot be read is silently skipped.
                            if (len < minBytes || SkipFiles.Contains(f.Name)) continue;

                            var item = new LargeFile { Path = f.FullName, Size = len, Modified = f.LastWriteTime };
                            // Once the heap holds max items, a new file replaces the smallest one
                            // only if it is strictly larger; with max at 0, Peek would throw
                            // inside the try and every file would be skipped.
                            if (best.Count < max)
                                best.Enqueue(item, len);
                            else if (len > best.Peek().Size)
                                best.EnqueueDequeue(item, len);
                        }
                        catch { }
                    }

                    var subs = new List<string>();
                    foreach (var sub in d.EnumerateDirectories("*", opts))
                    {
                        var full = sub.FullName.TrimEnd('\\');
                        if (skipNames.Contains(sub.Name) || skipPaths.Contains(full)) continue;
                        subs.Add(full);
                    }
                    // Reversed so the stack pops them in the order the filesystem enumerated them.
                    for (var i = subs.Count - 1; i >= 0; i--)
                        queue.Push(subs[i]);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Write("boost.large", dir + ": " + ex.Message);
                }
            }

            p?.Report($"{scanned:N0} files checked");

            var result = new List<LargeFile>(best.Count);
            while (best.Count > 0)
                result.Add(best.Dequeue());
            // The heap dequeues smallest first, so reversing gives the largest file first.
            result.Reverse();
            return result;
        }, ct);
    }
}

/// <summary>
/// "Large files" filters by category, so choosing last Monday's installer in the mess a Downloads
/// folder turns into is not a hunt one screenful at a time.
/// </summary>
internal static class LargeFileTypes
{
    public const string All = "All types";
    public const string Other = "Other";

    /// <summary>
    /// The order of this array is the order the filter choices are shown; the group names must
    /// match the strings passed to Add in Build.
    /// </summary>
    public static readonly string[] Groups = [All, "Videos", Archive, IsoGroup, Installer, "Documents", Other];

    private static Dictionary<string, string> Build()
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Add(string group, string exts)
        {
            foreach (var ext in exts.Split(' '))
                d["." + ext] = group;
        }

        Add("Videos", "mp4 m4v mkv avi mov wmv flv webm mpg mpeg m2ts mts ts vob 3gp ogv");
        Add("Archives", "zip rar 7z tar gz tgz bz2 tbz2 xz txz zst lz lzma cab arj z");
        // ".bin" and ".img" count as disk images whatever their real content. An extension that is
        // listed again later is assigned to the later group.
        Add("Disk images", "iso img vhd vhdx vmdk vdi qcow2 wim esd dmg bin");
        Add("Installers", "exe msi msix msixbundle appx appxbundle msp msu apk");
        Add("Documents", "pdf doc docx docm xls xlsx xlsm ppt pptx odt ods odp rtf txt csv epub pst ost psd ai indd");
        return d;
    }

    /// <summary>
    /// ByExt is declared below these constants and built from string literals, so the order in
    /// which static fields are initialized does not affect it.
    /// </summary>
    private const string Archive = "Archives";
    private const string IsoGroup = "Disk images";
    private const string Installer = "Installers";

    private static readonly Dictionary<string, string> ByExt = Build();

    /// <summary>One of the groups above (never "All types") for the file's extension.</summary>
    public static string GroupOf(string path) =>
        ByExt.TryGetValue(System.IO.Path.GetExtension(path), out var g) ? g : Other;

    /// <summary>True when the file falls in the group, or the group is "All types".</summary>
    public static bool Matches(string path, string group) =>
        group == All || GroupOf(path) == group;
}
