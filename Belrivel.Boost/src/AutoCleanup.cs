using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// Automatic cleanup: while Belrivel runs and Premium is active, the safe categories (never one
/// that needs administrator approval) are cleaned on a schedule. Off by default, and skipped while
/// the PC runs on battery.
/// </summary>
internal static class AutoCleanup
{
    private const string KEnabled = "boost.autoclean";
    private const string KDays = "boost.autoclean.days";
    private const string KBin = "boost.autoclean.bin";
    private const string KLast = "boost.autoclean.last";
    private const string KFreed = "boost.autoclean.freed";

    /// <summary>How often a run is due is checked; the page promises "within the next half hour".</summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(30);

    /// <summary>The schedules offered, in days.</summary>
    public static readonly int[] Intervals = [1, 7, 14, 30];

    public static string IntervalLabel(int days) => days switch
    {
        1 => "Every day",
        7 => "Every week",
        14 => "Every two weeks",
        30 => "Every month",
        _ => $"Every {days} days",
    };

    public static bool Enabled
    {
        get { try { return Settings.Get(KEnabled, false); } catch { return false; } }
        set => Settings.Set(KEnabled, value);
    }

    public static int IntervalDays
    {
        get { try { return Settings.Get(KDays, 7); } catch { return 7; } }
        set => Settings.Set(KDays, value);
    }

    public static bool IncludeRecycleBin
    {
        get { try { return Settings.Get(KBin, false); } catch { return false; } }
        set => Settings.Set(KBin, value);
    }

    /// <summary>The categories a run cleans: on by default, no administrator approval, not left
    /// to Windows, and never the Recycle Bin (that only with <see cref="IncludeRecycleBin"/>).</summary>
    public static string[] SafeIds => CleanupEngine.Categories
        .Where(c => c.DefaultOn && !c.NeedsAdmin && !c.LaunchOnly && c.Id != "recycle_bin")
        .Select(c => c.Id).ToArray();

    public static DateTime? LastRun => Settings.Get<DateTime?>(KLast, null);

    public static long LastFreed => Settings.Get(KFreed, 0L);

    /// <summary>When the next run is due; null while automatic cleanup is off. Never run before
    /// means due now.</summary>
    public static DateTime? NextRun() =>
        !Enabled ? null : LastRun is { } last ? last.AddDays(IntervalDays) : DateTime.Now;

    /// <summary>The background loop; runs until cancelled.</summary>
    public static async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Premium and the switch are read on every pass, so turning either off stops the
                // schedule by the next check.
                if (Premium.IsActive && NextRun() is { } due && due <= DateTime.Now)
                {
                    if (Native.OnBattery()) Log.Write("boost.autoclean", "due, skipped: on battery");
                    else await RunAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { Log.Error("boost.autoclean", e); }

            try { await Task.Delay(CheckEvery, ct); } catch (OperationCanceledException) { break; }
        }
    }

    private static async Task RunAsync(CancellationToken ct)
    {
        var ids = SafeIds.ToList();
        if (IncludeRecycleBin) ids.Add("recycle_bin");
        var r = await CleanupEngine.CleanAsync(ids, null, ct, "Automatic cleanup");
        // A cancelled run (the app closing) is not counted, so it runs again next time.
        if (r.Cancelled) return;
        Settings.Set(KLast, DateTime.Now);
        Settings.Set(KFreed, r.FreedBytes);
        if (r.FreedBytes > 0) ProtectionHub.RequestRefresh();
    }
}
