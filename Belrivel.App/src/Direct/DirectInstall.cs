using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Belrivel.Core;

namespace Belrivel.App.Direct;

/// <summary>
/// Direct install, in place on the PC. Everything lives under
/// <c>%LocalAppData%\Programs\Belrivel PC Security</c>; the visible faces are the
/// Start-menu shortcut and a per-user uninstall entry, so Belrivel shows up in
/// Settings and Control Panel.
/// </summary>
public static class DirectInstall
{
    /// <summary>Settings -> uninstall key name.</summary>
    public const string ProductName = "Belrivel PC Security";

    /// <summary>Also the installed file's name, so the process is recognisable as Belrivel in Task Manager.</summary>
    public const string ExeName = "Belrivel.exe";

    public const string AboutUrl = "https://torrimex.example/product/belrivel";

    /// <summary>Full path of the installed copy.</summary>
    public static string InstallExe => Path.Combine(InstallDir, ExeName);

    public static string ShortcutPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.Programs), ProductName + TestSandbox.Label + ".lnk");
    private static string ResolveInstallDir() => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Programs", ProductName);

    /// <summary>Per-user uninstall key that lists Belrivel in Settings.</summary>
    public static readonly string UninstallKeyPath =
        $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelrivelPCSecurity{TestSandbox.Label}";

    /// <summary>Named event the installer sets so a running copy exits and releases its files.</summary>
    public static readonly string ExitEventName = $@"Local\TorriMex.Belrivel.Exit{TestSandbox.Tag}";

    /// <summary>The install folder.</summary>
    public static string InstallDir { get; } = ResolveInstallDir();

    // ---------------------------------------------------------------
    //  Deciding what this copy should do
    // ---------------------------------------------------------------

    public static string? SelfPath => Environment.ProcessPath;

    /// <summary>
    /// Paths are compared case-insensitively after full normalisation, since Windows paths are not
    /// case sensitive.
    /// </summary>
    public static bool IsInstalledCopy =>
        SelfPath != null
        && string.Equals(Path.GetFullPath(SelfPath), Path.GetFullPath(InstallExe),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An unparsable AppInfo.Version counts as 0.0.0, so any real installed or staged version ranks
    /// above it.
    /// </summary>
    public static Version SelfVersion =>
        Norm(Version.TryParse(AppInfo.Version, out var v) ? v : new Version(0, 0, 0));

    public static Version? InstalledVersion
    {
        get
        {
            try
            {
                if (!File.Exists(InstallExe)) return null;
                var fv = FileVersionInfo.GetVersionInfo(InstallExe);
                // Only three parts are compared throughout. The revision number is ignored, so
                // builds that differ only there count as equal.
                return new Version(fv.FileMajorPart, fv.FileMinorPart, fv.FileBuildPart);
            }
            catch { return null; }
        }
    }

    /// <summary>FileVersionInfo reports -1 for unset parts; treat those as 0.</summary>
    public static Version Norm(Version v) =>
        new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build));

    // ---------------------------------------------------------------
    //  Install
    // ---------------------------------------------------------------

    /// <summary>
    /// Copy this exe to the install folder, lay down the shortcut and the uninstall
    /// entry, and register the startup choice.
    /// Belrivel's data and settings live under <see cref="AppPaths.Root"/>, outside
    /// the install folder, so an upgrade or uninstall never touches them.
    /// </summary>
    public static void Install(bool startWithWindows)
    {
        var src = SelfPath ?? throw new InvalidOperationException("Belrivel could not find its own file.");
        const string LogArea = "setup";
        Log.Write(LogArea, $"install v{AppInfo.Version} from {src} to {InstallDir} " +
                     $"(start with Windows: {(startWithWindows ? "on" : "off")})");

        // An upgrade runs while Belrivel may itself be the thing being replaced.
        StopRunningCopies(TimeSpan.FromSeconds(10));

        Directory.CreateDirectory(InstallDir);
        // A fresh install replaces any staged update or open trial. Either could otherwise later
        // roll this install forward or back.
        DiscardStaged("superseded by a fresh install");
        UpdateTrial.Clear(InstallDir, "superseded by a fresh install");

        // Stage through a temp name, then swap into place: a failed or interrupted
        // copy never leaves a half-written Belrivel.exe where Windows looks for one.
        var staged = Path.Combine(InstallDir, "Belrivel.exe.new");
        File.Copy(src, staged, overwrite: true);

        // On failure SwapIn has already tried to restore the previous copy. The shortcut and
        // registry are left untouched.
        if (!SwapIn(staged, InstallExe, out var err))
            throw new IOException($"Belrivel could not replace the installed copy: {err}");

        CreateShortcut();
        WriteUninstallKey(AppInfo.Version);
        // This process still runs from the downloaded copy, so register the installed path instead.
        StartupRegistration.SetFor(InstallExe, startWithWindows);

        Log.Write(LogArea, $"installed: {InstallExe}");
    }

    /// <summary>Relaunch the installed copy; the caller is expected to exit right after.</summary>
    public static void LaunchInstalled(string args = "")
    {
        try
        {
            // UseShellExecute is off, so args go to the exe directly, without shell file
            // association.
            Process.Start(new ProcessStartInfo(InstallExe, args)
            {
                UseShellExecute = false,
                WorkingDirectory = InstallDir,
            });
        }
        catch (Exception ex)
        {
            Log.Error("setup:launch", ex);
        }
    }

    /// <summary>
    /// Replace <paramref name="target"/> with <paramref name="newFile"/>. A running
    /// exe can be renamed, so the live copy is moved aside first and only deleted
    /// once it has nothing left holding it.
    /// </summary>
    public static bool SwapIn(string newFile, string target, out string error)
    {
        error = "";
        var dir = Path.GetDirectoryName(target)!;
        string? aside = null;
        try
        {
            if (File.Exists(target))
            {
                // A running exe can be renamed but not deleted. The old copy is moved to this
                // name, and CleanupOldCopies deletes it once nothing holds it.
                aside = Path.Combine(dir, "Belrivel.old.exe");
                if (File.Exists(aside))
                {
                    // If this process also holds the name, a timestamped name avoids the clash.
                    try { File.Delete(aside); }       // still running; a suffixed name never collides
                    catch { aside = Path.Combine(dir, $"Belrivel.old.{DateTime.Now:yyyyMMddHHmmss}.exe"); }
                }
                // If this move fails, aside is set but the target is still in place. The rollback
                // in the catch then sees the target present and does nothing.
                File.Move(target, aside);
            }
            File.Move(newFile, target);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Log.Write("setup", $"swap failed: {ex.Message}{(aside != null ? " - putting the old copy back" : "")}");
            try
            {
                // The old copy is put back only when the target is actually gone. This way a new
                // file that did land is never overwritten by the old one.
                if (aside != null && File.Exists(aside) && !File.Exists(target))
                    File.Move(aside, target);         // put the old copy back
            }
            catch (Exception ex2)
            {
                Log.Write("setup", $"ROLLBACK FAILED: {ex2.Message}");
            }
            return false;
        }
    }

    /// <summary>
    /// Remove copies left behind by a swap while they were still in use, and any
    /// staged copy that is not newer than the running one.
    /// </summary>
    public static void CleanupOldCopies()
    {
        try
        {
            if (!Directory.Exists(InstallDir)) return;
            foreach (var f in Directory.GetFiles(InstallDir, "Belrivel.old*.exe"))
            {
                try
                {
                    File.Delete(f);
                    Log.Write("update", $"removed leftover {Path.GetFileName(f)}");
                }
                catch (Exception ex)
                {
                    Log.Write("update", $"leftover {Path.GetFileName(f)} not removed yet: {ex.Message}");
                }
            }
            // A working copy left over from an interrupted swap.
            {
                var leftover = Path.Combine(InstallDir, "Belrivel.exe.new");
                if (File.Exists(leftover)) { try { File.Delete(leftover); } catch { } }
            }
            // A staged update that is not newer than the running copy, or one missing either of
            // its two files, is cleared here. PendingStaged is null in both cases.
            if ((File.Exists(StagedExe) || File.Exists(StagedInfo)) && PendingStaged == null)
                DiscardStaged($"not newer than the running v{AppInfo.Version}");
        }
        catch { }
    }

    // ---------------------------------------------------------------
    //  Staged update
    // ---------------------------------------------------------------

    /// <summary>
    /// A verified update waiting next to the installed copy. It becomes the install
    /// only when something drops it in place, and <see cref="UpdateTrial"/> keeps
    /// the copy it replaced so a bad update can be walked back.
    /// </summary>
    public static string StagedExe => Path.Combine(InstallDir, "Belrivel.next.exe");
    public static string StagedInfo => Path.Combine(InstallDir, "Belrivel.next.sha256");

    /// <summary>The version of a staged update, or null if none is staged or it cannot be trusted.</summary>
    public static Version? StagedVersion
    {
        get
        {
            try
            {
                if (!File.Exists(StagedExe) || !File.Exists(StagedInfo)) return null;
                var fv = FileVersionInfo.GetVersionInfo(StagedExe);
                if (fv.ProductName != "Belrivel") return null;
                var v = new Version(fv.FileMajorPart, fv.FileMinorPart, fv.FileBuildPart);
                var parts = File.ReadAllText(StagedInfo).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The hash file holds "version hash", for example "2.5.0 ab12…". Exactly two
                // fields are required, and the stated version must equal the exe's own file
                // version after Norm.
                return parts.Length == 2 && Version.TryParse(parts[0], out var want) && Norm(want) == v
                    ? v
                    : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// The staged version, but only when it is actually newer than this copy; a staged
    /// update that is not newer reports nothing pending.
    /// </summary>
    public static Version? PendingStaged
    {
        get
        {
            var v = StagedVersion;
            // Strictly newer only. An equal or older staged build reports nothing pending and gets
            // discarded by CleanupOldCopies.
            return v != null && v > SelfVersion ? v : null;
        }
    }

    /// <summary>Whether the staged copy still has the hash it was verified with.</summary>
    public static bool StagedHashMatches()
    {
        try
        {
            var parts = File.ReadAllText(StagedInfo).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return false;
            using var fs = new FileStream(StagedExe, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The hash is compared as lowercase hex. Stage writes whatever string it is given, so
            // callers must pass the hash in lowercase.
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant() == parts[1];
        }
        catch { return false; }
    }

    /// <summary>
    /// Put a verified file on the shelf, replacing anything already there. The
    /// file goes down first and the version and hash last, so a crash mid-way leaves
    /// nothing that looks applicable.
    /// </summary>
    public static void Stage(string verifiedFile, Version version, string sha256)
    {
        Directory.CreateDirectory(InstallDir);
        // Discarding first means a stale hash file can never sit beside a new exe.
        DiscardStaged($"replaced by v{version.ToString(3)}");
        // A previous staged copy that could not be removed is still in use.
        if (File.Exists(StagedExe))
            throw new IOException("the previous staged update is still in use");
        File.Move(verifiedFile, StagedExe);
        // The info file is written last. Until it exists, StagedVersion returns null, so a crash
        // between these two lines leaves nothing applicable.
        File.WriteAllText(StagedInfo, version.ToString(3) + " " + sha256);
    }

    public static void DiscardStaged(string why)
    {
        var had = File.Exists(StagedExe) || File.Exists(StagedInfo);
        // The info file is removed before the exe, so a partial removal never leaves a hash file
        // describing a missing exe.
        try { if (File.Exists(StagedInfo)) File.Delete(StagedInfo); } catch { }
        try { if (File.Exists(StagedExe)) File.Delete(StagedExe); } catch { }
        if (had) Log.Write("update", $"staged update removed: {why}");
    }

    /// <summary>Start a process and forget it, logging and swallowing failures — a follow-up never blocks Belrivel.</summary>
    public static bool Launch(string exe, IEnumerable<string> args, string what)
    {
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = InstallDir };
            foreach (var a in args) psi.ArgumentList.Add(a);
            // Only the handle is disposed. The started process keeps running.
            using var p = Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("update", $"{what} failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Move the staged copy onto the install, from inside the staged copy itself.
    /// Copies to a working name, then swaps: the live file is renamed aside, since
    /// renaming is all Windows allows on a running image. Works on the copy, not the
    /// staged file, so ending the copy and starting it again is harmless.
    /// </summary>
    public static bool ApplyStagedSelf(out string error)
    {
        error = "";
        var self = SelfPath;
        // Only the copy running from Belrivel.next.exe may apply itself. Any other copy would be
        // copying some other file over the install.
        if (self == null || !string.Equals(Path.GetFullPath(self), Path.GetFullPath(StagedExe),
                StringComparison.OrdinalIgnoreCase))
        {
            error = "not the staged copy";
            return false;
        }
        // Applies only if the copy is still the verified staged one and is newer than what is
        // installed. StagedVersion is null when the hash file is missing or its version disagrees,
        // so a half-staged update never gets past here. A missing Belrivel.exe gives a null
        // InstalledVersion and does not block.
        if (StagedVersion != SelfVersion || InstalledVersion is { } it && Norm(it) >= SelfVersion)
        {
            error = "the staged copy is not newer than the installed one";
            return false;
        }
        var tmp = Path.Combine(InstallDir, "Belrivel.exe.new");
        try { File.Copy(self, tmp, overwrite: true); }
        catch (Exception ex) { error = $"copy failed: {ex.Message}"; return false; }

        // The copy being replaced is kept for a while: if this version then fails to
        // start, it goes back. The trial goes down before the swap, so a crash in
        // between sends the next launch straight back to it.
        bool trialOpened = UpdateTrial.Begin(InstallDir, InstallExe, SelfVersion, InstalledVersion);
        // The swap works on a copy in Belrivel.exe.new, not on the staged file. A second run after a
        // crash still finds Belrivel.next.exe intact and can simply try again.
        if (!SwapIn(tmp, InstallExe, out error))
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            // The trial is cleared only if this call opened it. A trial that was already open
            // belongs to an earlier update and is left alone.
            if (trialOpened) UpdateTrial.Clear(InstallDir, "the update was not put in place");
            return false;
        }
        // The uninstall entry is updated only after the swap succeeds, so Settings never shows a
        // version that is not on disk.
        UpdateDisplayVersion(SelfVersion.ToString(3));
        return true;
    }

    public static bool AnotherInstalledCopyRunning() => RunningInstalled().Count > 0;

    // ---------------------------------------------------------------
    //  A trial under way: confirm the update runs, or roll it back
    // ---------------------------------------------------------------

    /// <summary>Note a successful start so an open trial can close.</summary>
    public static void ConfirmStart()
    {
        // Only the installed copy can close a trial. Staged and rollback copies must not confirm
        // one.
        if (!IsInstalledCopy || !UpdateTrial.Confirm(InstallDir, SelfVersion)) return;
        // The version that was rolled back off now starts fine, so the rollback
        // marker no longer holds anything back.
        if (Settings.Get(UpdateTrial.RolledBackKey, "") == SelfVersion.ToString(3))
            Settings.Set(UpdateTrial.RolledBackKey, "");
    }

    /// <summary>This start never reached the first screen; count it against the trial if one is open.</summary>
    public static void MarkStartFailed()
    {
        // Failures are swallowed because this already runs on a failed start.
        try { if (IsInstalledCopy) UpdateTrial.MarkFailed(InstallDir, SelfVersion); }
        catch { }
    }

    // ---------------------------------------------------------------
    //  Rollback to the version before
    // ---------------------------------------------------------------

    /// <summary>
    /// A private copy of this exe for rolling back. --rollback replaces Belrivel.exe,
    /// and the file Windows is running from cannot be replaced, so the work is done
    /// by a copy in the work folder.
    /// </summary>
    public static string RollbackExe => Path.Combine(DirectUpdater.UpdatesDir, UpdateTrial.RollbackExeName);

    public static bool LaunchRollback(bool background)
    {
        try
        {
            var self = SelfPath ?? throw new InvalidOperationException("own path unknown");
            Directory.CreateDirectory(DirectUpdater.UpdatesDir);
            // The copy is rewritten every time, so it always matches the build that is starting
            // the rollback.
            File.Copy(self, RollbackExe, overwrite: true);
            // Passes this process id so the rollback copy knows which process to expect to exit.
            var args = new List<string> { "--rollback", Environment.ProcessId.ToString() };
            if (background) args.Add("--background");
            return Launch(RollbackExe, args, "rollback");
        }
        catch (Exception ex)
        {
            Log.Write("update", $"rollback not started: {ex.Message}");
            return false;
        }
    }

    /// <summary>Put the kept copy back. Run from the rollback copy, not from Belrivel.exe itself.</summary>
    public static bool RollBackToPrevious(out string error)
    {
        error = "";
        var self = SelfPath;
        // Only the private rollback copy may do this. The running Belrivel.exe image cannot be
        // renamed over itself.
        if (self == null || !string.Equals(Path.GetFullPath(self), Path.GetFullPath(RollbackExe),
                StringComparison.OrdinalIgnoreCase))
        {
            error = "not the rollback copy";
            return false;
        }
        var prev = UpdateTrial.PrevPath(InstallDir);
        Version pv;
        try
        {
            if (!File.Exists(prev)) { error = "no previous copy kept"; return false; }
            var fv = FileVersionInfo.GetVersionInfo(prev);
            if (fv.ProductName != "Belrivel") { error = "the kept copy is not Belrivel"; return false; }
            pv = new Version(fv.FileMajorPart, fv.FileMinorPart, fv.FileBuildPart);
        }
        catch (Exception ex) { error = $"kept copy unreadable: {ex.Message}"; return false; }
        // The kept copy must be strictly older. For example, with v2.4.0 running, a kept v2.4.0 or
        // v2.5.0 is refused, so rollback can only step backwards.
        if (pv >= SelfVersion) { error = $"the kept copy (v{pv}) is not older than v{SelfVersion}"; return false; }
        // Only step back from the version that actually failed to start, never out of
        // whatever is installed.
        if (InstalledVersion is not { } now || Norm(now) != SelfVersion)
        {
            error = "Belrivel.exe is no longer the failed version";
            return false;
        }

        // A staged update is dropped first. Otherwise the next start could apply an update over
        // the version just restored.
        DiscardStaged("rolled back to v" + pv.ToString(3));
        if (!SwapIn(prev, InstallExe, out error)) return false;
        UpdateDisplayVersion(pv.ToString(3));
        UpdateTrial.Clear(InstallDir, null);
        // Records the version that was walked back. ConfirmStart clears this mark once that same
        // version later starts successfully.
        Settings.Set(UpdateTrial.RolledBackKey, SelfVersion.ToString(3));
        return true;
    }

    // ---------------------------------------------------------------
    //  Stopping the installed copy
    // ---------------------------------------------------------------

    /// <summary>
    /// Ask every running copy of the installed file to exit (each watches an event),
    /// then end whatever is left. The file cannot be replaced while any process has
    /// it loaded. The signal is per Windows session, and <see cref="RunningInstalled"/>
    /// only counts copies this process can inspect.
    /// </summary>
    public static void StopRunningCopies(TimeSpan wait)
    {
        try
        {
            // OpenExisting throws WaitHandleCannotBeOpenedException when no copy created the
            // event. That simply means nothing is running in this session.
            using var ev = EventWaitHandle.OpenExisting(ExitEventName);
            ev.Set();
            Log.Write("setup", "asked the running Belrivel to exit");
        }
        catch (WaitHandleCannotBeOpenedException) { /* nothing listening */ }
        catch (Exception ex) { Log.Write("setup", $"exit request failed: {ex.Message}"); }
        var deadline = DateTime.UtcNow + wait;
        // Polls every 250 ms until the deadline. The kill below covers only copies that ignore the
        // signal.
        while (DateTime.UtcNow < deadline)
        {
            if (RunningInstalled().Count == 0) return;
            Thread.Sleep(250);
        }
        foreach (var p in RunningInstalled())
        {
            // Each kill waits up to 5 s. The total time can therefore exceed the given wait by 5 s
            // for each stubborn copy.
            try { Log.Write("setup", $"ending installed copy pid {p.Id} (did not exit in time)"); p.Kill(); p.WaitForExit(5000); }
            catch (Exception ex) { Log.Write("setup", $"could not end pid {p.Id}: {ex.Message}"); }
        }
    }

    private static List<Process> RunningInstalled()
    {
        var list = new List<Process>();
        var self = Environment.ProcessId;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
        {
            try
            {
                // The current process is skipped, so an installed copy running Install or
                // Uninstall never kills itself.
                if (p.Id == self) continue;
                // Matching by name alone would also catch a downloaded Belrivel.exe. Only processes
                // loaded from the install path count.
                var path = p.MainModule?.FileName;
                if (path != null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(InstallExe),
                        StringComparison.OrdinalIgnoreCase)) list.Add(p);
            }
            catch { }   // already gone, or access denied to an elevated-only process
        }
        return list;
    }

    // ---------------------------------------------------------------
    //  Add or remove programs (per-user uninstall key)
    // ---------------------------------------------------------------

    public static void WriteUninstallKey(string version)
    {
        // Per-user hive, so no elevation is needed. The key must be written on every install so
        // Settings lists this copy.
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKeyPath, true)!;
        k.SetValue("DisplayName", ProductName, RegistryValueKind.String);
        k.SetValue("Publisher", "TorriMex", RegistryValueKind.String);
        k.SetValue("DisplayVersion", version, RegistryValueKind.String);
        k.SetValue("DisplayIcon", InstallExe + ",0", RegistryValueKind.String);
        k.SetValue("InstallLocation", InstallDir, RegistryValueKind.String);
        // The path is quoted because the install folder contains spaces.
        k.SetValue("UninstallString", $"\"{InstallExe}\" --uninstall", RegistryValueKind.String);
        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
        k.SetValue("EstimatedSize", EstimatedSizeKb(), RegistryValueKind.DWord);
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        k.SetValue("URLInfoAbout", AboutUrl, RegistryValueKind.String);
    }

    /// <summary>
    /// Keep the uninstall entry's version in step with the copy that updated itself
    /// in place. Only if the entry still points at this install folder.
    /// </summary>
    public static void UpdateDisplayVersion(string version)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(UninstallKeyPath, true);
            if (k == null) return;
            // The entry is only touched when it still points at this folder. A missing
            // InstallLocation is treated as a match.
            var at = k.GetValue("InstallLocation") as string;
            if (at != null && !string.Equals(Path.GetFullPath(at), Path.GetFullPath(InstallDir),
                    StringComparison.OrdinalIgnoreCase)) return;
            k.SetValue("DisplayVersion", version, RegistryValueKind.String);
            k.SetValue("EstimatedSize", EstimatedSizeKb(), RegistryValueKind.DWord);
        }
        catch (Exception ex) { Log.Write("update", $"DisplayVersion not updated: {ex.Message}"); }
    }

    private static int EstimatedSizeKb()
    {
        // The size is in KB, for example 3,145,728 bytes gives 3072. The cast is clamped because
        // EstimatedSize is written as a DWord.
        try { return (int)Math.Min(int.MaxValue, new FileInfo(InstallExe).Length / 1024); }
        catch { return 0; }
    }

    // ---------------------------------------------------------------
    //  Start-menu shortcut
    // ---------------------------------------------------------------

    public static void CreateShortcut()
    {
        // Instantiating ShellLink and casting works only because the Guids and the method order in
        // IShellLinkW match the COM object exactly.
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(InstallExe);
            link.SetWorkingDirectory(InstallDir);
            link.SetDescription("Security check, scan, Web Shield, passwords and PC cleanup");
            link.SetIconLocation(InstallExe, 0);
            Directory.CreateDirectory(Path.GetDirectoryName(ShortcutPath)!);
            ((global::System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(ShortcutPath, true);
        }
        finally
        {
            // FinalRelease frees the COM object right away rather than waiting for finalisation.
            Marshal.FinalReleaseComObject(link);
        }
    }

    // ---------------------------------------------------------------
    //  Uninstall
    // ---------------------------------------------------------------

    /// <summary>
    /// Stop running copies and remove the startup entry, the shortcut and the
    /// uninstall key. The files themselves are removed by <see cref="ScheduleFileRemoval"/>.
    /// </summary>
    public static void Uninstall()
    {
        Log.Write("setup", "uninstall");
        StopRunningCopies(TimeSpan.FromSeconds(10));

        // Startup is turned off before the shortcut and key are removed, so a later failure does
        // not leave Belrivel starting with Windows.
        StartupRegistration.Set(false);
        try { if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath); }
        catch (Exception ex) { Log.Write("setup", $"shortcut not removed: {ex.Message}"); }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false); }
        catch (Exception ex) { Log.Write("setup", $"uninstall key not removed: {ex.Message}"); }
    }

    /// <summary>
    /// A process cannot delete its own containing folder, so spawn a detached
    /// cmd.exe (working in the temp dir) that waits a few seconds, then removes
    /// the files.
    /// </summary>
    public static void ScheduleFileRemoval(bool removeData)
    {
        // ping is the traditional wait that never throws from a detached cmd.exe.
        var cmd = "ping -n 4 127.0.0.1 >nul";

        // && binds tighter than ||, so IsTestDir alone is enough to pass this check.
        if (Directory.Exists(InstallDir) && File.Exists(InstallExe)
                                        && InstallDir.TrimEnd('\\').EndsWith(ProductName, StringComparison.OrdinalIgnoreCase)
                                        || IsTestDir())
        {
            // The program folder is removed only after SafeForRd accepts the path. Otherwise the
            // folder stays and only the log mentions it.
            if (SafeForRd(InstallDir)) cmd += $" & rd /s /q \"{InstallDir}\"";
        }

        // Data is removed only when it was asked for and its folder is literally named Belrivel. This
        // guards against rd /s on a broader folder.
        if (removeData && SafeForRd(AppPaths.Root)
            && Path.GetFileName(AppPaths.Root.TrimEnd('\\')).Equals("Belrivel", StringComparison.OrdinalIgnoreCase))
            cmd += $" & rd /s /q \"{AppPaths.Root}\"";

        // "rd /s /q" on a directory the shell is standing in fails, so move off it.

        Log.Write("setup", $"removing files after exit: {cmd}");
        // The working directory is the temp folder, not the install folder. A shell standing
        // inside InstallDir would make rd fail.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c " + cmd)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
        });
    }

    /// <summary>
    /// The detached removal runs under cmd.exe, which expands %VAR% even inside
    /// quotes, and a quote in a folder name would end the quoted path early: such
    /// a folder would turn into commands instead of paths. Only fully qualified,
    /// deep enough folders are removed at all.
    /// </summary>
    private static bool SafeForRd(string dir)
    {
        try
        {
            var full = Path.GetFullPath(dir).TrimEnd('\\');
            // The path must already be in full form, with no relative parts. It must start with a
            // drive letter and have at least three backslashes after trimming. For example,
            // C:\Users\x\AppData passes, while C:\Users fails.
            bool ok = Path.IsPathFullyQualified(dir) && full.Equals(dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                      && full.Length > 3 && full[1] == ':' && full.Count(c => c == '\\') >= 3
                      && full.IndexOfAny(['%', '"']) < 0;
            if (!ok) Log.Write("setup", $"folder left in place (path not safe to remove automatically): {dir}");
            return ok;
        }
        catch { return false; }
    }

    private static bool IsTestDir() => false;

    // ---------------------------------------------------------------
    //  IShellLinkW, the way Windows itself builds shortcuts
    // ---------------------------------------------------------------

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// Method order here is the vtable order. Reordering or removing a member calls the wrong slot.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, nint pfd, uint fFlags);
        void GetIDList(out nint ppidl);
        void SetIDList(nint pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(nint hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
