namespace Belrivel.Scan;

using Belrivel.Core;
using Microsoft.Win32;

/// <summary>App-side coordination: single scan at a time, live progress,
/// persistence, mark-safe, and the 24h daily background scan.</summary>
public static class ScanService
{
    /// <summary>
    /// Guards the scan state fields and _last; also taken while a scan starts so only one caller
    /// can win the IsScanning check.
    /// </summary>
    static readonly object Gate = new();
    static ScanResult? _last;
    static bool _lastLoaded;
    static CancellationTokenSource? _cts;

    public static event EventHandler? Changed;

    public static bool IsScanning { get; private set; }
    public static bool IsDailyRun { get; private set; }
    public static ScanProgress? Progress { get; private set; }

    public static bool DailyEnabled
    {
        get => Settings.Get("scan.daily", true);
        set
        {
            Settings.Set("scan.daily", value);
            RaiseChanged();
        }
    }

    public static bool IncludeDefender
    {
        get => Settings.Get("scan.include_defender", true);
        set => Settings.Set("scan.include_defender", value);
    }

    /// <summary>
    /// Loads the stored result lazily on first read, then keeps it in memory; _lastLoaded stays
    /// true even when nothing was stored, so a missing file is read only once.
    /// </summary>
    public static ScanResult? Last
    {
        get
        {
            lock (Gate)
            {
                if (!_lastLoaded)
                {
                    _lastLoaded = true;
                    _last = ScanStore.LoadLast();
                    // Apply retention rules to historical results as well, so stale findings
                    // disappear even before the next scan.
                    if (_last is not null && Retally(_last)) ScanStore.SaveLast(_last);
                }
                return _last;
            }
        }
    }

    internal static void RaiseChanged() => Changed?.Invoke(null, EventArgs.Empty);

    public static async Task<ScanResult?> RunAsync(bool includeDefender, bool daily = false)
    {
        CancellationTokenSource cts;
        lock (Gate)
        {
            // A second caller gets null instead of a parallel scan, the same value a failed scan
            // returns.
            if (IsScanning) return null;
            IsScanning = true;
            IsDailyRun = daily;
            // The local copy lets finally dispose this exact source even after _cts is cleared or
            // replaced.
            _cts = cts = new CancellationTokenSource();
        }
        Progress = new ScanProgress(0, null, "Starting…");
        RaiseChanged();

        var options = new ScanOptions
        {
            StartDefenderScan = includeDefender && !daily, // daily = quick-scan-grade cost only
            ReadDefenderHistory = true,
            Daily = daily,
        };
        ScanResult? result = null;
        try
        {
            // The progress callback runs on whatever thread the engine reports from, so Changed
            // handlers may be raised off the UI thread.
            result = await Task.Run(() => ScanEngine.RunAsync(options, new DirectProgress(p =>
            {
                Progress = p;
                RaiseChanged();
            }), cts.Token));

            // A cancelled scan never replaces the stored result or the last-scan time, so the
            // daily loop still sees the previous scan's age.
            if (!result.Cancelled)
            {
                lock (Gate) { _last = result; _lastLoaded = true; }
                ScanStore.SaveLast(result);
                Settings.Set("scan.last_at", result.StartedAt);
                Analytics.Event("scan_done", new Dictionary<string, object?>
                {
                    ["daily"] = daily,
                    ["critical"] = result.Critical,
                    ["high"] = result.High,
                    ["review"] = result.Review,
                    ["files"] = result.FilesChecked,
                    ["sec"] = result.DurationMs / 1000,
                });
            }
        }
        catch (Exception e) { Belrivel.Core.Log.Error("scan.run", e); }
        finally
        {
            // Cleared under the lock before disposing, so Cancel never reaches a disposed source
            // through _cts.
            lock (Gate) { IsScanning = false; IsDailyRun = false; _cts = null; }
            cts.Dispose();
            Progress = null;
            RaiseChanged();
            // "Clear from list" or other state changes must show up immediately too.
            ProtectionHub.RequestRefresh();
        }
        return result;
    }

    /// <summary>
    /// Does nothing when no scan is running, because _cts is null then.
    /// </summary>
    public static void Cancel() { lock (Gate) _cts?.Cancel(); }

    /// <summary>Removes one finding from the current result (after the user cleared it manually).</summary>
    public static void Resolve(Finding f)
    {
        lock (Gate)
        {
            if (_last is null) return;
            // Matches by Id, so every entry sharing that Id is removed, not just this instance.
            _last.Items = [.. _last.Items.Where(i => i.Id != f.Id)];
            ScanStore.SaveLast(_last);
        }
        RaiseChanged();
        ProtectionHub.RequestRefresh();
    }

    public static void MarkSafe(Finding f)
    {
        // The Id is stored before the finding is removed, so later Retally passes and new results
        // also drop it.
        ScanStore.AddAllowed(f.Id);
        Log.Write("scan.action", "mark safe " + f.Id);
        Resolve(f);
    }

    /// <summary>Clears findings only. Deliberately does NOT touch daily-scan schedule or exclusions.</summary>
    public static void ClearResults()
    {
        // _lastLoaded is set true so the next Last read does not reload the file that was just
        // deleted.
        lock (Gate) { _last = null; _lastLoaded = true; ScanStore.SaveLast(null); }
        RaiseChanged();
        ProtectionHub.RequestRefresh();
    }

    /// <summary>Re-applies the retention rules to the stored result so stale rows disappear
    /// without the user having to clear results manually.</summary>
    public static void RetallyNow()
    {
        bool changed;
        lock (Gate)
        {
            // Last takes Gate again; this works because Monitor locks are reentrant on the same
            // thread.
            var last = Last;
            changed = last is not null && Retally(last);
            if (changed) ScanStore.SaveLast(last);
        }
        if (changed) ProtectionHub.RequestRefresh();
    }

    /// <summary>"Reset marked safe" must also make those findings visible again.</summary>
    public static void ResetMarkedSafe()
    {
        // Only the allow list is cleared; findings already removed from the stored result do not
        // come back until the next scan.
        ScanStore.ClearAllowed();
        RaiseChanged();
    }

    /// <summary>Called by the exclusions section so ScanProtectionSource rebuilds immediately
    /// instead of waiting for the next full scan.</summary>
    public static void NotifyDisabledChanged()
    {
        RaiseChanged();
        ProtectionHub.RequestRefresh();
    }

    /// <summary>Drops findings from a stored result that were marked safe or whose evidence
    /// no longer exists. Returns true when anything changed so the UI updates.</summary>
    internal static bool Retally(ScanResult r)
    {
        // CanClear touches the file system and registry for each finding, so this costs one check
        // per item.
        var keep = r.Items.Where(i => !CanClear(i)).ToList();
        if (keep.Count == r.Items.Count) return false;
        r.Items = keep;
        return true;
    }

    /// <summary>True when a finding is marked safe or the file, Run value or proxy setting
    /// behind it is gone.</summary>
    internal static bool CanClear(Finding i)
    {
        if (ScanStore.IsAllowed(i.Id)) return true;
        try
        {
            switch (i.Kind)
            {
                case FindingKind.StartupFile:
                case FindingKind.File:
                    // A file finding without a path is never cleared automatically.
                    return i.Path is not null && !File.Exists(i.Path);
                case FindingKind.RunValue:
                    // Any hive value other than exactly "HKLM" falls back to the current user
                    // hive; a missing subkey counts as gone.
                    using (var key = (i.Data.GetValueOrDefault("hive") == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser)
                               .OpenSubKey(i.Data.GetValueOrDefault("key") ?? ""))
                        return key?.GetValue(i.Data.GetValueOrDefault("name") ?? "") is null;
                case FindingKind.Proxy:
                    // The proxy finding clears only when the manual proxy is off and no
                    // auto-config script is set.
                    using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                        return !(key?.GetValue("ProxyEnable") is int enabled && enabled != 0)
                               && key?.GetValue("AutoConfigURL") is null;
            }
        }
        catch { }
        return false;
    }

    // ---------------------------------------------------------------- daily

    /// <summary>One scan per day when the PC is idle. Quiet, low priority, cancellable.</summary>
    internal static async Task DailyLoopAsync(CancellationToken ct)
    {
        // Waits after startup before the first check; cancellation during this wait ends the loop
        // quietly.
        try { await Task.Delay(TimeSpan.FromMinutes(3), ct); } catch (OperationCanceledException) { return; }
        var deferUntil = System.DateTime.MinValue;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (DailyEnabled && Premium.IsActive && !IsScanning && System.DateTime.Now >= deferUntil)
                {
                    // Falls back to the saved timestamp when no result is stored, e.g. after
                    // ClearResults.
                    var last = Last?.StartedAt ?? Settings.Get<System.DateTime>("scan.last_at", System.DateTime.MinValue);
                    // Runs only when over 24 h have passed and the user has been idle for more
                    // than 2 minutes; otherwise it checks again in 15 minutes.
                    if (System.DateTime.Now - last > TimeSpan.FromHours(24) && Idle.Since > TimeSpan.FromMinutes(2))
                    {
                        Log.Write("scan.daily", "starting daily scan");
                        // Null here means another scan was already running or the scan threw;
                        // neither sets a deferral.
                        var r = await RunAsync(includeDefender: false, daily: true);
                        if (r is { Cancelled: false }) NotifyDaily(r);
                        else if (r is { Cancelled: true }) deferUntil = System.DateTime.Now.AddHours(6);
                    }
                }
            }
            catch (Exception e) { Belrivel.Core.Log.Error("scan.daily", e); }

            try { await Task.Delay(TimeSpan.FromMinutes(15), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    static void NotifyDaily(ScanResult r)
    {
        var actionable = r.Critical + r.High;
        if (actionable > 0)
        {
            // Critical + High > 0 is assumed to mean at least one item at High or above remains,
            // otherwise First would throw.
            var worst = r.Items.Where(i => i.Severity >= Severity.High).OrderByDescending(i => i.Severity).First();
            Notify.Show(NotifyKind.Warning,
                actionable == 1 ? "Daily scan found 1 threat" : $"Daily scan found {actionable} threats",
                worst.Title + (actionable > 1 ? $" and {actionable - 1} more" : "") + ". Open Scan for Threats to fix it.",
                "scan");
        }
        else
        {
            Notify.Show(NotifyKind.Good, "Daily scan clean",
                $"No threats · {r.FilesChecked:N0} files and {r.StartupChecked} startup items checked" +
                (r.Review > 0 ? $" · {r.Review} to review" : "") + ".", "scan");
        }
    }

    /// <summary>Reports progress synchronously on the reporting thread.</summary>
    sealed class DirectProgress(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
