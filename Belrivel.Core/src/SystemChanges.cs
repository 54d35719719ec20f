using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Belrivel.Core;

/// <summary>
/// Every command the app writes to the machine can be recorded here, with the task and
/// arguments needed to reverse it.
///
/// Recording is best-effort throughout: a task that cannot write the record must not fail because of it.
///
/// The file lives in the normal per-user data folder, so an undo that needs no administrator rights
/// works without an elevation prompt. The file is only ever written through this class.
/// </summary>
public static class SystemChanges
{
    /// <summary>
    /// Reverses a whole batch in one elevated process, so one consent covers every reversible row
    /// instead of one prompt each. It only calls the existing elevated entry points.
    /// </summary>
    public const string UndoBatchTaskId = "core.undo_batch";

    /// <summary>
    /// Most rows one batch can reverse. The arguments travel in the process command line, and
    /// the failure mask needs one bit per row.
    /// </summary>
    public const int MaxBatch = 30;

    /// <summary>High bit of the helper exit code: some rows failed.</summary>
    public const int BatchPartialFlag = 0x40000000;

    private static readonly object Gate = new();

    private static readonly Dictionary<string, Func<string[], Task<bool>>> LocalHandlers =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Serializes edits across processes. Without it, two writers each load the file, edit a copy,
    /// and write: whichever finishes last erases the other.
    /// Created leniently: never fail Record over it.
    /// </summary>
    private static readonly Mutex FileLock = CreateFileLock();

    private static Mutex CreateFileLock()
    {
        // The Local\ prefix scopes the name to the session. If the named mutex cannot be created,
        // an unnamed one only serializes within this process.
        try { return new Mutex(false, "Local\\TorriMex.Belrivel.Changes" + TestSandbox.Tag); }
        catch { return new Mutex(false); }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private static List<SystemChange>? _items;
    // Default until a successful (re)load.
    private static (DateTime Ts, long Len) _stamp;

    /// <summary>Raised after the list changes, so an open Diagnostics page refreshes.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Test seams. Let the suite redirect the ledger and replace everything that elevates,
    /// without touching the real data folder or running a real undo. Production never sets these.
    /// </summary>
    internal static string? FilePathOverride;
    internal static Func<string, string[], Task<int>>? ElevatedRunnerOverride;
    internal static bool? IsElevatedOverride;
    /// <summary>Replaces <see cref="Elevation.IsUndoTask"/> when deciding which rows are batched.</summary>
    internal static Func<string, bool>? BatchableOverride;

    private static string FilePath => FilePathOverride ?? Path.Combine(AppPaths.Data, "changes.json");

    private static bool InElevatedProcess => IsElevatedOverride ?? Elevation.IsElevatedTask;

    /// <summary>
    /// Add a row. No-op in the elevated process: the record must be written once, by the
    /// interactive app, not once per helper process that happens to run.
    /// </summary>
    public static SystemChange Record(string area, string title, string detail, string? undoTaskId,
        string[] undoArgs, bool needsAdmin)
    {
        var entry = new SystemChange(
            Guid.NewGuid().ToString("N"),
            area ?? "",
            title ?? "",
            detail ?? "",
            DateTime.UtcNow,
            string.IsNullOrWhiteSpace(undoTaskId) ? null : undoTaskId,
            undoArgs ?? Array.Empty<string>(),
            needsAdmin,
            false);
        lock (Gate)
        {
            // In the elevated process the entry is returned but never stored.
            if (InElevatedProcess)
            {
                Log.Write("changes", "Record ignored in the elevated helper: " + area + " / " + title);
                return entry;
            }
            // Mutate, not Load-then-Save: a separate cache copy would overwrite another writer's new row.
            try { Mutate(list => list.Add(entry)); }
            catch (Exception ex) { Log.Error("changes.record", ex); return entry; }
        }
        Log.Write("changes", $"recorded {entry.Area} / {entry.Title}" + (entry.UndoTaskId == null ? " (cannot be undone)" : ""));
        RaiseChanged();
        return entry;
    }

    public static IReadOnlyList<SystemChange> All()
    {
        // The list is copied, so callers do not see later edits.
        lock (Gate) return Load().ToList();
    }

    /// <summary>
    /// Wires an "undo task" to a function that runs without elevation. Normally the undo runs
    /// in the elevated helper; a task registered here does the job from this process and does
    /// not need a consent prompt. Replaces any earlier handler for the same id.
    /// </summary>
    public static void RegisterLocalUndo(string undoTaskId, Func<string[], Task<bool>> handler)
    {
        if (string.IsNullOrWhiteSpace(undoTaskId)) throw new ArgumentException("undo task id required", nameof(undoTaskId));
        lock (Gate) LocalHandlers[undoTaskId] = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    /// <summary>
    /// True when the row is now undone (changed here or already undone before this call).
    /// The helper's answer is its exit code; the outcome is logged either way.
    /// </summary>
    public static async Task<bool> UndoAsync(string id)
    {
        SystemChange? e;
        lock (Gate) e = Load().FirstOrDefault(x => x.Id == id);
        // An unknown id, or a row that cannot be undone, returns false.
        if (e == null || e.UndoTaskId == null) return false;
        if (e.Undone) return true;
        bool ok;
        try
        {
            if (e.NeedsAdmin)
            {
                // Trust the helper exit code.
                ok = await RunElevated(e.UndoTaskId, e.UndoArgs) == 0;
            }
            else
            {
                ok = await RunLocal(e);
            }
        }
        catch (Exception ex)
        {
            Log.Error("changes.undo", ex);
            ok = false;
        }
        Log.Write("changes", $"undo {e.Area} / {e.Title}: {(ok ? "ok" : "failed")}");
        // Rows are marked undone only on success, so a failed undo can be retried.
        if (ok) { MarkUndone(new[] { e.Id }); RaiseChanged(); }
        return ok;
    }

    /// <summary>Undoable rows only, newest first. Returns (ok, failed).</summary>
    public static async Task<(int ok, int failed)> UndoAllAsync()
    {
        List<SystemChange> pending;
        lock (Gate) pending = OrderForUndoAll(Load());

        int ok = 0, failed = 0;
        var done = new List<string>();
        var isBatchable = BatchableOverride ?? Elevation.IsUndoTask;
        // Batched through one elevated process at a time; the ids this build knows how to reverse go
        // together. A batch that comes back declined takes the rest with it, so undo-all never turns
        // into a second consent prompt per change.
        var admin = pending.Where(ch => ch.NeedsAdmin && isBatchable(ch.UndoTaskId!)).ToList();
        var solo = pending.Where(ch => ch.NeedsAdmin && !isBatchable(ch.UndoTaskId!)).ToList();
        bool declined = false;

        for (int start = 0; start < admin.Count; start += MaxBatch)
        {
            var chunk = admin.Skip(start).Take(MaxBatch).ToList();
            // Only the rows whose bit is clear were reversed.
            int code, mask;
            try { code = await RunElevated(UndoBatchTaskId, BuildBatchArgs(chunk)); }
            catch (Exception ex) { Log.Error("changes.undo_all", ex); code = 1; }
            mask = BatchFailedMask(code, chunk.Count);

            for (int i = 0; i < chunk.Count; i++)
            {
                // Bit i corresponds to chunk[i], in the same order BuildBatchArgs wrote them.
                if ((mask & (1 << i)) == 0) { ok++; done.Add(chunk[i].Id); }
                else failed++;
            }
            // -1 or -2 is treated as a declined prompt. The admin rows not yet sent are counted as
            // failed and no further batch is attempted. Example: 70 admin rows, start 30, chunk 30
            // gives 70 - 30 - 30 = 10 more failures.
            if (code is -1 or Elevation.TimedOut) { failed += admin.Count - start - chunk.Count; declined = true; break; }
        }

        foreach (var e in solo)
        {
            // Once a prompt is declined, the remaining solo rows count as failed without prompting
            // again.
            if (declined) { failed++; continue; }
            int code;
            try { code = await RunElevated(e.UndoTaskId!, e.UndoArgs); }
            catch (Exception ex) { Log.Error("changes.undo_all", ex); code = 1; }
            if (code == 0) { ok++; done.Add(e.Id); }
            else { failed++; if (code is -1 or Elevation.TimedOut) declined = true; }
        }

        // Local rows need no consent, so they still run after a decline.
        foreach (var e in pending.Where(ch => !ch.NeedsAdmin))
        {
            bool one;
            try { one = await RunLocal(e); }
            catch (Exception ex) { Log.Error("changes.undo_all", ex); one = false; }
            if (one) { ok++; done.Add(e.Id); }
            else failed++;
        }

        // All successes are marked in one file write rather than one write per row.
        if (done.Count > 0) MarkUndone(done);
        Log.Write("changes", $"undo all: {ok} ok, {failed} failed");
        RaiseChanged();
        return (ok, failed);
    }

    /// <summary>
    /// Rows in the order they should be reversed: newest first, rows already undone or that cannot
    /// be undone left out. Later rows first for equal timestamps.
    /// </summary>
    internal static List<SystemChange> OrderForUndoAll(IEnumerable<SystemChange> items)
    {
        // The index is captured before filtering, so rows with equal timestamps are reversed in
        // the opposite order to how they appear in the file.
        return items
            .Select((e, i) => (e, i))
            .Where(t => !t.e.Undone && t.e.UndoTaskId != null)
            .OrderByDescending(t => t.e.WhenUtc)
            .ThenByDescending(t => t.i)
            .Select(t => t.e)
            .ToList();
    }

    /// <summary>
    /// The helper's command line for one batch: the row count, then per row the task id, the count
    /// of its arguments and the arguments, every number in <see cref="System.Globalization.CultureInfo.InvariantCulture"/>.
    /// </summary>
    internal static string[] BuildBatchArgs(IReadOnlyList<SystemChange> items)
    {
        var args = new List<string> { items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        foreach (var e in items)
        {
            args.Add(e.UndoTaskId!);
            args.Add(e.UndoArgs.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            args.AddRange(e.UndoArgs);
        }
        return args.ToArray();
    }

    /// <summary>Null on any malformation, so a mangled command line runs nothing.</summary>
    internal static List<(string TaskId, string[] Args)>? ParseBatchArgs(string[] args)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "-1", "+3" and " 3" all fail
        // here. The count must also be 1 to MaxBatch.
        if (args.Length < 1
            || !int.TryParse(args[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int n)
            || n < 1 || n > MaxBatch) return null;
        var rows = new List<(string, string[])>();
        int at = 1;
        for (int i = 0; i < n; i++)
        {
            // Each row needs at least its task id and its argument count.
            if (at + 1 >= args.Length) return null;
            string taskId = args[at++];
            if (!int.TryParse(args[at++], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int len)
                || len < 0 || len > 16 || at + len > args.Length) return null;
            rows.Add((taskId, args.Skip(at).Take(len).ToArray()));
            at += len;
        }
        // Extra arguments after the last row also reject the whole command line.
        return at == args.Length ? rows : null;
    }

    /// <summary>
    /// Lowest <paramref name="count"/> bits: which rows failed. Any nonzero code without
    /// <see cref="BatchPartialFlag"/> means every row failed.
    /// </summary>
    internal static int BatchFailedMask(int code, int count)
    {
        // With count at 31 or more, 1 << count would reach or pass the sign bit, so all bits are
        // taken as -1. For count 3 the mask is (1 << 3) - 1 = 7, binary 111.
        int all = count >= 31 ? -1 : (1 << count) - 1;
        if (code == 0) return 0;
        // The partial flag is honoured only on positive codes, so -1, -2 or any other negative
        // code marks every row failed. Example: code 0x40000005 with count 3 gives mask 5, meaning
        // rows 0 and 2 failed and row 1 was reversed.
        if (code > 0 && (code & BatchPartialFlag) != 0) return code & all;
        return all;
    }

    /// <summary>
    /// The elevated side of a batch: 0 everything reverted, 3 the arguments could not be parsed,
    /// otherwise <see cref="BatchPartialFlag"/> with one bit per row that failed.
    /// </summary>
    internal static int HandleUndoBatch(string[] args)
    {
        var rows = ParseBatchArgs(args);
        if (rows == null) return 3;
        int mask = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var (taskId, rowArgs) = rows[i];
            // Never reenter the batch, and never follow an id that is not an undo task.
            int code = string.Equals(taskId, UndoBatchTaskId, StringComparison.OrdinalIgnoreCase)
                || !Elevation.IsUndoTask(taskId)
                    ? 2
                    : Elevation.Invoke(taskId, rowArgs);
            Log.Write("changes.batch", $"{taskId}: exit {code}");
            if (code != 0) mask |= 1 << i;
        }
        // Bit i stands for row i. With at most 30 rows, the highest row bit is bit 29, below the
        // flag at bit 30, so the two never overlap. A fully successful batch returns plain 0, not
        // the flag alone.
        return mask == 0 ? 0 : BatchPartialFlag | mask;
    }

    private static Task<int> RunElevated(string taskId, string[] args)
        => ElevatedRunnerOverride != null
            ? ElevatedRunnerOverride(taskId, args)
            : Elevation.RunAsync(taskId, args);

    /// <summary>One local undo through its registered handler.</summary>
    private static async Task<bool> RunLocal(SystemChange e)
    {
        Func<string[], Task<bool>>? h;
        // The handler table is read under Gate because RegisterLocalUndo can write to it at the
        // same time.
        lock (Gate) LocalHandlers.TryGetValue(e.UndoTaskId!, out h);
        if (h == null)
        {
            Log.Write("changes", "no local undo handler for " + e.UndoTaskId);
            return false;
        }
        return await h(e.UndoArgs);
    }

    private static void MarkUndone(IReadOnlyCollection<string> ids)
    {
        if (InElevatedProcess) return;
        var set = ids.ToHashSet();
        lock (Gate)
        {
            // Through Mutate, not Load + Save, so a concurrent Record is not overwritten.
            Mutate(list =>
            {
                for (int i = 0; i < list.Count; i++)
                    if (set.Contains(list[i].Id)) list[i] = list[i] with { Undone = true };
            });
        }
    }

    /// <summary>
    /// Cross-process read-modify-write: reload from disk inside the lock so another
    /// process's row cannot be overwritten by a read taken before it landed.
    /// </summary>
    private static void Mutate(Action<List<SystemChange>> edit)
    {
        bool locked = false;
        // After 3 seconds without the lock, the write goes ahead unlocked.
        try { locked = FileLock.WaitOne(TimeSpan.FromSeconds(3)); }
        catch (AbandonedMutexException) { locked = true; } // the previous owner crashed; the file is still whole
        catch { } // mutex unusable: proceed unlocked rather than drop the write
        try
        {
            // Clearing the stamp forces Load to reread the file inside the lock, even if the
            // cached copy looks current.
            _stamp = default;
            var list = Load();
            // With no copy ever read, an empty list must not replace the rows on disk.
            if (_items == null) throw new IOException("The change ledger could not be read.");
            edit(list);
            Save(list);
        }
        finally
        {
            // The mutex is released only when it was acquired, whether by the wait or through an
            // abandoned owner.
            if (locked) { try { FileLock.ReleaseMutex(); } catch { } }
        }
    }

    private static (DateTime Ts, long Len) Stamp()
    {
        // Write time and length only tell whether the file is still what we last read or wrote.
        try
        {
            var fi = new FileInfo(FilePath);
            // A missing file gets (MinValue, -1), which differs from default, so an absent ledger
            // can be cached as empty.
            return fi.Exists ? (fi.LastWriteTimeUtc, fi.Length) : (DateTime.MinValue, -1L);
        }
        catch { return default; }
    }

    private static List<SystemChange> Load()
    {
        var now = Stamp();
        // Stamp returns default when it cannot read the file, and a default stamp never validates
        // the cache, so the next read goes to disk.
        if (_items != null && now == _stamp && now != default) return _items;

        var list = new List<SystemChange>();
        try
        {
            if (File.Exists(FilePath))
            {
                var stored = JsonSerializer.Deserialize<List<SystemChange>>(File.ReadAllText(FilePath), Json);
                if (stored != null)
                    list.AddRange(stored.Where(e => e != null && !string.IsNullOrEmpty(e.Id))
                        .Select(e => e with { UndoArgs = e.UndoArgs ?? Array.Empty<string>() }));
            }
        }
        catch (Exception ex)
        {
            // Keep the previous copy rather than presenting an empty ledger and then writing it.
            Log.Error("changes.load", ex);
            // If no earlier copy exists, the empty list below is returned but not cached.
            if (_items != null) return _items;
            return list;
        }
        _items = list;
        _stamp = now;
        return list;
    }

    private static void Save(List<SystemChange> list)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is written to a temporary name and then moved over the real one, so a reader
        // sees either the old file or the new one, never half of one.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json));
        File.Move(tmp, path, overwrite: true);
        _items = list;
        // The stamp is taken after the move, so this process's own write does not trigger a
        // reload.
        _stamp = Stamp();
    }

    private static void RaiseChanged()
    {
        // An exception from a subscriber is logged and not passed back to the caller that recorded
        // or undid a change.
        try { Changed?.Invoke(); } catch (Exception ex) { Log.Error("changes.event", ex); }
    }

    /// <summary>Tests only: drop the cached file so the next read hits disk.</summary>
    internal static void ResetForTests()
    {
        lock (Gate) { _items = null; _stamp = default; LocalHandlers.Clear(); }
    }
}

/// <summary>
/// Diverts the app's own data folder for a test session. This build never diverts.
/// </summary>
public static class TestSandbox
{
    /// <summary>The divert folder for a test process; always null in this build.</summary>
    public static string? DataDir => null;

    public static bool Active => DataDir != null;

    /// <summary>".test", or empty, to suffix an interprocess channel name with.</summary>
    public static string Tag => Active ? ".test" : "";

    /// <summary>Window-title suffix while diverted.</summary>
    public static string Label => Active ? " (test)" : "";
}
