using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>A file Belrivel can remove, with the details that make one copy keepable.</summary>
internal sealed class DuplicateFile
{
    public string Path { get; init; } = "";
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public DateTime Created { get; init; }
    public DateTime Modified { get; init; }
    public bool Selected { get; set; }
}

internal sealed class DuplicateGroup
{
    public long Size { get; init; }
    /// <summary>
    /// Space freed by keeping a single copy. For example, 3 copies of 10 MB give 20 MB. One file or
    /// none gives 0.
    /// </summary>
    public long Reclaimable => Files.Count <= 1 ? 0 : Size * (Files.Count - 1);
    public string Hash { get; init; } = "";
    public List<DuplicateFile> Files { get; init; } = new();
}

/// <summary>
/// Exact duplicates only: two files count only when their bytes are identical. There is
/// no fuzzy matching and no "similar" category, deliberately — Belrivel never removes a
/// file it is not certain about.
///
/// Found in three cheap passes, so the expensive one runs as little as possible:
///   1. group by size         (free, it comes from the directory listing)
///   2. partial hash          (first and last 64 KB — enough to separate almost all)
///   3. full hash             (only for files that survived both)
/// </summary>
internal static class DuplicateFinder
{
    /// <summary>
    /// The size of each sample in the partial hash, and also the read buffer size.
    /// </summary>
    private const int Chunk = 64 * 1024;

    // Files that are placeholders in cloud storage or offline: opening them downloads them,
    // and on a metered connection that is both slow and billable. Reading metadata never does.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000;
    /// <summary>
    /// Offline files are also skipped during enumeration, but the recall flags are not, so this
    /// mask is checked per file.
    /// </summary>
    private const FileAttributes Cloud = RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline;

    /// <param name="minBytes">
    /// Below this, hashing costs more than the space recovered. Empty files are always skipped.
    /// </param>
    public static Task<List<DuplicateGroup>> FindAsync(IReadOnlyList<string> roots, long minBytes,
        IProgress<string>? p, CancellationToken ct) =>
        Task.Run(() => Find(roots, minBytes, p, ct), ct);

    private static List<DuplicateGroup> Find(IReadOnlyList<string> roots, long minBytes,
        IProgress<string>? p, CancellationToken ct)
    {
        var tick = Stopwatch.StartNew();
        void Tick(string s, bool force = false)
        {
            // Throttles progress reports to one every 200 ms. Forced calls still mark the ends of
            // each phase.
            if (!force && tick.ElapsedMilliseconds < 200) return;
            tick.Restart();
            p?.Report(s);
        }

        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Offline,
        };

        var bySize = new Dictionary<long, List<FileInfo>>();
        // Case-insensitive because Windows paths are. Together with WithoutNested, this stops one
        // file from pairing with itself.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long listed = 0;

        foreach (var root in UserFolders.WithoutNested(roots))
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                foreach (var f in new DirectoryInfo(root).EnumerateFiles("*", opts))
                {
                    listed++;
                    // Checks for cancellation only every 512 files, which keeps the listing loop
                    // cheap.
                    if ((listed & 511) == 0) ct.ThrowIfCancellationRequested();
                    Tick($"Listing files: {listed:N0} · {Fmt.ShortPath(f.DirectoryName ?? root, 70)}");
                    try
                    {
                        if ((f.Attributes & Cloud) != 0) continue; // never open a placeholder
                        var len = f.Length;
                        if (len < minBytes || len == 0) continue;  // empty files have nothing worth a hash
                        if (!seen.Add(f.FullName)) continue;       // overlapping roots
                        if (!bySize.TryGetValue(len, out var l)) bySize[len] = l = new List<FileInfo>();
                        l.Add(f);
                    }
                    catch { /* file vanished or is locked */ }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Write("boost.dupes", root + ": " + ex.Message);
            }
        }

        // A size seen only once cannot have a duplicate, so it is never opened.
        var candidates = bySize.Where(kv => kv.Value.Count > 1).ToList();
        var total = candidates.Sum(kv => kv.Value.Count);
        var compared = 0;

        Tick($"Comparing {total:N0} files of the same size", true);

        var groups = new List<DuplicateGroup>();

        foreach (var (len, files) in candidates)
        {
            ct.ThrowIfCancellationRequested();

            var byPartial = new Dictionary<string, List<FileInfo>>();
            foreach (var f in files)
            {
                compared++;
                Tick($"Comparing files: {compared:N0} of {total:N0} · {f.Name}");
                var h = Hash(f.FullName, len, partial: true, ct);
                // A file that cannot be read drops out of the comparison. It is never assumed
                // equal to anything.
                if (h is null) continue;
                if (!byPartial.TryGetValue(h, out var l)) byPartial[h] = l = new List<FileInfo>();
                l.Add(f);
            }

            foreach (var cluster in byPartial.Values.Where(l => l.Count > 1))
            {
                Dictionary<string, List<FileInfo>> byFull;
                // Small files are hashed whole in one pass, so partial == full there.
                if (len <= 2 * Chunk)
                {
                    // When the file is at most 128 KB, the partial hash already covered every
                    // byte, so the whole cluster is one group. The full hash is still computed
                    // once for the group's Hash. "p" is used when that read fails.
                    byFull = new Dictionary<string, List<FileInfo>> { [Hash(cluster[0].FullName, len, false, ct) ?? "p"] = cluster };
                }
                else
                {
                    byFull = new Dictionary<string, List<FileInfo>>();
                    foreach (var f in cluster)
                    {
                        Tick($"Checking contents: {f.Name} ({Fmt.Bytes(len)})");
                        var h = Hash(f.FullName, len, false, ct);
                        if (h is null) continue;
                        if (!byFull.TryGetValue(h, out var l)) byFull[h] = l = new List<FileInfo>();
                        l.Add(f);
                    }
                }

                foreach (var (hash, same) in byFull)
                {
                    // A full-hash group can shrink to one file once the others fail or differ. A
                    // single file is not a duplicate.
                    if (same.Count < 2) continue;
                    var grp = new DuplicateGroup
                    {
                        Size = len,
                        Hash = hash,
                        Files = same.Select(f => new DuplicateFile
                        {
                            Path = f.FullName, Created = SafeCreated(f), Modified = SafeModified(f),
                        }).ToList(),
                    };
                    DefaultSelection(grp);
                    groups.Add(grp);
                }
            }
        }

        Tick("Found " + Fmt.Plural(groups.Count, "group") + " of duplicates", true);
        // Groups that free the most space come first.
        return groups.OrderByDescending(g => g.Reclaimable).ToList();
    }

    /// <summary>
    /// Every group arrives with one file already chosen for keeping and the rest chosen
    /// for removal, so deleting a whole tier is a single action with nothing to review.
    ///
    /// The keeper is the copy in the most stable place, then the oldest: files in
    /// Downloads are copies of something that already has a home, and the original is
    /// almost always the older of the pair. A shorter path breaks any remaining tie.
    /// </summary>
    public static void DefaultSelection(DuplicateGroup g)
    {
        // A trailing separator is added so that a folder like "Downloads2" does not match as a
        // prefix.
        var downloads = DownloadsOrganizer.FolderPath().TrimEnd('\\') + "\\";

        var keep = g.Files.OrderBy(f => f.Path.StartsWith(downloads, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(f => f.Created < f.Modified ? f.Created : f.Modified)
            .ThenBy(f => f.Path.Length)
            .First();

        foreach (var f in g.Files) f.Selected = f != keep;
    }

    /// <summary>
    /// An unreadable timestamp sorts last, so that file is never preferred as the keeper for its
    /// age.
    /// </summary>
    private static DateTime SafeCreated(FileInfo f) { try { return f.CreationTime; } catch { return DateTime.MaxValue; } }
    private static DateTime SafeModified(FileInfo f) { try { return f.LastWriteTime; } catch { return DateTime.MaxValue; } }

    private static string? Hash(string path, long size, bool partial, CancellationToken ct)
    {
        try
        {
            // Shared read, write and delete access lets files that other programs hold open still
            // be hashed.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, Chunk, FileOptions.SequentialScan);
            using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[Chunk];
            if (partial)
            {
                var n = ReadUpTo(fs, buf, Chunk);
                h.AppendData(buf, 0, n);
                if (size > Chunk)
                {
                    // Reads the last 64 KB. Math.Max keeps the tail from overlapping the head, so
                    // for a 100 KB file the tail read starts at 64 KB and covers the remaining 36
                    // KB.
                    fs.Seek(Math.Max(Chunk, size - Chunk), SeekOrigin.Begin);
                    n = ReadUpTo(fs, buf, Chunk);
                    h.AppendData(buf, 0, n);
                }
            }
            else
            {
                int n;
                var i = 0;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    h.AppendData(buf, 0, n);
                    // Checks for cancellation every 64 chunks, which is every 4 MB.
                    if ((++i & 63) == 0) ct.ThrowIfCancellationRequested();
                }
            }
            return Convert.ToHexString(h.GetHashAndReset());
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// A single Stream.Read may return fewer bytes than asked for. This loop keeps reading until
    /// count bytes are in the buffer or the stream ends.
    /// </summary>
    private static int ReadUpTo(Stream s, byte[] buf, int count)
    {
        var got = 0;
        int n;
        while (got < count && (n = s.Read(buf, got, count - got)) > 0) got += n;
        return got;
    }
}
