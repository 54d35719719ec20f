using System;
using System.Threading.Tasks;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// The background side of PC Boost. It samples memory every thirty seconds and,
/// while Premium is active and the switch is on, frees memory that stays high
/// and notes when temporary files pile up. Off by default; the
/// <see cref="BoostPage"/> switch turns it on.
/// </summary>
internal static class SmartBoost
{
    /// <summary>
    /// Memory counts as high only strictly above this percent; exactly 90% resets the run of high
    /// samples.
    /// </summary>
    private const int HighPercent = 90;
    /// <summary>
    /// The run must last this many consecutive samples, so 6 × 30 s is about three minutes.
    /// </summary>
    private const int HighSamples = 6;          // about three minutes at the sample rate
    /// <summary>
    /// One gibibyte: 1 × 1024 × 1024 × 1024 = 1,073,741,824 bytes.
    /// </summary>
    private const long TempLimit = 1L * 1024 * 1024 * 1024;

    private static readonly TimeSpan Sample = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TempEvery = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Two automatic boosts are always at least this far apart, even if memory stays high the whole
    /// time.
    /// </summary>
    private static readonly TimeSpan AutoCooldown = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan IdleNeeded = TimeSpan.FromMinutes(2);
    // At most one note every six hours.
    private static readonly TimeSpan NoteGap = TimeSpan.FromHours(6);

    public static bool Enabled
    {
        // A settings failure reads as off, so the loop never acts on an unreadable switch.
        get { try { return Settings.Get("boost.smart", false); } catch { return false; } }
        set { try { Settings.Set("boost.smart", value); } catch (Exception e) { Core.Log.Error("boost.smart.set", e); } }
    }

    /// <summary>The whole background feature; runs until cancelled.</summary>
    public static async Task LoopAsync(System.Threading.CancellationToken ct)
    {
        // These live only for the life of the loop, so a restart begins with no high run and both
        // checks due at once.
        int high = 0;
        var lastAuto = DateTime.MinValue;
        var lastTemp = DateTime.MinValue;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Premium and the switch are read on every pass, so turning either off stops the
                // work by the next sample.
                if (Premium.IsActive && Enabled)
                {
                    int pct = SystemStatus.RamPercent;
                    // Any sample at or below the limit resets the count; only an unbroken run
                    // reaches HighSamples.
                    high = pct > HighPercent ? high + 1 : 0;

                    // High memory: free it, but only while the user is away.
                    if (high >= HighSamples
                        && DateTime.Now - lastAuto > AutoCooldown
                        && !MemoryBoost.IsRunning
                        && Native.IdleFor() >= IdleNeeded)
                    {
                        // The count and the cooldown are reset before awaiting, so a boost that
                        // throws is not retried every sample.
                        high = 0;
                        lastAuto = DateTime.Now;
                        var result = await MemoryBoost.RunCoreAsync(false, true, null, ct);
                        if (!result.Cancelled)
                        {
                            Note("Memory boosted",
                                "Memory was over " + HighPercent + "% for a few minutes. Belrivel freed " +
                                Fmt.Bytes(result.FreedRamBytes) + " and it is now " + result.RamAfterPercent + "%.");
                        }
                    }

                    // Temporary files: a note only, nothing is deleted.
                    if (DateTime.Now - lastTemp > TempEvery)
                    {
                        // The time is stamped before measuring, so a failing measurement still
                        // waits TempEvery before the next try.
                        lastTemp = DateTime.Now;
                        var (t, _) = await MemoryBoost.UserTempSizeAsync(ct);
                        if (t > TempLimit)
                        {
                            Note("Temporary files are piling up",
                                Fmt.Bytes(t) + " of temporary files are taking space. Open PC Boost to clean them.");
                        }
                    }
                }
                else
                {
                    // Leaving a high run counted while paused would let one sample after resuming
                    // trigger a boost.
                    high = 0;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { Core.Log.Error("boost.smart", e); }

            // Cancelling during the wait ends the loop; without the catch it would escape the
            // method as an exception.
            try { await Task.Delay(Sample, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Tells the user what the background loop did, at most once per
    /// <see cref="NoteGap"/>.</summary>
    private static void Note(string title, string body)
    {
        try
        {
            // With no stored time the default is DateTime.MinValue, so the first note always
            // shows.
            var last = Settings.Get("boost.smart.last_note", DateTime.MinValue);
            if (DateTime.Now - last < NoteGap)
            {
                Core.Log.Write("boost.smart", "note held (6 h budget): " + title);
                return;
            }
            // The time is stored before showing, so a failing Show still uses up the six-hour
            // budget.
            Settings.Set("boost.smart.last_note", DateTime.Now);
            Core.Notify.Show(NotifyKind.Good, title, body, "boost");
        }
        catch (Exception e) { Core.Log.Error("boost.smart.note", e); }
    }
}
