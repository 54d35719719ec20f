/*
 * Runs one-click Windows repairs (taskbar and icon cache, DNS flush, IP renew, network reset,
 * scheduled restart, component cleanup, clipboard) and reads update status and quick-tool launch
 * targets. Each public action returns an (Ok, Message) pair ready for display and logs exceptions
 * instead of throwing. Network and cleanup actions run the system tool directly through Shell when
 * they can. When admin rights are needed, they call Elevation.RunAsync with a task id. In the
 * elevated child, RegisterElevated maps those ids to the Elev handlers, which check their
 * arguments, run fixed command lines through RunFixed and return small codes that the callers turn
 * into messages. Actions that cannot be undone are recorded in ToolboxJournal once they succeed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Boost;

/// <summary>Toolbox actions: taskbar repair, network fixes, disk cleanup, clipboard, update status and quick tools.</summary>
internal static class Toolbox
{
    /// <summary>Elevated task ids.</summary>
    public const string NetResetTask = "boost.netreset";
    /// <summary>
    /// Each id is used twice, by the Elevation.RunAsync call and by RegisterElevated, so renaming
    /// one side breaks the pairing.
    /// </summary>
    public const string RenewIpTask = "boost.renewip";
    public const string FlushDnsTask = "boost.flushdns";
    public const string DismTask = "boost.dism";

    // Fixed argument the Dism task accepts.
    private const string DismArg = "startcomponentcleanup";

    /// <summary>Exit code when the Dism job was stopped for running too long.</summary>
    internal const int DismExitStopped = 4;

    // RunFixed's result when the process was stopped for running too long.
    private const int FixedTimedOut = int.MinValue;

    /// <summary>
    /// Tools are started by full path under the system folder rather than by bare name.
    /// </summary>
    private static string Sys32 => Environment.GetFolderPath(Environment.SpecialFolder.System);
    private static string WinDir => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    #region Taskbar repair - explorer lifecycle (session-scoped, off the UI thread)

    // Only this session's shell; explorer processes of other sessions are left alone.
    // The caller disposes every returned process.
    private static List<Process> SessionExplorers()
    {
        // Explorer processes are compared against the session of this process.
        int session = Process.GetCurrentProcess().SessionId;
        var list = new List<Process>();
        foreach (Process p in Process.GetProcessesByName("explorer"))
        {
            // SessionId throws for a process that has already exited or cannot be queried, so such
            // processes are skipped.
            try
            {
                // The continue skips the Dispose below, so kept processes stay usable for the
                // caller.
                if (p.SessionId == session) { list.Add(p); continue; }
            }
            catch { }
            p.Dispose();
        }
        return list;
    }

    private static bool ExplorerRunning()
    {
        List<Process> procs = SessionExplorers();
        // Only the count matters here, so every handle is released at once.
        bool found = procs.Count > 0;
        foreach (Process p in procs) p.Dispose();
        return found;
    }

    // Kill every shell of this session, so no old taskbar stays up beside the new one.
    private static async Task<int> KillExplorerAsync()
    {
        List<Process> procs = SessionExplorers();
        int killed = 0;
        foreach (Process p in procs)
        {
            // All shells are killed before any wait starts, so they shut down together; a failed
            // kill is logged and the others still go ahead.
            try { p.Kill(); killed++; }
            catch (Exception ex) { Log.Write("boost.toolbox", "explorer kill: " + ex.Message); }
        }
        foreach (Process p in procs)
        {
            try
            {
                // Each wait is capped at 5 s and a timeout is swallowed, so with two shells the
                // worst case is about 10 s.
                using var cts = new CancellationTokenSource(5000);
                await p.WaitForExitAsync(cts.Token);
            }
            catch { }
            p.Dispose();
        }
        return killed;
    }

    // Waits up to waitMs for the shell to come back by itself, then starts it and waits up to 5 s more.
    private static async Task<bool> EnsureExplorerAsync(int waitMs)
    {
        // With waitMs 2000 the shell is polled about ten times at 200 ms before it is started by
        // hand.
        var wait = Stopwatch.StartNew();
        while (wait.ElapsedMilliseconds < waitMs)
        {
            if (ExplorerRunning()) return true;
            await Task.Delay(200);
        }
        try
        {
            // If explorer.exe is missing from the Windows folder, the bare name is left for the
            // shell to resolve.
            string p = Path.Combine(WinDir, "explorer.exe");
            var psi = new ProcessStartInfo(File.Exists(p) ? p : "explorer.exe") { UseShellExecute = true };
            // Only the handle is released; the started shell keeps running.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.explorer", ex);
            return false;
        }
        // 25 polls of 200 ms give the started shell the 5 s described above.
        for (int i = 0; i < 25; i++)
        {
            if (ExplorerRunning()) return true;
            await Task.Delay(200);
        }
        // One last check after the polling loop ends.
        return ExplorerRunning();
    }

    /// <summary>
    /// Task.Run keeps the process enumeration and the waits off the UI thread.
    /// </summary>
    public static Task<(bool Ok, string Message)> RestartExplorerAsync() => Task.Run(async () =>
    {
        try
        {
            await KillExplorerAsync();
            // A 2 s grace period lets Windows restart the shell itself before a second copy is
            // started.
            return await EnsureExplorerAsync(2000)
                ? (true, "File Explorer restarted.")
                : (false, "File Explorer did not come back. Press Ctrl+Shift+Esc, choose Run new task and type explorer.");
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.explorer", ex);
            return (false, "Could not restart File Explorer: " + ex.Message);
        }
    });
    /// <summary>
    /// The shell is killed first so that the icon cache files it holds open can be deleted.
    /// </summary>
    public static Task<(bool Ok, string Message)> RepairTaskbarAsync() => Task.Run(async () =>
    {
        try
        {
            await KillExplorerAsync();
            await Task.Delay(300);

            // In use or protected files are skipped; a reboot after the repair clears them.
            int deleted = 0, skipped = 0;
            // Candidate files are IconCache.db in local app data and every iconcache_*.db under
            // Microsoft\Windows\Explorer.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var targets = new List<string>();
            string db = Path.Combine(local, "IconCache.db");
            if (File.Exists(db)) targets.Add(db);
            string perUser = Path.Combine(local, @"Microsoft\Windows\Explorer");
            // If listing the folder fails, only IconCache.db is tried.
            try { if (Directory.Exists(perUser)) targets.AddRange(Directory.GetFiles(perUser, "iconcache_*.db")); }
            catch { }
            foreach (string f in targets)
            {
                // A file that cannot be deleted is counted as skipped and does not stop the
                // others.
                try { File.Delete(f); deleted++; }
                catch { skipped++; }
            }

            // This waits only 500 ms before starting the shell by hand, because it was just killed
            // on purpose.
            bool back = await EnsureExplorerAsync(500);

            // ie4uinit -show runs after the shell is back; a failure is only logged and does not
            // change the result.
            string ie4uinit = Path.Combine(Sys32, "ie4uinit.exe");
            if (File.Exists(ie4uinit))
            {
                try { await Shell.RunAsync(ie4uinit, "-show", CancellationToken.None, 15000); }
                catch (Exception ex) { Log.Write("boost.toolbox", "ie4uinit: " + ex.Message); }
            }

            // Journal before the restart result: the cache is already gone and Windows rebuilds it, so say that.
            if (deleted > 0) ToolboxJournal.Record("Toolbox", "Icon cache reset",
                "Deleted " + Fmt.Plural(deleted, "icon cache file") + " (IconCache.db / iconcache_*.db under %LOCALAPPDATA%). "
                + "This cannot be undone and doesn't need to be: Windows rebuilds the icon cache by itself.");

            // The failure message still mentions the reset, because the files are already deleted
            // at this point.
            if (!back)
                return (false, "The icon cache was reset, but File Explorer did not come back. "
                    + "Press Ctrl+Shift+Esc, choose Run new task and type explorer.");

            // For example, 3 deleted and 1 skipped gives "Icon cache reset" with Fmt.Plural(3,
            // "file"), then a note about Fmt.Plural(1, "file") left in use.
            string extra = (deleted > 0 ? $"Icon cache reset ({Fmt.Plural(deleted, "file")})." : "Icon cache was already clean.");
            if (skipped > 0) extra += $" {Fmt.Plural(skipped, "file")} in use were left; a restart clears them.";
            return (true, "Taskbar repaired. " + extra);
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.taskbar", ex);
            return (false, "Could not repair the taskbar: " + ex.Message);
        }
    });
    /// <summary>
    /// The flush is tried without elevation first, and the consent prompt appears only when the
    /// tool's output asks for rights.
    /// </summary>
    public static async Task<(bool Ok, string Message)> FlushDnsAsync()
    {
        try
        {
            (int code, string output) = await Shell.RunAsync(Path.Combine(Sys32, "ipconfig.exe"), "/flushdns", CancellationToken.None, 30000);
            // The journal entry is written on both success paths, here and after elevation.
            if (code == 0) { JournalFlushDns(); return (true, "DNS cache cleared. Websites will be looked up fresh."); }
            // A nonzero code whose output does not mention elevation or access denied is reported
            // without any elevation attempt.
            if (NeedsElevation(output))
            {
                int rc = await Elevation.RunAsync(FlushDnsTask); // the task takes no arguments
                if (rc == 0) JournalFlushDns();
                // -1 means the consent prompt was declined, so no change was made.
                return rc switch
                {
                    0 => (true, "DNS cache cleared. Websites will be looked up fresh."),
                    -1 => (false, "Admin permission was not given, so nothing changed."),
                    _ => (false, $"Could not clear the DNS cache (code {rc}).")
                };
            }
            // Only the last non-empty output line is shown to the user.
            return (false, "Could not clear the DNS cache: " + LastLine(output));
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.dns", ex);
            return (false, "Could not clear the DNS cache: " + ex.Message);
        }
    }
    private static void JournalFlushDns() => ToolboxJournal.Record("Toolbox", "DNS cache cleared",
        "Windows' cache of looked-up website addresses was emptied (ipconfig /flushdns). "
        + "This cannot be undone and doesn't need to be: Windows fills the cache again as you browse.");

    // Journaled only when the renew step succeeds.
    private static void JournalRenewIp() => ToolboxJournal.Record("Toolbox", "IP address renewed",
        "Every network adapter released its IP address and asked the router for a new one (ipconfig /release, /renew). "
        + "This cannot be undone: the router decides the address.");
    /// <summary>
    /// Release and renew run in order; if either step needs elevation, the whole release-and-renew
    /// is redone by the elevated task.
    /// </summary>
    public static async Task<(bool Ok, string Message)> RenewIpAsync()
    {
        try
        {
            string ipc = Path.Combine(Sys32, "ipconfig.exe");
            (int code, string output) = await Shell.RunAsync(ipc, "/release", CancellationToken.None, 60000);
            // When release needs rights, renew is not tried unelevated.
            if (code != 0 && NeedsElevation(output)) return await RenewElevatedAsync();
            (int renewCode, string renewOutput) = await Shell.RunAsync(ipc, "/renew", CancellationToken.None, 120000);
            if (renewCode != 0 && NeedsElevation(renewOutput)) return await RenewElevatedAsync();
            // A successful renew counts even if release returned a nonzero code without asking for
            // rights.
            if (renewCode == 0)
            {
                JournalRenewIp();
                return (true, "New IP address received. You're back online.");
            }
            // If renew printed nothing, the release output supplies the detail line.
            return (false, "The IP address could not be renewed: " + LastLine(renewOutput.Length > 0 ? renewOutput : output));
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.renew", ex);
            return (false, "Could not renew the IP address: " + ex.Message);
        }
    }

    /// <summary>
    /// The elevated task runs both release and renew, and returns 0 only when renew succeeded.
    /// </summary>
    private static async Task<(bool Ok, string Message)> RenewElevatedAsync()
    {
        int rc = await Elevation.RunAsync(RenewIpTask);
        if (rc == 0) JournalRenewIp();
        return rc switch
        {
            0 => (true, "New IP address received. You're back online."),
            -1 => (false, "Admin permission was not given, so nothing changed."),
            _ => (false, $"The IP address could not be renewed (code {rc}). Try the network troubleshooter.")
        };
    }
    /// <summary>
    /// The reset always goes through elevation, with "winsock" as the only accepted argument.
    /// </summary>
    public static async Task<(bool Ok, string Message)> ResetNetworkAsync()
    {
        try
        {
            // The child returns 0 when both netsh steps succeed, 3 when only one does, 1 when both
            // fail and 2 for a rejected argument.
            int rc = await Elevation.RunAsync(NetResetTask, new[] { "winsock" });
            // 0 = reset; 3 = one of the two steps reported a warning while the other succeeded; a restart finishes it.
            if (rc is 0 or 3) ToolboxJournal.Record("Toolbox", "Network settings reset",
                "The Winsock catalog and the TCP/IP settings were reset to Windows defaults (netsh winsock reset, netsh int ip reset)"
                + (rc == 3 ? "; one part reported a warning" : "") + ". "
                + "This cannot be undone: VPN and proxy apps may need to be set up again.");
            // Codes 1 and 2 fall through to the generic message.
            return rc switch
            {
                0 => (true, "Network settings were reset. Restart your PC to finish."),
                3 => (true, "Network settings were mostly reset (one part reported a warning). Restart your PC to finish."),
                -1 => (false, "Admin permission was not given, so nothing changed."),
                _ => (false, $"The network reset did not finish (code {rc}).")
            };
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.netreset", ex);
            return (false, "Could not reset the network: " + ex.Message);
        }
    }
    #endregion

    #region Restart (shutdown.exe)

    /// <summary>
    /// shutdown /r /t 30 leaves a 30 s window in which CancelRestartAsync can still abort the
    /// restart.
    /// </summary>
    public static async Task<(bool Ok, string Message)> ScheduleRestartAsync()
    {
        try
        {
            (int code, string output) = await Shell.RunAsync(Path.Combine(Sys32, "shutdown.exe"),
                "/r /t 30 /c \"Belrivel network reset\"", CancellationToken.None, 15000);
            return code == 0
                ? (true, "Your PC will restart in 30 seconds. Save your work now.")
                : (false, "Could not schedule the restart: " + LastLine(output));
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.restart", ex);
            return (false, "Could not schedule the restart: " + ex.Message);
        }
    }

    /// <summary>
    /// shutdown /a aborts a pending restart; any nonzero code is shown as nothing to cancel,
    /// together with the tool's last line.
    /// </summary>
    public static async Task<(bool Ok, string Message)> CancelRestartAsync()
    {
        try
        {
            (int code, string output) = await Shell.RunAsync(Path.Combine(Sys32, "shutdown.exe"),
                "/a", CancellationToken.None, 15000);
            return code == 0 ? (true, "Restart cancelled.") : (false, "No restart to cancel: " + LastLine(output));
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.restart", ex);
            return (false, "Could not cancel the restart: " + ex.Message);
        }
    }

    #endregion

    #region Disk cleanup (silent Windows cleanup, nothing custom)

    /// <summary>Dism may run at most this long; past that it is stopped.</summary>
    internal static readonly TimeSpan DismTimeout = TimeSpan.FromHours(2);

    /// <summary>How long the caller waits for the elevated task: the Dism limit plus room for the prompt and start-up.</summary>
    private static readonly TimeSpan DismWait = DismTimeout + TimeSpan.FromMinutes(20);

    /// <summary>
    /// The silent cleanup (Dism.exe /StartComponentCleanup) behind the one consent prompt, then the free space
    /// it gave back.
    /// </summary>
    public static async Task<(bool Ok, string Message)> ComponentCleanupAsync()
    {
        // Free space is read before and after, so the amount freed is reported from the drive
        // itself.
        try
        {
            long before = SystemDriveFree();
            // The wait is DismWait, 2 h 20 min, so the caller stops waiting only after the child's
            // own 2 h limit has passed.
            int rc = await Elevation.RunAsync(DismTask, DismWait, DismArg);
            long after = SystemDriveFree();
            // If either reading failed (-1), freed is 0, and a drop in free space clamps to 0. For
            // example, 10 GiB before and 10.5 GiB after gives 512 MiB.
            long freed = before >= 0 && after >= 0 ? Math.Max(0, after - before) : 0;
            // Amounts under 1 MiB are treated as nothing freed.
            string extra = freed >= 1024 * 1024 ? $" About {Fmt.Bytes(freed)} of space was freed." : " Little or no space was freed: the store was already tidy.";

            // Codes 0, 3 and 4 are journaled because components may already be gone, even when the
            // run was stopped.
            if (rc == 0 || rc is 3 or DismExitStopped) ToolboxJournal.Record("Toolbox", "Old Windows components removed",
                "Dism /Online /Cleanup-Image /StartComponentCleanup" + (rc == DismExitStopped ? " (stopped after 2 hours, partly done)" : "")
                + (freed >= 1024 * 1024 ? $"; about {Fmt.Bytes(freed)} freed" : "")
                + ". This cannot be undone: updates installed before the cleanup can no longer be uninstalled.");

            // -2 means no result came back from the elevated child, so the outcome is unknown.
            return rc switch
            {
                0 => (true, "Windows component cleanup finished." + extra),
                3 => (true, "Windows component cleanup finished. Restart your PC to complete it." + extra),
                DismExitStopped => (false, "The cleanup was stopped after 2 hours because it took too long. What it already removed stays removed; you can run it again later to finish." + (freed >= 1024 * 1024 ? $" About {Fmt.Bytes(freed)} was freed so far." : "")),
                -1 => (false, "Admin permission was not given, so nothing changed."),
                -2 => (false, "Belrivel got no result from the cleanup. It is stopped automatically after 2 hours; check your free space later or run it again."),
                _ => (false, $"The component cleanup did not finish (code {rc}). Windows Update may be busy; try again later.")
            };
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.dism", ex);
            return (false, "Could not start the component cleanup: " + ex.Message);
        }
    }

    /// <summary>
    /// The drive is the root of the Windows folder; -1 marks a failed read, and the cleanup step
    /// handles it.
    /// </summary>
    private static long SystemDriveFree()
    {
        try { return new DriveInfo(Path.GetPathRoot(WinDir) ?? @"C:\").AvailableFreeSpace; }
        catch { return -1; }
    }

    /// <summary>True only for the fixed Dism argument.</summary>
    internal static bool IsDismArgs(string[] args) => args.Length == 1 && args[0] == DismArg;

    #endregion

    #region Clipboard

    /// <summary>Clears the clipboard and its Win+V history; each may fail on its own.</summary>
    public static (bool Ok, string Message) ClearClipboardHistory()
    {
        // Both clears are attempted on their own, so one failing still lets the other run.
        bool history = false;
        bool clip = false;
        // The WinRT ClearHistory call reports through its return value whether the history was
        // cleared.
        try { history = Windows.ApplicationModel.DataTransfer.Clipboard.ClearHistory(); }
        catch (Exception ex) { Log.Write("boost.toolbox", "clipboard history: " + ex.Message); }
        // The WPF clipboard must be used from an STA thread, so this method is meant for the UI
        // thread.
        try { System.Windows.Clipboard.Clear(); clip = true; }
        catch (Exception ex) { Log.Write("boost.toolbox", "clipboard: " + ex.Message); }

        // The four outcomes come from the two flags; only when both fail is the result false.
        if (history && clip) return (true, "Clipboard and clipboard history cleared (pinned items are kept).");
        if (clip) return (true, "Clipboard cleared. To clear the history too, press Win+V and choose Clear all.");
        if (history) return (true, "Clipboard history cleared.");
        return (false, "The clipboard is in use by another app. Press Win+V and choose Clear all.");
    }
    #endregion

    #region Update status

    /// <summary>
    /// LastInstall is local time or null when unknown; RestartNeeded is true when any
    /// pending-reboot marker was found.
    /// </summary>
    internal sealed record UpdateStatus(DateTime? LastInstall, bool RestartNeeded);

    /// <summary>The last update install time and whether a restart is pending.</summary>
    public static async Task<UpdateStatus> UpdateStatusAsync(CancellationToken ct = default)
    {
        // Either registry marker alone is enough to set restart.
        bool restart = false;
        DateTime? last = null;
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // The 64-bit registry view is opened so that a 32-bit process still sees these keys;
            // only the key's existence is tested.
            using (RegistryKey? k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) restart |= k != null;
            using (RegistryKey? k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")) restart |= k != null;
            using RegistryKey? res = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install");
            // LastSuccessTime is parsed as UTC with the invariant culture, then converted to local
            // time; text that does not parse leaves last null.
            if (res?.GetValue("LastSuccessTime") is string s && DateTime.TryParse(s,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime parsed))
                last = parsed.ToLocalTime();
        }
        catch (Exception ex) { Log.Error("boost.toolbox.wu", ex); }

        // Newest installed hotfix date as the fallback; runs only when no install time is recorded.
        if (last is null)
        {
            // The PowerShell fallback prints the newest hotfix date as yyyy-MM-dd, or nothing when
            // there is none.
            try
            {
                (int code, string output) = await Shell.PowerShellAsync(
                    "$h = Get-HotFix | Where-Object InstalledOn | Sort-Object InstalledOn -Descending | Select-Object -First 1; if ($h) { $h.InstalledOn.ToString('yyyy-MM-dd') }", ct, 30000);
                // Empty or malformed output fails the exact parse and leaves last null.
                if (code == 0 && DateTime.TryParseExact(output.Trim(), "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d))
                    last = d;
            }
            // A cancelled read is not a failed one: let the cancellation propagate.
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log.Error("boost.toolbox.wu", ex); }
        }

        // Registry and hotfix failures are only logged, so the worst result is (null, false).
        return new UpdateStatus(last, restart);
    }

    /// <summary>
    /// Opens the Windows Update settings page through its ms-settings URI.
    /// </summary>
    public static void OpenWindowsUpdate() => Ui.Open("ms-settings:windowsupdate-action");

    public static void OpenUpdateHistory() => Ui.Open("ms-settings:windowsupdate-history");
    #endregion

    #region Quick tools

    /// <summary>
    /// Target is a program name, a full path, an .msc file or a URI, handed as-is to whatever opens
    /// the tool.
    /// </summary>
    internal sealed record QuickTool(string Glyph, string Label, string Target);

    public static IReadOnlyList<QuickTool> QuickTools()
    {
        // Snipping Tool is launched by path when the exe exists, otherwise through the
        // ms-screensketch: URI.
        string snip = Path.Combine(Sys32, "SnippingTool.exe");
        // File checks run on each call, and ToArray evaluates OptionalTools right away.
        return new QuickTool[]
        {
            new("\uE722", "Screenshot", "ms-screenclip:"),
            new("\uE8C6", "Snipping Tool", File.Exists(snip) ? snip : "ms-screensketch:"),
            new("\uE8EF", "Calculator", "calc.exe"),
            new("\uE70B", "Notepad", "notepad.exe"),
            new("\uE9D9", "Task Manager", "taskmgr.exe"),
            new("\uE74D", "Disk Cleanup", "cleanmgr.exe"),
            new("\uE772", "Device Manager", "devmgmt.msc"),
            new("\uE713", "Control Panel", "control.exe"),
            new("\uE946", "System Information", "msinfo32.exe"),
            new("\uE71D", "Default apps", "ms-settings:defaultapps"),
            new("\uE701", "Network & internet", "ms-settings:network-status"),
            new("\uE90F", "Troubleshooters", "ms-settings:troubleshoot"),
            new("\uEA18", "Windows Security", "windowsdefender:"),
            new("\uEDA2", "Storage Sense", "ms-settings:storagesense"),
            new("\uE768", "Startup apps", "ms-settings:startupapps")
        }.Concat(OptionalTools()).ToArray();
    }

    /// <summary>Tools that ship with Windows but not on every build, added only when the file is there; plus Game Mode.</summary>
    internal static IEnumerable<QuickTool> OptionalTools()
    {
        // Live captions and Voice access appear only when their exe exists in the system folder.
        string captions = Path.Combine(Sys32, "LiveCaptions.exe");
        if (File.Exists(captions)) yield return new QuickTool("\uE7F0", "Live captions", captions);
        string voice = Path.Combine(Sys32, "voiceaccess.exe");
        if (File.Exists(voice)) yield return new QuickTool("\uE720", "Voice access", voice);
        // Game Mode is always added, as a settings URI.
        yield return new QuickTool("\uE7FC", "Game Mode", "ms-settings:gaming-gamemode");
    }
    #endregion

    #region Admin tools (Windows hand-off targets)

    /// <summary>
    /// Uses the same troubleshoot settings URI as the Troubleshooters quick tool.
    /// </summary>
    public static void OpenNetworkTroubleshooter() => Ui.Open("ms-settings:troubleshoot");

    #endregion

    // Shared helpers.
    private static bool NeedsElevation(string output) =>
        output.Contains("elevation", StringComparison.OrdinalIgnoreCase)
        || output.Contains("access is denied", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lines are split on \n with trimming, so \r is removed too. For example, "a\r\nb\r\n" gives
    /// "b", and empty output gives "no details".
    /// </summary>
    private static string LastLine(string output)
    {
        string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length > 0 ? lines[^1] : "no details";
    }

    /// <summary>The only argument the network reset task accepts.</summary>
    private static readonly HashSet<string> NetResetArgs = new(StringComparer.Ordinal) { "winsock" };

    /// <summary>Elevated: reset the Winsock catalog and the TCP/IP settings.</summary>
    private static int ElevNetReset(string[] args)
    {
        // 2 marks rejected arguments, the same convention the other Elev handlers use.
        if (args.Length != 1 || !NetResetArgs.Contains(args[0])) return 2;
        string netsh = Path.Combine(Sys32, "netsh.exe");
        // Both steps always run, even if the first fails.
        int winsockResult = RunFixed(netsh, "winsock reset");
        int ipResult = RunFixed(netsh, "int ip reset");
        if (winsockResult == 0 && ipResult == 0) return 0;
        // For example, winsock 0 and ip 1 gives 3, while both nonzero gives 1; a timeout
        // (int.MinValue) counts as nonzero.
        return winsockResult != 0 && ipResult != 0 ? 1 : 3; // 3 = one step did not report success (the other did)
    }

    /// <summary>Elevated: release the IP address and ask for a new one.</summary>
    private static int ElevRenewIp(string[] args)
    {
        // This task takes no arguments; any argument is rejected with 2.
        if (args.Length != 0) return 2;
        string ipc = Path.Combine(Sys32, "ipconfig.exe");
        // The release result is ignored; only renew decides success.
        RunFixed(ipc, "/release"); // a DHCP client may have nothing to release
        return RunFixed(ipc, "/renew", 120000) != 0 ? 1 : 0;
    }

    /// <summary>Runs a fixed command. A process that runs past the timeout is killed and FixedTimedOut is returned.</summary>
    private static int RunFixed(string file, string args, int timeoutMs = 60000)
    {
        // Returns the tool's exit code, FixedTimedOut after a kill, or 1 when the process could
        // not be started or watched.
        try
        {
            // Both streams are redirected and no window is shown, so the tool runs silently in the
            // elevated child.
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using Process process = Process.Start(psi)!;
            // Both streams are drained asynchronously before waiting, so a full pipe cannot stall
            // the child and turn into a false timeout.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync();
            Task<string> stderr = process.StandardError.ReadToEndAsync();
            // Kill(true) ends the whole process tree, not only the top process.
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(true); } catch { }
                // The limit is logged in minutes; for example, 7,200,000 ms prints 120 and 60,000
                // ms prints 1.
                Log.Write("boost.toolbox.elev", $"{Path.GetFileName(file)} {args}: stopped after {timeoutMs / 60000.0:0.#} min");
                return FixedTimedOut;
            }
            // Once the process has exited, the readers finish, so .Result returns the collected
            // text; only its last line is logged.
            Log.Write("boost.toolbox.elev", $"{Path.GetFileName(file)} {args} -> {process.ExitCode}: {LastLine(stdout.Result + stderr.Result)}");
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.elev", ex);
            // Start failures map to 1, so they are never mistaken for a timeout.
            return 1;
        }
    }

    /// <summary>Wires the Toolbox tasks into the elevated child.</summary>
    internal static void RegisterElevated()
    {
        // Must run in the elevated child before any task id is dispatched, or the ids would find
        // no handler.
        Elevation.Register(NetResetTask, ElevNetReset);
        Elevation.Register(RenewIpTask, ElevRenewIp);
        Elevation.Register(FlushDnsTask, ElevFlushDns);
        Elevation.Register(DismTask, ElevDism);
    }

    /// <summary>Fixed Dism.exe command line; the only argument accepted is the fixed Dism argument.</summary>
    private static int ElevDism(string[] args)
    {
        // Anything other than the single fixed argument is rejected with 2.
        if (!IsDismArgs(args)) return 2;
        // The 2 h limit becomes 7,200,000 ms, and DismExitCode turns the raw result into 0, 3, 4
        // or 1.
        return DismExitCode(RunFixed(Path.Combine(Sys32, "Dism.exe"),
            "/Online /Cleanup-Image /StartComponentCleanup", (int)DismTimeout.TotalMilliseconds));
    }

    /// <summary>Maps Dism 3010 (reboot required, still a success) to 3, a timeout to the stop code 4, any other failure to 1.</summary>
    internal static int DismExitCode(int dismResult) => dismResult switch
    {
        0 => 0,
        3010 => 3,
        FixedTimedOut => Toolbox.DismExitStopped,
        _ => 1,
    };

    /// <summary>Fixed ipconfig call (no arguments accepted): flush the DNS resolver cache.</summary>
    private static int ElevFlushDns(string[] args)
    {
        // No arguments are accepted, and any nonzero tool result, including a timeout, becomes 1.
        if (args.Length != 0) return 2;
        return RunFixed(Path.Combine(Sys32, "ipconfig.exe"), "/flushdns") != 0 ? 1 : 0;
    }
}
