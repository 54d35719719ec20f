using System.Diagnostics;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// The Boost button: asks every app to hand back memory it is not using (its working set is
/// trimmed; nothing is closed), optionally cleans the temporary files, and keeps a short history
/// for the weekly line. Browsers and call or meeting apps (<see cref="ProtectedApps"/>) are never
/// touched.
/// </summary>
internal static class MemoryBoost
{
    /// <summary>One finished boost. A cancelled result with a zero Duration means another boost
    /// was already running and this one never started.</summary>
    public sealed record Result(bool Cancelled, TimeSpan Duration, int RamBeforePercent, int RamAfterPercent,
        long FreedRamBytes, long TempFreedBytes);

    /// <summary>What the history keeps of a boost.</summary>
    public sealed record Entry(DateTime At, bool Auto, long RamFreed, long TempFreed);

    private const string HistoryKey = "boost.history";
    private const int HistoryMax = 200;

    private static int _running;

    public static bool IsRunning => Volatile.Read(ref _running) == 1;

    /// <summary>The latest boost, or null when there has been none.</summary>
    public static Entry? Last => History().LastOrDefault();

    /// <summary>Size and count of the files in the user's temporary folder.</summary>
    public static Task<(long Bytes, int Files)> UserTempSizeAsync(CancellationToken ct) =>
        Task.Run(() => FileOps.Measure(Path.GetTempPath(), ct), ct);

    /// <summary>Boosts since Monday: how many, temporary files freed, memory freed.</summary>
    public static (int Boosts, long Temp, long Ram) ThisWeek()
    {
        var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
        var week = History().Where(e => e.At >= monday).ToList();
        return (week.Count, week.Sum(e => e.TempFreed), week.Sum(e => e.RamFreed));
    }

    public static Task<Result> RunAsync(bool cleanTemp, IProgress<string>? p, CancellationToken ct = default) =>
        RunCoreAsync(cleanTemp, false, p, ct);

    /// <param name="auto">Started by Smart boost rather than by the user.</param>
    public static async Task<Result> RunCoreAsync(bool cleanTemp, bool auto, IProgress<string>? p, CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return new Result(true, TimeSpan.Zero, 0, 0, 0, 0);
        var sw = Stopwatch.StartNew();
        int beforePct = 0;
        long temp = 0;
        try
        {
            var before = Native.Memory();
            beforePct = (int)before.dwMemoryLoad;
            p?.Report("Freeing memory…");
            int trimmed = await Task.Run(() => TrimAll(ct), ct);

            bool cancelled = false;
            if (cleanTemp)
            {
                p?.Report("Cleaning temporary files…");
                var r = await CleanupEngine.CleanAsync(["user_temp"], p, ct,
                    auto ? "Smart boost: temporary files" : "Boost: temporary files");
                temp = r.FreedBytes;
                cancelled = r.Cancelled;
            }

            // Windows takes a moment to move trimmed pages to the free list.
            p?.Report("Measuring…");
            await Task.Delay(TimeSpan.FromSeconds(1.5), ct);
            var after = Native.Memory();
            long freed = Math.Max(0, (long)after.ullAvailPhys - (long)before.ullAvailPhys);
            Remember(new Entry(DateTime.Now, auto, freed, temp));
            Log.Write("boost.run", $"{(auto ? "smart" : "manual")} boost: {trimmed} apps trimmed, {freed} bytes of memory and {temp} bytes of temporary files freed");
            return new Result(cancelled, sw.Elapsed, beforePct, (int)after.dwMemoryLoad, freed, temp);
        }
        catch (OperationCanceledException)
        {
            return new Result(true, sw.Elapsed, beforePct, beforePct, 0, temp);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>Trims the working set of every app of this session the user may touch; returns
    /// how many were trimmed. Services (session 0), other users' and elevated apps are skipped.</summary>
    private static int TrimAll(CancellationToken ct)
    {
        int session = Process.GetCurrentProcess().SessionId;
        int n = 0;
        foreach (var proc in Process.GetProcesses())
        {
            using (proc)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    if (proc.SessionId != session || ProtectedApps.IsCallOrBrowser(proc.ProcessName)) continue;
                    if (Native.EmptyWorkingSet(proc.Handle)) n++;
                }
                catch { /* gone, or not ours to open */ }
            }
        }
        return n;
    }

    private static List<Entry> History()
    {
        try { return Settings.Get(HistoryKey, new List<Entry>()); }
        catch { return []; }
    }

    private static void Remember(Entry e)
    {
        try
        {
            var list = History();
            list.Add(e);
            Settings.Set(HistoryKey, list.Skip(Math.Max(0, list.Count - HistoryMax)).ToList());
        }
        catch (Exception ex) { Log.Error("boost.history", ex); }
    }
}
