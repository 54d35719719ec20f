using System.Diagnostics;
using Belrivel.Core;

namespace Belrivel.Scan;

/// <summary>
/// The shared, thread-safe accumulator every check writes into: where findings go, where a check says what it is doing,
/// and how the overall percentage and time-remaining are kept honest across steps.
/// </summary>
public sealed class ScanContext
{
    public ScanOptions Options { get; }
    public CancellationToken Ct { get; }
    public ScanResult Result { get; } = new();

    private readonly IProgress<ScanProgress>? _progress;
    private readonly double[] _weights;
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private int _step;
    private double _frac;
    private string _text = "";
    /// <summary>
    /// Starts at -1000 so the first unforced report is never throttled.
    /// </summary>
    private long _lastReportMs = -1000;
    private double _etaSmooth = -1;
    private readonly object _gate = new();
    /// <summary>
    /// Finding ids are matched without regard to case, so ids differing only in letter case merge
    /// into one.
    /// </summary>
    private readonly Dictionary<string, Finding> _items = new(StringComparer.OrdinalIgnoreCase);

    internal ScanContext(ScanOptions o, IProgress<ScanProgress>? p, double[] weights, CancellationToken ct)
    {
        Options = o;
        _progress = p;
        _weights = weights;
        Ct = ct;
    }

    public TimeSpan Elapsed => _sw.Elapsed;

    /// <summary>Record one suspicious finding. The same issue turning up from two places (say a program listed as
    /// startup on the machine and then found re-added in the file sweep) is shown once, at the higher severity
    /// found, with the extra place noted on it.</summary>
    public void Add(Finding f)
    {
        // A finding the customer has said Ignore to on earlier scans isn't shown: it's left out here, so neither a
        // fresh scan nor the security window's own re-read — which both come through Add — mentions it.
        if (ScanStore.IsAllowed(f.Id)) { return; }
        lock (_gate)
        {
            if (!_items.TryGetValue(f.Id, out var cur))
            {
                _items[f.Id] = f;
                return;
            }
            // Only a strictly higher severity replaces the stored finding; an equal or lower one
            // just adds its detail to what is kept.
            if (f.Severity > cur.Severity)
            {
                // The detail of the incoming, more severe finding comes first, followed by the
                // detail of the one it replaces.
                f.Detail = MergeDetail(f.Detail, cur.Detail);
                _items[f.Id] = f;
                return;
            }
            cur.Detail = MergeDetail(cur.Detail, f.Detail);
        }
    }

    /// <summary>
    /// Text already present is not appended again, so the same place reported twice is noted once.
    /// </summary>
    private static string MergeDetail(string a, string b)
        => a.Contains(b) ? a : a + " · " + b;

    /// <summary>A check is telling the customer something that isn't a threat — e.g. why it could see only part of
    /// what's installed. Shown on the results screen.</summary>
    public void Note(string text) { lock (_gate) { Result.Notes.Add(text); } }

    internal void BeginStep(int index, string text)
    {
        _step = index;
        _frac = 0;
        _text = text;
        Report(force: true);
    }

    /// <summary>Report the current check's own progress, 0 to 1, with an optional detail line (e.g. "File sweep · a1b2c3d4…").</summary>
    public void StepProgress(double fraction, string? text = null)
    {
        _frac = Math.Clamp(fraction, 0, 1);
        if (text != null) _text = text;
        Report(force: false);
    }

    private void Report(bool force)
    {
        if (_progress == null) return;
        var ms = _sw.ElapsedMilliseconds;
        // Throttles unforced reports to one per 200 ms; step starts pass force so each new step's
        // text always shows.
        if (!force && ms - _lastReportMs < 200) return;
        _lastReportMs = ms;

        var total = _weights.Sum();
        // Steps before the current one count in full and the current one by its fraction; the
        // index is clamped so the final StepProgress(1) still lands inside the array. With weights
        // 1, 3, 2, step 1 at 0.5 gives done = 1 + 1.5 = 2.5 of 6, about 42%.
        var done = _weights.Take(_step).Sum() + _weights[Math.Min(_step, _weights.Length - 1)] * _frac;
        var f = total <= 0 ? 0 : done / total;

        int? left = null;
        // Below 4% done or in the first 1.5 s the extrapolation is too noisy, so no time left is
        // reported.
        if (f >= 0.04 && ms > 1500)
        {
            // Linear extrapolation from time spent so far: 30 s elapsed at 25% gives 30 × 0.75 /
            // 0.25 = 90 s left.
            var est = (ms / 1000.0) * (1 - f) / f;
            // Exponential smoothing (80% old, 20% new) keeps the shown time from jumping on every
            // report; the first estimate seeds it.
            _etaSmooth = _etaSmooth < 0 ? est : _etaSmooth * 0.8 + est * 0.2;
            left = (int)Math.Ceiling(_etaSmooth);
        }
        _progress.Report(new ScanProgress((int)Math.Round(f * 100), left, _text));
    }

    internal List<Finding> Snapshot()
    {
        lock (_gate)
        {
            // Ordering is most severe first, then by category and title, so the list comes out the
            // same whatever order the checks finished in.
            return _items.Values.OrderByDescending(i => i.Severity).ThenBy(i => i.Category).ThenBy(i => i.Title).ToList();
        }
    }
}

public static class ScanEngine
{
    /// <summary>Defender's own scan first (so malware it quarantines never shows up as a second finding), then the
    /// repo's own checks, in parallel-free order so progress is honest.</summary>
    public static async Task<ScanResult> RunAsync(ScanOptions options, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        var checks = new List<IScanCheck>();
        // The Defender step is only added when at least one Defender option is on, so the other
        // checks may start at index 0.
        if (options.StartDefenderScan || options.ReadDefenderHistory)
            checks.Add(new Checks.DefenderCheck(options.StartDefenderScan));
        checks.Add(new Checks.RemoteAccessCheck());
        checks.Add(new Checks.AutorunCheck());
        checks.Add(new Checks.FileSweep());
        checks.Add(new Checks.BrowserCheck());
        checks.Add(new Checks.NetworkCheck());

        // One weight per check, in the same order as the list, so a step index maps straight to
        // its weight.
        var ctx = new ScanContext(options, progress, checks.Select(c => c.Weight).ToArray(), ct);
        ctx.Result.StartedAt = DateTime.Now;
        ctx.Result.Daily = options.Daily;

        try
        {
            for (var i = 0; i < checks.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                ctx.BeginStep(i, checks[i].StepText);
                try
                {
                    // A deliberately-run scan runs like any other piece of work: its parallelism is how a machine
                    // scan gets to be routine at all. The Daily sweep is the opposite — a background job in a GUI
                    // app that must stay invisible and politely first-served — so it keeps its own dedicated
                    // BelowNormal-priority thread, run synchronously to completion with no async awaits inside it.
                    var check = checks[i];
                    if (!options.Daily)
                    {
                        await Task.Run(() => check.RunAsync(ctx), ct);
                    }
                    else
                    {
                        // Continuations run asynchronously so the awaiting loop doesn't resume on
                        // the dedicated low-priority thread when SetResult is called.
                        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        var th = new Thread(() =>
                        {
                            // Blocks this thread until the check finishes, and passes its result
                            // or exception to the awaiting loop through tcs.
                            try { check.RunAsync(ctx).GetAwaiter().GetResult(); tcs.SetResult(); }
                            catch (Exception ex) { tcs.SetException(ex); }
                        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "belrivel-daily-scan" };
                        th.Start();
                        await tcs.Task;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // A check that fails should be visible, not silent — the rest still run.
                    Belrivel.Core.Log.Error("scan." + checks[i].GetType().Name, ex);
                    // Trailing ellipsis and dots are trimmed from the step text so the note reads
                    // as one sentence.
                    ctx.Note(checks[i].StepText.TrimEnd('…', '.') + " could not finish (" + ex.Message + ").");
                }
                // Each step is marked complete even if it failed, so the percentage keeps moving
                // forward.
                ctx.StepProgress(1);
            }
        }
        catch (OperationCanceledException) { ctx.Result.Cancelled = true; }
        finally
        {
            // A full-reputation trust answer gathered during this scan must land on disk, even if the scan is
            // cancelled mid-way.
            Authenticode.Persist();
        }

        // Results are collected after the loop, so a cancelled scan still returns what it found up
        // to that point.
        ctx.Result.Items = ctx.Snapshot();
        ctx.Result.DurationMs = (long)ctx.Elapsed.TotalMilliseconds;
        // A final 100% report with zero time left is always sent, whether the scan finished or was
        // stopped.
        progress?.Report(new ScanProgress(100, 0, ctx.Result.Cancelled ? "Scan stopped" : "Done"));
        return ctx.Result;
    }
}

/// <summary>
/// The same trace every product-level change is written to, plus — for a change that means
/// writing a file a non-elevated copy of the tool can't already write — the elevation-proof backup of what was in
/// its place first, under AdminBackup's "Scan" area.
/// </summary>
internal static class ScanJournal
{
    public const string Area = "Scan for Threats";
    public const string UndoWhere = "Settings > System changes";

    /// <summary>Append one entry to the journal (never throws — a journal failure must not abort the work it describes).</summary>
    public static void Record(string title, string detail, string? undoTaskId = null,
        string[]? undoArgs = null, bool isAdmin = false)
    {
        // A null undoArgs is passed on as an empty array.
        try { SystemChanges.Record(Area, title, detail, undoTaskId, undoArgs ?? Array.Empty<string>(), isAdmin); }
        catch (Exception ex) { Belrivel.Core.Log.Error("scan.journal", ex); }
    }

    /// <summary>Make <paramref name="undoTaskId"/> undoable from this process (see SystemChanges.RegisterLocalUndo) —
    /// e.g. the context menu's one-click removal, which journals its removal through the elevated <c>--act</c> helper.</summary>
    public static void RegisterUndo(string undoTaskId, Func<string[], Task<bool>> handler)
    {
        try { SystemChanges.RegisterLocalUndo(undoTaskId, handler); }
        catch (Exception ex) { Belrivel.Core.Log.Error("scan.journal.register", ex); }
    }

    /// <summary>Save <paramref name="data"/> under AdminBackup ("Scan" area) so it survives this process not being
    /// elevated — through the same AdminSession channel <c>NetworkCheck</c> uses when it isn't.</summary>
    public static bool AdminSave(string area, string name, byte[] data)
    {
        try { return AdminBackup.Save(area, name, data); }
        catch (Exception ex) { Belrivel.Core.Log.Error("scan.adminbackup.save", ex); return false; }
    }

    /// <summary>Delete an elevation-proof backup the app no longer should hold — e.g. once the file it was protecting
    /// is on the keep-list and won't be removed.</summary>
    public static void AdminDelete(string area, string name)
    {
        try { AdminBackup.Delete(area, name); }
        catch (Exception ex) { Belrivel.Core.Log.Error("scan.adminbackup.delete", ex); }
    }

    /// <summary>Read back a backup written by <see cref="AdminSave"/> (see AdminBackup.Load).</summary>
    public static byte[]? AdminLoad(string area, string name)
    {
        try { return AdminBackup.Load(area, name); }
        catch (Exception ex) { Belrivel.Core.Log.Error("scan.adminbackup.load", ex); return null; }
    }
}
