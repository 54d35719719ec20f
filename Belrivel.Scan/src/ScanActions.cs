using System.Diagnostics;
using Belrivel.Core;
using Belrivel.Scan.Checks;
using Microsoft.Win32;

namespace Belrivel.Scan;

// Opening, removing, disabling and restoring scan findings. Every action reports what it did -
// nothing is changed silently - and job lines go to the "scan.*" log area.
public static class ScanActions
{
    // Elevated helper actions (HKLM startup entries, all-users startup files, tasks, hosts file).
    public const string ElevatedAutorun = "scan.remove_autorun_hklm";
    public const string ElevatedStartupFile = "scan.startup_common";
    public const string ElevatedTask = "scan.task";
    public const string ElevatedHosts = "scan.hosts"; // hosts-file line commenting/restore (elevated)
    // Undo actions (re-run an action in the direction reported on the undo page).
    public const string UndoAutorunHklm = "scan.undo.autorun_hklm";
    public const string UndoStartupCommon = "scan.undo.startup_common";
    public const string UndoTask = "scan.undo.task";
    public const string UndoHosts = "scan.undo.hosts";
    public const string UndoRunHkcu = "scan.undo.run_hkcu";
    public const string UndoStartupUser = "scan.undo.startup_user";
    public const string UndoTaskUser = "scan.undo.task_user";
    public const string UndoProxy = "scan.undo.proxy";

    // HKCU startup entries are backed up in HKCU so the unelevated Restore can undo them.
    public const string BackupKey = "Software\\TorriMex\\Belrivel\\DisabledAutoruns";

    // Startup-file copies for all-users items (administrator-only, identified by path and file hash).
    private const string StartupArea = "scan_startup";
    private const string StartupBackupKey = "Software\\TorriMex\\Belrivel\\DisabledStartup";

    internal static string DisabledStartupDir =>
        Directory.CreateDirectory(Path.Combine(ScanStore.Dir, "disabled_startup")).FullName;

    public static void OpenLocation(string path)
    {
        // One shared route through ShellOpen.
        ShellOpen.OpenLocation(path, "scan.open");
    }

    public static void OpenUri(string uri)
    {
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("scan.open", uri + ": " + ex.Message); }
    }

    public static void OpenAppsFeatures() => OpenUri("ms-settings:appsfeatures");
    public static void OpenWindowsSecurity() => OpenUri("windowsdefender://history");
    public static void OpenNetworkSettings() => OpenUri("ms-settings:network-status");

    // Go straight to the extensions settings page when we know the id, otherwise the browser's policy
    // page. Without an App Paths entry the executable name is handed to the shell.
    public static void OpenBrowserExtensions(Finding f)
    {
        var browser = BrowserCheck.Browsers.FirstOrDefault(b =>
            b.Key == f.Data.GetValueOrDefault("browser"));
        if (browser == null) return;
        var exe = AppPathExe(browser.ExeName);
        bool hasId = f.Data.TryGetValue("extId", out var id)
                     && System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-p]{32}$");
        var target = browser.Scheme + "://" + (hasId ? "extensions/?id=" + id : "policy");
        try
        {
            // ArgumentList hands the target over as one argument with no shell parsing.
            // UseShellExecute has to be false for that.
            if (exe != null) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, ArgumentList = { target } });
            else OpenUri(browser.ExeName);
        }
        catch (Exception ex) { Log.Write("scan.open", ex.Message); }
    }

    // Full path of a browser's App Paths executable (per-user registrations first), or null.
    private static string? AppPathExe(string exeName)
    {
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName);
                // App Paths defaults often carry quotes, so they are stripped before the existence
                // check and in the returned path.
                if (k?.GetValue(null) is string p && File.Exists(p.Trim('"'))) return p.Trim('"');
            }
            catch { /* try the other hive */ }
        }
        return null;
    }

    public static string UndoLine => "You can undo it with Restore here or in Settings > System changes.";

    // Disable confirmation copy generated from the exact settings that will change: the actual
    // startup command / file path / task / proxy state. Returned IsAdmin=true runs behind UAC.
    public static (string Title, string Message, bool IsAdmin) DescribeDisable(Finding f)
    {
        var d = f.Data;
        switch (f.Kind)
        {
            case FindingKind.RunValue:
                {
                    var hive = d.GetValueOrDefault("hive") ?? "HKCU";
                    var key = d.GetValueOrDefault("key") ?? "";
                    var name = d.GetValueOrDefault("name") ?? "";
                    var cmd = ReadRunCommand(hive, key, name);
                    return ("Disable startup item",
                        $"Belrivel deletes the startup value \"{name}\" from {hive}\\{key}" +
                        (cmd != null ? $"\n(command: {cmd})" : "") + ",\n" +
                        $"so it no longer starts with Windows{(hive == "HKLM" ? " for any user" : "")}. " +
                        $"Belrivel keeps an exact copy of the value{(hive == "HKLM" ? " in an administrator-only registry key." : " in your account's registry.")}" +
                        "\n\n" + UndoLine, hive == "HKLM");
                }
            case FindingKind.StartupFile:
                {
                    var path = d.GetValueOrDefault("path") ?? "";
                    var common = d.GetValueOrDefault("common") == "1";
                    return ("Disable startup file",
                        common
                            ? "Belrivel removes this file from the Startup folder for all users:\n" + path +
                              "\n\nAn exact copy is kept in Belrivel's administrator-only folder " +
                              "(%ProgramData%\\Belrivel\\undo), so it no longer starts with Windows.\n\n" + UndoLine
                            : "Belrivel moves this file out of your Startup folder:\n" + path +
                              "\n\ninto Belrivel's own folder:\n" + Path.Combine(ScanStore.Dir, "disabled_startup") +
                              "\n\nso it no longer starts with Windows.\n\n" + UndoLine, common);
                }
            case FindingKind.ScheduledTask:
                {
                    // A missing taskPath or taskName concatenates as empty, since string + null
                    // gives the other part.
                    var full = d.GetValueOrDefault("taskPath") + d.GetValueOrDefault("taskName");
                    return ("Disable scheduled task",
                        "Belrivel turns off the scheduled task\n" + full + "\n\n" +
                        "The task stays on the PC; it just no longer runs. If Windows needs administrator " +
                        "approval for this task, it will ask next.\n\n" + UndoLine, false);
                }
            case FindingKind.Proxy:
                {
                    var (enable, server, config) = ReadProxy();
                    return ("Turn off proxy",
                        "Belrivel changes your account's internet settings:\n" +
                        $"- Proxy: turned off (ProxyEnable {(enable?.ToString() ?? "not set")} -> 0)" +
                        (server != null ? $"; the server \"{server}\" stays saved" : "") +
                        "\n- Automatic configuration script: " +
                        (config != null ? $"\"{config}\" removed" : "none set, nothing removed") +
                        "\n\nIf your office or VPN needs a proxy, websites may stop loading until you restore it.\n\n" + UndoLine, false);
                }
            case FindingKind.Hosts:
                {
                    var line = d.GetValueOrDefault("line") ?? "";
                    return ("Disable hosts line",
                        $"Belrivel comments out this one line in the hosts file ({BrowserCheck.HostsPath}):\n" +
                        line.Trim() + "\n\nIt becomes \"" + DisabledPrefix + line.Trim() +
                        "\". Nothing else in the file changes.\n\n" + UndoLine, true);
                }
        }
        return ("Disable", "This item can't be disabled.", false);
    }

    // The opposite copy, for buttons that put something back.
    public static (string Title, string Message, bool IsAdmin) DescribeRestore(DisabledEntry e)
    {
        var d = e.Data;
        switch (e.Kind)
        {
            case FindingKind.RunValue:
                {
                    var hive = d.GetValueOrDefault("hive") ?? "HKCU";
                    return ("Restore startup item",
                        $"Belrivel puts the startup value \"{d.GetValueOrDefault("name")}\" back into " +
                        $"{hive}\\{d.GetValueOrDefault("key")} exactly as it was. It will start with Windows again.",
                        hive == "HKLM");
                }
            case FindingKind.StartupFile:
                {
                    var common = d.GetValueOrDefault("common") == "1";
                    return ("Restore startup file",
                        $"Belrivel puts this file back into the {(common ? "all-users " : "")}Startup folder:\n" +
                        d.GetValueOrDefault("path") + "\n\nIt will start with Windows again.", common);
                }
            case FindingKind.ScheduledTask:
                return ("Turn task back on",
                    "Belrivel turns the scheduled task\n" + d.GetValueOrDefault("taskPath") + d.GetValueOrDefault("taskName")
                    + "\nback on. If Windows needs administrator approval for this task, it will ask next.", false);
            case FindingKind.Proxy:
                return ("Restore proxy", "Belrivel puts your saved proxy settings back:\n" +
                    string.Join("\n", d.Select(kv => "- " + kv.Key + ": " + kv.Value)), false);
            case FindingKind.Hosts:
                return ("Restore hosts line",
                    "Belrivel removes the \"" + DisabledPrefix.Trim() +
                    "\" mark from this line in the hosts file, so it works again:\n" + d.GetValueOrDefault("line")?.Trim(), true);
        }
        return ("Restore", "Belrivel puts this item back.", false);
    }

    private static string? ReadRunCommand(string hive, string key, string name)
    {
        try
        {
            var root = hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
            using var k = root.OpenSubKey(key);
            // DoNotExpandEnvironmentNames shows the command exactly as stored, with %VAR% left in
            // place.
            return k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        }
        catch { return null; }
    }

    private static (int? Enable, string? Server, string? Config) ReadProxy()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            return (k?.GetValue("ProxyEnable") as int?,
                    k?.GetValue("ProxyServer") as string,
                    k?.GetValue("AutoConfigURL") as string);
        }
        catch { return (null, null, null); }
    }

    public sealed record Outcome(bool Ok, string Message);

    // Moves a file into the Recycle Bin (recoverable until the Recycle Bin is emptied).
    public static Outcome DeleteToRecycleBin(string path)
    {
        try
        {
            // A file that is already gone counts as success, so a repeated delete doesn't report
            // an error.
            if (!File.Exists(path)) return new Outcome(true, "The file is already gone.");
            var r = RecycleBin.Recycle(path, 0);
            Log.Write("scan.action", $"recycle {path}: {r.Ok} {r.Message}");
            return new Outcome(r.Ok, r.Ok ? "Moved to the Recycle Bin." : r.Message);
        }
        catch (OperationCanceledException) { return new Outcome(false, "Cancelled."); }
        catch (Exception e)
        {
            Log.Error("scan.delete", e);
            return new Outcome(false, "Could not delete: " + e.Message);
        }
    }

    // Journal wording for a file moved to the Recycle Bin.
    public static void JournalRecycled(string path) =>
        ScanJournal.Record(
            "File moved to the Recycle Bin: " + Path.GetFileName(path),
            path + " - Restore it from the Recycle Bin (right-click > Restore) until the Recycle Bin is emptied.");

    // ---------------- disable ----------------

    // Dispatches to the mechanism-specific disable. Never throws; the outcome is what's reported.
    public static async Task<Outcome> DisableAsync(Finding f, CancellationToken ct = default)
    {
        try
        {
            // Kinds not listed here return a failed Outcome rather than throwing. Only exceptions
            // from the handlers reach the catch.
            var r = f.Kind switch
            {
                FindingKind.RunValue => await DisableRunValueAsync(f),
                FindingKind.StartupFile => await DisableStartupFileAsync(f),
                FindingKind.ScheduledTask => await DisableTaskAsync(f, ct),
                FindingKind.Proxy => DisableProxy(f),
                FindingKind.Hosts => await DisableHostsAsync(f),
                _ => new Outcome(false, "This item can't be disabled."),
            };
            // The log line is written only when the handler returned normally. Exceptions are
            // logged under scan.disable.
            Log.Write("scan.action", $"disable {f.Kind} {f.Id}: {r.Ok} {r.Message}");
            return r;
        }
        catch (Exception e)
        {
            Log.Error("scan.disable", e);
            return new Outcome(false, "Could not disable: " + e.Message);
        }
    }

    public static async Task<Outcome> RestoreAsync(DisabledEntry e, CancellationToken ct = default)
    {
        try
        {
            var r = e.Kind switch
            {
                FindingKind.RunValue => await RestoreRunValueAsync(e),
                FindingKind.StartupFile => await RestoreStartupFileAsync(e),
                FindingKind.ScheduledTask => await RestoreTaskAsync(e, ct),
                FindingKind.Proxy => RestoreProxy(e.Data),
                FindingKind.Hosts => await RestoreHostsAsync(e),
                _ => new Outcome(false, "Unknown item."),
            };
            // Drop the record only when the item is actually back (or was never touched).
            if (r.Ok) ScanStore.RemoveDisabled(e.Id);
            if (r.Ok && r.Message != "Already restored.")
                ScanJournal.Record(
                    "Restored: " + e.Title,
                    "Belrivel put back what it had disabled. To turn it off again, run a scan and use Disable.");
            Log.Write("scan.action", $"restore {e.Kind} {e.Id}: {r.Ok} {r.Message}");
            return r;
        }
        catch (Exception ex)
        {
            Log.Error("scan.restore", ex);
            return new Outcome(false, "Could not restore: " + ex.Message);
        }
    }

    // Elevated-helper exit codes -> wording.
    private static string Declined(int rc, string what) => rc switch
    {
        -2 => "Windows did not answer in time; nothing was confirmed.",
        -1 => "Administrator approval was declined; nothing changed.",
        _ => $"Could not {what} (code {rc}).",
    };

    private static async Task<Outcome> DisableRunValueAsync(Finding f)
    {
        var hive = f.Data["hive"];
        var key = f.Data["key"];
        var name = f.Data["name"];
        if (!AutorunCheck.IsKnownRunKey(hive, key))
            return new Outcome(false, "Not a startup key.");

        // Read the value (and its type) without touching environment expansion.
        string data;
        RegistryValueKind kind;
        using (var k = (hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser)
                           .OpenSubKey(key))
        {
            // Only string values are handled. A missing value, or one of another type, is reported
            // as already gone.
            if (k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string cur)
                return new Outcome(true, "The startup item is already gone.");
            data = cur;
            // The original kind is recorded so that ExpandString values keep their unexpanded
            // %VAR% form when put back.
            kind = k.GetValueKind(name);
        }
        var entry = new DisabledEntry
        {
            Id = f.Id, Kind = FindingKind.RunValue, Title = f.Title, Detail = f.Detail, At = DateTime.Now,
            Data = new() { ["hive"] = hive, ["key"] = key, ["name"] = name,
                                    ["kind"] = kind.ToString(), ["data"] = B64(data) },
        };

        if (hive == "HKCU")
        {
            // The backup comes first. If the backup write throws, the value is never deleted and
            // no entry is added.
            BackupRunValue(Registry.CurrentUser, key, name, data, kind);
            using var k = Registry.CurrentUser.OpenSubKey(key, true);
            k?.DeleteValue(name, false);
            ScanJournal.Record("Startup item disabled: " + name,
                $"Removed the value \"{name}\" from HKCU\\{key} (command: {data}). An exact copy is kept; Undo puts it back.",
                ScanActions.UndoRunHkcu, new[] { key, B64(name) });
        }
        else
        {
            var rc = await Elevation.RunAsync(ElevatedAutorun, new[] { "disable", key, B64(name) });
            // Code 5 comes from the elevated re-assessment. Nothing was deleted and nothing was
            // recorded.
            if (rc == 5) return new Outcome(false, "This startup item no longer matches what the scan found. Scan again first.");
            if (rc != 0) return new Outcome(false, Declined(rc, "disable"));
            ScanJournal.Record("Startup item disabled for all users: " + name,
                $"Removed the value \"{name}\" from HKLM\\{key} (command: {data}). An exact copy is kept in an administrator-only key; Undo puts it back.",
                ScanActions.UndoAutorunHklm, new[] { key, B64(name) }, isAdmin: true);
        }
        ScanStore.AddDisabled(entry);
        return new Outcome(true, "Disabled. It won't start with Windows; use Restore to put it back.");
    }

    private static async Task<Outcome> RestoreRunValueAsync(DisabledEntry e)
    {
        var hive = e.Data["hive"];
        var key = e.Data["key"];
        var name = e.Data["name"];
        if (!AutorunCheck.IsKnownRunKey(hive, key))
            return new Outcome(false, "Not a startup key.");

        if (hive == "HKCU")
        {
            return RestoreHkcuRun(key, name, e.Data)
                ? new Outcome(true, "Restored. It will start with Windows again.")
                : new Outcome(false, "Belrivel's saved copy of this startup item is missing, so it can't be put back.");
        }
        // HKLM: the elevated helper holds the backup; nothing to do if the value is already back.
        if (ReadRunCommand("HKLM", key, name) != null && !HasRunBackup(Registry.LocalMachine, key, name))
            return new Outcome(true, "Already restored.");
        var rc = await Elevation.RunAsync(ElevatedAutorun, new[] { "restore", key, B64(name) });
        return rc == 0
            ? new Outcome(true, "Restored.")
            : new Outcome(false, rc == 3 ? "Belrivel's saved copy of this startup item is missing, so it can't be put back." : Declined(rc, "restore"));
    }

    // Writes a disabled HKCU startup value back into its original key with its original value kind.
    // The backup is used only when its recorded key matches; otherwise the caller's fallback record.
    // A value that is already back counts as restored.
    private static bool RestoreHkcuRun(string key, string name, Dictionary<string, string>? fallback)
    {
        if (!AutorunCheck.IsKnownRunKey("HKCU", key)) return false;
        string? data = null;
        RegistryValueKind kind = RegistryValueKind.String;
        using (var b = Registry.CurrentUser.OpenSubKey(BackupKey))
        {
            var vn = BackupValueName(key, name);
            // The backup is trusted only when its recorded key path matches. Otherwise the entry's
            // own base64 copy is used.
            if (b?.GetValue(vn, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string d
                && b.GetValue(vn + "|key") is string backupKey
                && backupKey.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                data = d; kind = b.GetValueKind(vn) == RegistryValueKind.ExpandString
                    ? RegistryValueKind.ExpandString : RegistryValueKind.String;
            }
        }
        // The fallback is null for journal Undo, so that path relies only on the registry backup.
        if (data == null && fallback != null && fallback.TryGetValue("data", out var b64))
        {
            data = UnB64(b64);
            kind = Enum.TryParse<RegistryValueKind>(fallback.GetValueOrDefault("kind"), out var savedKind)
                   && savedKind == RegistryValueKind.ExpandString
                ? RegistryValueKind.ExpandString
                : RegistryValueKind.String;
        }
        // With no copy from either source, success means only that the value already exists again.
        if (data == null)
            return ReadRunCommand("HKCU", key, name) != null;
        // CreateSubKey recreates the Run key if it was removed, and the value is written before
        // the backup is deleted.
        using (var k = Registry.CurrentUser.CreateSubKey(key, true))
            k.SetValue(name, data, kind);
        DeleteBackup(Registry.CurrentUser, key, name);
        return true;
    }

    // Leaf value name holding the backup data of one disabled startup value. The key path is hashed
    // (no registry separator) and joined to the original value name.
    private static string BackupValueName(string key, string name) => PathUtil.StableHash(key) + "|" + name;

    // True when a disabled-startup backup record exists. If the check itself fails the answer is
    // "yes" - the elevated helper decides for real, the caller must not guess.
    private static bool HasRunBackup(RegistryKey root, string key, string name)
    {
        // The lookup is by the hashed value name only. A clash on that name makes this return
        // true, and the helper then settles it.
        try { using var b = root.OpenSubKey(BackupKey); return b?.GetValue(BackupValueName(key, name)) != null; }
        catch { return true; }
    }

    private static void BackupRunValue(RegistryKey root, string key, string name, string data, RegistryValueKind kind)
    {
        using var b = root.CreateSubKey(BackupKey, true);
        b.SetValue(BackupValueName(key, name), data, kind == RegistryValueKind.ExpandString ? kind : RegistryValueKind.String);
        b.SetValue(BackupValueName(key, name) + "|key", key, RegistryValueKind.String);
    }

    private static void DeleteBackup(RegistryKey root, string key, string name)
    {
        try
        {
            using var b = root.OpenSubKey(BackupKey, true);
            b?.DeleteValue(BackupValueName(key, name), false);
            b?.DeleteValue(BackupValueName(key, name) + "|key", false);
        }
        catch { /* best effort */ }
    }

    // ---------------- startup files ----------------

    private static async Task<Outcome> DisableStartupFileAsync(Finding f)
    {
        var src = f.Data["path"];
        if (!File.Exists(src))
            return new Outcome(true, "The file is already gone.");
        var common = f.Data.GetValueOrDefault("common") == "1";
        var data = new Dictionary<string, string> { ["path"] = src, ["common"] = common ? "1" : "0" };

        if (common)
        {
            // Must be directly in the all-users Startup folder (no traversal, no other folder).
            if (!DirectlyIn(src, PathUtil.CommonStartup))
                return new Outcome(false, "Not in the all-users Startup folder.");
            // Hash what we show; the helper re-hashes before removing.
            string hash;
            try { hash = Sha256File(src); } catch (Exception ex) { return new Outcome(false, "Could not read the file: " + ex.Message); }
            var rc = await Elevation.RunAsync(ElevatedStartupFile, new[] { "disable", src, hash });
            var msg = rc switch
            {
                4 => "The file changed while Belrivel was working. Scan again first.",
                5 => "This file no longer matches what the scan found, or Belrivel could not keep a copy. Nothing changed.",
                _ => Declined(rc, "disable"),
            };
            if (rc != 0) return new Outcome(false, msg);
            data["hash"] = hash;
            ScanJournal.Record("Startup file disabled for all users: " + Path.GetFileName(src),
                $"Removed {src} from the all-users Startup folder. An exact copy is kept in %ProgramData%\\Belrivel\\undo (administrators only); Undo puts it back.",
                ScanActions.UndoStartupCommon, new[] { src, hash }, isAdmin: true);
        }
        else
        {
            if (!DirectlyIn(src, PathUtil.Startup))
                return new Outcome(false, "Not in the Startup folder.");
            // An 8-hex-character GUID prefix keeps names apart when the same file name is disabled
            // more than once, e.g. "1a2b3c4d_app.lnk".
            var moved = Path.Combine(DisabledStartupDir, Guid.NewGuid().ToString("N")[..8] + "_" + Path.GetFileName(src));
            // File.Move throws if the source is locked. DisableAsync catches that, and no entry is
            // recorded.
            File.Move(src, moved);
            data["moved"] = moved;
            ScanJournal.Record("Startup file disabled: " + Path.GetFileName(src),
                $"Moved {src} out of your Startup folder to {moved}. Undo moves it back.",
                ScanActions.UndoStartupUser, new[] { moved, src });
        }
        ScanStore.AddDisabled(new DisabledEntry
        {
            Id = f.Id, Kind = FindingKind.StartupFile, Title = f.Title, Detail = f.Detail, At = DateTime.Now, Data = data,
        });
        return new Outcome(true,
            common ? "Disabled. The file was removed from the Startup folder; Belrivel kept a copy, so Restore can put it back."
                   : "Disabled. The file was moved out of the Startup folder; use Restore to put it back.");
    }

    private static async Task<Outcome> RestoreStartupFileAsync(DisabledEntry e)
    {
        var path = e.Data["path"];
        var common = e.Data.GetValueOrDefault("common") == "1";
        if (!common)
        {
            var moved = e.Data.GetValueOrDefault("moved") ?? "";
            return MoveUserStartupBack(moved, path) switch
            {
                0 => new Outcome(true, "Restored to the Startup folder."),
                1 => new Outcome(true, "Already restored."),
                2 => new Outcome(false, "A file with that name is already in the Startup folder."),
                _ => new Outcome(false, "Belrivel's saved copy is missing."),
            };
        }

        if (e.Data.TryGetValue("hash", out var hash))
        {
            // When the file is already present, the outcome depends on its digest. A match is
            // treated as restored, and a different file is reported as a conflict.
            if (File.Exists(path))
            {
                bool same;
                try { same = Sha256File(path).Equals(hash, StringComparison.OrdinalIgnoreCase); }
                catch { same = false; }
                return same
                    ? new Outcome(true, "Already restored.")
                    : new Outcome(false, "A file with that name is already in the Startup folder.");
            }
            var rc = await Elevation.RunAsync(ElevatedStartupFile, new[] { "restore", path, hash });
            return rc == 0 ? new Outcome(true, "Restored.") : new Outcome(false, StartupRestoreError(rc));
        }

        // Older all-users entries: a moved copy in the disabled_startup folder.
        var legacyMoved = e.Data.GetValueOrDefault("moved") ?? "";
        // Legacy entries are checked here before going elevated, so the common errors come back
        // with clear wording.
        if (!File.Exists(legacyMoved)) return new Outcome(false, "Belrivel's saved copy is missing.");
        if (File.Exists(path)) return new Outcome(false, "A file with that name is already in the Startup folder.");
        var legacyRc = await Elevation.RunAsync(ElevatedStartupFile, new[] { "legacy", legacyMoved, path });
        if (legacyRc != 0) return new Outcome(false, StartupRestoreError(legacyRc));
        // The moved copy is removed only after the helper confirmed the restore. If removal fails,
        // it is logged and left behind.
        try { File.Delete(legacyMoved); } catch (Exception ex) { Log.Write("scan.restore", "old copy kept: " + ex.Message); }
        return new Outcome(true, "Restored.");
    }

    private static string StartupRestoreError(int rc) => rc switch
    {
        3 => "Belrivel has no record of removing this file, so it can't be put back.",
        4 => "Belrivel's saved copy was changed since it was disabled, so it was not put back.",
        6 => "A file with that name is already in the Startup folder.",
        _ => Declined(rc, "restore"),
    };

    // 0 moved back, 1 already there (idempotent), 2 an unrelated file now occupies the path, 3 no saved copy.
    // The recorded original path + folder are re-verified here, before any change.
    private static int MoveUserStartupBack(string moved, string original)
    {
        // Both paths are checked again against their folders, so a changed entry or journal
        // arguments can't move files elsewhere.
        if (!DirectlyIn(original, PathUtil.Startup)) return 3;
        if (!DirectlyIn(moved, Path.Combine(ScanStore.Dir, "disabled_startup"))) return 3;
        if (!File.Exists(moved))
            return File.Exists(original) ? 1 : 3;
        if (File.Exists(original)) return 2;
        File.Move(moved, original);
        return 0;
    }

    // True when p's parent directory is exactly dir (case-insensitive, no traversal tricks).
    private static bool DirectlyIn(string? p, string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(p) || string.IsNullOrEmpty(dir)) return false;
            var full = Path.GetFullPath(p);
            // An empty file name, as in a path ending in a separator, is rejected. "..\\" is
            // resolved by GetFullPath before the compare.
            return Path.GetFileName(full).Length > 0 &&
                   string.Equals(Path.GetDirectoryName(full)?.TrimEnd('\\'), Path.GetFullPath(dir).TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // ---------------- scheduled tasks ----------------

    private static async Task<Outcome> DisableTaskAsync(Finding f, CancellationToken ct)
    {
        var tp = f.Data["taskPath"];
        var tn = f.Data["taskName"];
        var (ok, msg, isAdmin) = await SetTaskEnabledAsync(tp, tn, false, ct);
        if (!ok) return new Outcome(false, msg);
        if (isAdmin)
            ScanJournal.Record("Scheduled task turned off: " + tn,
                $"Disabled the task {tp}{tn} (administrator approval). Undo turns it back on.",
                ScanActions.UndoTask, new[] { tp + tn }, isAdmin: true);
        else
            ScanJournal.Record("Scheduled task turned off: " + tn,
                $"Disabled the task {tp}{tn}. Undo turns it back on.",
                ScanActions.UndoTaskUser, new[] { tp, tn });
        ScanStore.AddDisabled(new DisabledEntry
        {
            Id = f.Id, Kind = f.Kind, Title = f.Title, Detail = f.Detail, At = DateTime.Now,
            Data = new() { ["taskPath"] = tp, ["taskName"] = tn },
        });
        return new Outcome(true, "Task disabled. Use Restore to turn it back on.");
    }

    private static async Task<Outcome> RestoreTaskAsync(DisabledEntry e, CancellationToken ct)
    {
        var (ok, msg, _) = await SetTaskEnabledAsync(
            e.Data["taskPath"], e.Data["taskName"], true, ct);
        return ok ? new Outcome(true, "Task turned back on.") : new Outcome(false, msg);
    }

    private static async Task<(bool Ok, string Message, bool IsAdmin)> SetTaskEnabledAsync(
        string taskPath, string taskName, bool enable, CancellationToken ct)
    {
        // Task paths are stored with their trailing backslash, so plain concatenation gives the
        // full name, e.g. "\\Folder\\" + "Job".
        var full = taskPath + taskName;

        // Refuse any task the scan treats as out of scope. The elevated helper checks again.
        var why = await AutorunCheck.TaskOutOfScopeAsync(full, ct);
        if (why != null)
            return (false, "Belrivel doesn't change this task (" + why + "). Use Task Scheduler (taskschd.msc) if you need to.", false);

        var verb = enable ? "Enable" : "Disable";
        // PowerShell first (no window); the task path and name go in as single-quoted literals.
        // If that fails, the elevated helper runs schtasks.
        var (rc, output) = await Shell.PowerShellAsync(
            "$ErrorActionPreference='Stop'; " +
            $"{verb}-ScheduledTask -TaskPath {PsQuote(taskPath)} -TaskName {PsQuote(taskName)} | Out-Null; 'ok'",
            ct, 30000);
        // Success needs both exit code 0 and the "ok" marker, because a non-terminating error
        // could still exit 0 without the marker.
        if (rc == 0 && output.Contains("ok")) return (true, "ok", false);
        // Any PowerShell failure, including a lack of rights, falls through to the elevated
        // schtasks route. That route may ask for UAC.
        var erc = await Elevation.RunAsync(ElevatedTask, new[] { enable ? "enable" : "disable", full });
        return erc == 0
            ? (true, "ok", true)
            : (false, erc == 5
                ? "Belrivel doesn't change this task: it is Microsoft's or no longer matches what the scan found."
                : Declined(erc, "change the task"), false);
    }

    // ---------------- proxy ----------------

    private static Outcome DisableProxy(Finding f)
    {
        // An organisation-managed proxy/PAC points at a server that may not answer without it -
        // turning it off can cut work or school Internet. Belrivel won't; the IT team can.
        var managed = ProxyRisk.ManagedBy();
        // A managed proxy is refused before any value is read or written.
        if (managed != null || f.Data.GetValueOrDefault("managed") == "1")
            return new Outcome(false, "Belrivel doesn't turn off this proxy: " + (managed ?? "your organisation manages it") +
                ". Turning it off could cut your work or school internet - ask your IT team instead.");
        using var k = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
        if (k == null) return new Outcome(false, "Internet settings not found.");
        var backup = new Dictionary<string, string>();
        // Only values that are present are saved, so Restore never creates values that were
        // missing before.
        if (k.GetValue("ProxyEnable") is int en) backup["ProxyEnable"] = en.ToString();
        if (k.GetValue("ProxyServer") is string srv) backup["ProxyServer"] = srv;
        if (k.GetValue("AutoConfigURL") is string pac) backup["AutoConfigURL"] = pac;
        // ProxyServer is left in place on purpose, so turning the proxy back on brings the same
        // server back.
        k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        // The PAC URL is deleted, not blanked, and its old value exists only in the backup.
        k.DeleteValue("AutoConfigURL", false);
        NotifyInternetSettingsChanged();
        ScanStore.AddDisabled(new DisabledEntry
        {
            Id = f.Id, Kind = FindingKind.Proxy, Title = f.Title, Detail = f.Detail, At = DateTime.Now, Data = backup,
        });
        ScanJournal.Record("Proxy turned off",
            "Internet settings (your account): ProxyEnable set to 0" +
            (backup.TryGetValue("AutoConfigURL", out var removedPac) ? ", automatic configuration script \"" + removedPac + "\" removed" : "") +
            ". Undo puts the previous values back.",
            ScanActions.UndoProxy, new[] { f.Id, B64(System.Text.Json.JsonSerializer.Serialize(backup)) });
        return new Outcome(true, "Proxy turned off. Use Restore if your office or VPN needs it.");
    }

    private static Outcome RestoreProxy(Dictionary<string, string> data)
    {
        using var k = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
        // An unparsable ProxyEnable is skipped rather than written as 0.
        if (data.TryGetValue("ProxyEnable", out var en) && int.TryParse(en, out var n))
            k.SetValue("ProxyEnable", n, RegistryValueKind.DWord);
        if (data.TryGetValue("ProxyServer", out var srv))
            k.SetValue("ProxyServer", srv, RegistryValueKind.String);
        if (data.TryGetValue("AutoConfigURL", out var pac))
            k.SetValue("AutoConfigURL", pac, RegistryValueKind.String);
        NotifyInternetSettingsChanged();
        return new Outcome(true, "Proxy settings restored.");
    }

    // Nudge WinINet and apps such as Edge to reload proxy settings now. A failure here is ignored;
    // the registry change already stands.
    [System.Runtime.InteropServices.DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(nint hInternet, int dwOption, nint lpBuffer, int dwBufferLength);

    private static void NotifyInternetSettingsChanged()
    {
        try
        {
            // 39 and 37 are the WinINet option values named in these comments. The null handle
            // with no buffer applies them to the process globally.
            InternetSetOption(0, 39, 0, 0); // INTERNET_OPTION_SETTINGS_CHANGED
            InternetSetOption(0, 37, 0, 0); // INTERNET_OPTION_REFRESH
        }
        catch { /* the registry write already succeeded */ }
    }

    // ---------------- hosts file ----------------

    // Mark put in front of a commented-out hosts line.
    private const string DisabledPrefix = "# Belrivel disabled: ";

    // Hash of the recorded hosts-line content; the elevated helper looks the line up by it. Records
    // without a stored hash fall back to hashing the saved line text.
    private static string LineHash(Dictionary<string, string> d) =>
        d.TryGetValue("lineHash", out var h) && HostsLine.IsHash(h) ? h
            : HostsLine.Hash(d.GetValueOrDefault("line") ?? "");

    private static async Task<Outcome> DisableHostsAsync(Finding f)
    {
        var line = f.Data.GetValueOrDefault("line") ?? "";
        // The hash alone crosses to the elevated helper, so the line text itself never has to be
        // passed or parsed there.
        var hash = LineHash(f.Data); // CRLF-stripped content hash: the helper looks up by this
        var rc = await Elevation.RunAsync(ElevatedHosts, new[] { "disable", hash });
        if (rc != 0) return new Outcome(false, HostsError(rc, "change the hosts file"));

        ScanStore.AddDisabled(new DisabledEntry
        {
            Id = f.Id, Kind = f.Kind, Title = f.Title, Detail = f.Detail, At = DateTime.Now,
            Data = new() { ["line"] = line, ["lineHash"] = hash },
        });
        ScanJournal.Record("Hosts line commented out",
            $"In {BrowserCheck.HostsPath}: \"{line.Trim()}\" became \"{DisabledPrefix}{line.Trim()}\". Undo removes the mark.",
            ScanActions.UndoHosts, new[] { hash }, isAdmin: true);
        return new Outcome(true, "Line commented out of the hosts file. Use Restore to put it back.");
    }

    private static async Task<Outcome> RestoreHostsAsync(DisabledEntry e)
    {
        var hash = LineHash(e.Data);
        // Already restored only when an unmarked line is present and no marked copy remains. If
        // both exist, the helper still removes the mark.
        var (found, disabled) = HostsState(BrowserCheck.HostsPath, hash);
        if (!disabled && found) return new Outcome(true, "Already restored.");
        var rc = await Elevation.RunAsync(ElevatedHosts, new[] { "restore", hash });
        return rc == 0 ? new Outcome(true, "Hosts line restored.") : new Outcome(false, HostsError(rc, "restore the line"));
    }

    private static string HostsError(int rc, string what) => rc switch
    {
        3 => "That line is no longer in the hosts file.",
        5 => "That line no longer matches what the scan found, so Belrivel did not change it.",
        _ => Declined(rc, what),
    };

    // ---------------- undo (re-run an action in the reported direction) ----------------

    // Undo handlers for the unelevated actions; each undoes exactly what its record reports.
    internal static void RegisterUndo()
    {
        // HKCU startup value back into its key and value kind (the elevated undo action does HKLM).
        ScanJournal.RegisterUndo(UndoRunHkcu, async a => await Task.Run(() =>
        {
            if (a.Length != 2) return false;
            string name;
            // A bad base64 name fails the undo instead of throwing inside the journal.
            try { name = UnB64(a[1]); } catch { return false; }
            if (!RestoreHkcuRun(a[0], name, null)) return false;
            DropEntries(e => e.Kind == FindingKind.RunValue
                       && e.Data.GetValueOrDefault("hive") == "HKCU"
                       && string.Equals(e.Data.GetValueOrDefault("key"), a[0], StringComparison.OrdinalIgnoreCase)
                       && e.Data.GetValueOrDefault("name") == name);
            return true;
        }));
        // Disabled startup file moved back when originals do not already exist.
        ScanJournal.RegisterUndo(UndoStartupUser, async a => await Task.Run(() =>
        {
            if (a.Length != 2) return false;
            // Results 0 (moved back) and 1 (already back) both count as success.
            if (MoveUserStartupBack(a[0], a[1]) > 1) return false;
            DropEntries(e => e.Kind == FindingKind.StartupFile
                       && string.Equals(e.Data.GetValueOrDefault("moved"), a[0],
                                        StringComparison.OrdinalIgnoreCase));
            return true;
        }));
        // Task turned back on (enable branch; may ask for UAC).
        ScanJournal.RegisterUndo(UndoTaskUser, async a =>
        {
            if (a.Length != 2) return false;
            var (ok, _, _) = await SetTaskEnabledAsync(a[0], a[1], true, CancellationToken.None);
            if (!ok) return false;
            DropEntries(e => e.Kind == FindingKind.ScheduledTask
                       && e.Data.GetValueOrDefault("taskPath") == a[0]
                       && e.Data.GetValueOrDefault("taskName") == a[1]);
            return true;
        });
        // Previous proxy values put back.
        ScanJournal.RegisterUndo(UndoProxy, async a => await Task.Run(() =>
        {
            if (a.Length != 2) return false;
            Dictionary<string, string>? backup;
            try { backup = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(UnB64(a[1])); }
            catch { return false; }
            if (backup == null) return false;
            if (!RestoreProxy(backup).Ok) return false;
            // Only the entry actually restored, and only its own Undo (the proxy is a singleton).
            DropEntries(e => e.Kind == FindingKind.Proxy && e.Id == a[0]);
            return true;
        }));
    }

    // Removes journal-restored entries from the page and tells the service when the list changed.
    private static void DropEntries(Func<DisabledEntry, bool> match)
    {
        bool removed = false;
        // The list is copied with ToList so that entries can be removed while looping. The notify
        // fires only when something was removed.
        foreach (var e in ScanStore.DisabledEntries.Where(match).ToList())
        {
            ScanStore.RemoveDisabled(e.Id);
            removed = true;
        }
        if (removed) ScanService.NotifyDisabledChanged();
    }

    internal static void Register()
    {
        Elevation.Register(ElevatedAutorun, ElevAutorun);
        Elevation.Register(ElevatedStartupFile, ElevStartupFile);
        Elevation.Register(ElevatedTask, ElevTask);
        Elevation.Register(ElevatedHosts, ElevHosts);
        // History Undo: re-run each elevated action in the reported direction.
        Elevation.RegisterUndo(UndoAutorunHklm, a =>
        {
            // Exit 2 means the arguments don't have the expected shape, which matches what the
            // helpers return for bad arguments.
            if (a.Length != 2) return 2;
            int rc = ElevAutorun(new[] { "restore", a[0], a[1] });
            // A missing backup (3) still counts as undone when the value is already back in HKLM.
            // A second undo, or one after Restore, then reports success.
            if (rc == 3)
            {
                try { if (ReadRunCommand("HKLM", a[0], UnB64(a[1])) != null) return 0; }
                catch { /* fall through */ }
            }
            return rc;
        });
        Elevation.RegisterUndo(UndoStartupCommon, a =>
        {
            if (a.Length != 2) return 2;
            int rc = ElevStartupFile(new[] { "restore", a[0], a[1] });
            // 3 (no record) or 6 (name taken) count as success when the file sitting at the path
            // is the exact one recorded, checked by path and digest.
            if (rc is 3 or 6)
            {
                try { if (DirectlyIn(a[0], PathUtil.CommonStartup) && File.Exists(a[0]) && Sha256File(a[0]).Equals(a[1], StringComparison.OrdinalIgnoreCase)) return 0; }
                catch { /* fall through */ }
            }
            return rc == 0 ? 0 : rc;
        });
        Elevation.RegisterUndo(UndoTask, a => a.Length != 1 ? 2
            : ElevTask(new[] { "enable", a[0] }));
        Elevation.RegisterUndo(UndoHosts, a =>
        {
            if (a.Length != 1) return 2;
            int rc = ElevHosts(new[] { "restore", a[0] });
            // A missing line counts as success when the unmarked line is already present.
            if (rc == 3)
            {
                var (found, disabled) = HostsState(BrowserCheck.HostsPath, a[0]);
                if (found && !disabled) return 0; // already normal = restored
            }
            return rc == 0 ? 0 : rc;
        });
    }

    // ---------------- elevated helpers ----------------
    // Each helper checks its arguments again before changing anything.

    // 1. HKLM startup values: disable (with backup) and restore.
    internal static int ElevAutorun(string[] a)
    {
        // args: disable|restore <keyPath> <b64Name>   (HKLM Run keys only)
        if (a.Length < 3 || !AutorunCheck.IsKnownRunKey("HKLM", a[1])) return 2;
        string name;
        try { name = UnB64(a[2]); } catch { return 2; }
        var keyPath = a[1];
        if (a[0] == "disable")
        {
            using var k = Registry.LocalMachine.OpenSubKey(keyPath, true);
            // A value that is already missing counts as disabled (0), so a repeat call does
            // nothing.
            if (k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string cur) return 0;
            // Re-assess in the elevated token: refuse anything the scan would no longer report.
            if (AutorunCheck.AssessRunCommand(cur).Severity == null) return 5;
            // The backup is written before the delete. If the backup throws, the value stays in
            // place.
            BackupRunValue(Registry.LocalMachine, keyPath, name, cur, k.GetValueKind(name));
            k.DeleteValue(name, false);
            return 0;
        }
        if (a[0] == "restore")
        {
            var bname = BackupValueName(keyPath, name);
            using var b = Registry.LocalMachine.OpenSubKey(BackupKey);
            if (b?.GetValue(bname, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string data) return 3;
            // The backup name hashes the key path. Checking the stored "|key" value guards against
            // a hash clash restoring into the wrong key.
            if (b.GetValue(bname + "|key") is not string backupKey || !backupKey.Equals(keyPath, StringComparison.OrdinalIgnoreCase))
                return 3;
            // Only ExpandString is kept as is. Every other kind comes back as String, the same as
            // the backup step wrote.
            var kind = b.GetValueKind(bname) == RegistryValueKind.ExpandString ? RegistryValueKind.ExpandString : RegistryValueKind.String;
            using (var w = Registry.LocalMachine.CreateSubKey(keyPath, true))
                w.SetValue(name, data, kind);
            DeleteBackup(Registry.LocalMachine, keyPath, name);
            return 0;
        }
        return 2;
    }

    // Name of an all-users startup file's protected copy: derived from the lower-cased full path
    // and the file's digest.
    internal static string StartupBackupName(string path, string hash) =>
        "s_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant())))[..24].ToLowerInvariant()
              + "_" + hash[..24].ToLowerInvariant();

    // 2. All-users startup files.
    // args (3 shape-checked): disable <path> <hash> | restore <path> <hash> | legacy <movedFile> <originalPath>.
    // The file's content must match the given digest before it is removed or put back.
    internal static int ElevStartupFile(string[] a)
    {
        if (a.Length != 3) return 2;
        var common = PathUtil.CommonStartup;
        if (string.IsNullOrEmpty(common)) return 2;
        var sub = a[0];
        try
        {
            if (sub is "disable" or "restore")
            {
                var path = Path.GetFullPath(a[1]);
                var hash = a[2];
                // The hash must be well formed because its first 24 characters go into the backup
                // name. A shorter string would throw in StartupBackupName.
                if (!HostsLine.IsHash(hash) || !DirectlyIn(path, common)) return 2;
                // desktop.ini is the folder's own settings file, and this helper never removes or
                // writes it.
                if (Path.GetFileName(path).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return 2;
                // A reparse point anywhere between the all-users folder and the file would let the
                // digest check pass on a decoy while the change hits another file.
                if (HasReparsePoint(common)) return 2;
                var bname = StartupBackupName(path, hash);
                // The backup name ends up as a file name in the admin store, so it has to pass
                // that store's own name check.
                if (!AdminBackup.IsSafeName(bname)) return 2;

                if (sub == "disable")
                {
                    if (!File.Exists(path)) return 3;
                    // The file itself must not be a link either.
                    if (HasReparsePoint(path)) return 2;
                    // The file is read once into memory. The bytes that are hashed are the same
                    // bytes that get saved, so a change between the hash and the save can't slip
                    // through.
                    var bytes = File.ReadAllBytes(path);
                    if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
                            .Equals(hash, StringComparison.OrdinalIgnoreCase)) return 4;
                    // Re-assessed in the elevated token: only files the scan itself would report.
                    var assessment = AutorunCheck.AssessStartupFile(path);
                    if (assessment == null || assessment.Severity == null) return 5;
                    // Copy first, remove the source second.
                    if (!ScanJournal.AdminSave(StartupArea, bname, bytes)) return 5; // never remove without a backup
                    using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(StartupBackupKey, true))
                        k.SetValue(bname, path + "|" + hash.ToUpperInvariant(), RegistryValueKind.String);
                    File.Delete(path);
                    return 0;
                }
                using var rk = Registry.LocalMachine.OpenSubKey(StartupBackupKey);
                if (rk?.GetValue(bname) is not string record || !record.Equals(path + "|" + hash, StringComparison.OrdinalIgnoreCase))
                    return 3;
                // A directory that now sits at the path also blocks the restore. WriteNew would
                // fail on it anyway, and code 6 reports it as a name clash.
                if (File.Exists(path) || Directory.Exists(path)) return 6;
                var savedBytes = ScanJournal.AdminLoad(StartupArea, bname);
                if (savedBytes == null) return 3;
                // The saved copy is hashed again before writing, so a changed copy in the store is
                // never put back (code 4).
                if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(savedBytes))
                        .Equals(hash, StringComparison.OrdinalIgnoreCase)) return 4;
                WriteNew(path, savedBytes);
                // The copy and the record are removed only after the file was written, so a failed
                // write leaves everything available for retry.
                ScanJournal.AdminDelete(StartupArea, bname);
                DeleteStartupRecord(bname);
                return 0;
            }
            if (sub == "legacy")
            {
                var moved = Path.GetFullPath(a[1]);
                var original = Path.GetFullPath(a[2]);
                var legacyDir = Path.GetFullPath(Path.Combine(ScanStore.Dir, "disabled_startup"));
                if (!DirectlyIn(moved, legacyDir) || !DirectlyIn(original, common)) return 2;
                if (HasReparsePoint(moved) || HasReparsePoint(common)) return 2;
                string? record; using (var k = Registry.LocalMachine.OpenSubKey(StartupBackupKey))
                    record = k?.GetValue(Path.GetFileName(moved)) as string;
                var sep = record?.LastIndexOf('|') ?? -1;
                if (record == null || sep <= 0) return 3;
                // A record that names a different original than the one requested gets code 2, so
                // a legacy restore can't put a file somewhere else.
                if (!record[..sep].Equals(original, StringComparison.OrdinalIgnoreCase)) return 2;
                if (!File.Exists(moved)) return 3;
                if (File.Exists(original) || Directory.Exists(original)) return 6;
                var bytes = File.ReadAllBytes(moved);
                if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
                        .Equals(record[(sep + 1)..], StringComparison.OrdinalIgnoreCase)) return 4;
                // The legacy moved file is not deleted here. The unelevated caller deletes it
                // after a 0 exit.
                WriteNew(original, bytes);
                DeleteStartupRecord(Path.GetFileName(moved));
                return 0;
            }
        }
        catch (Exception e) { Log.Error(ElevatedStartupFile, e); return 1; }
        return 2;
    }

    private static void WriteNew(string path, byte[] bytes)
    {
        // FileMode.CreateNew throws if the path appeared since the checks, so an existing file is
        // never overwritten.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        output.Write(bytes);
    }

    private static void DeleteStartupRecord(string valueName)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StartupBackupKey, true);
            k?.DeleteValue(valueName, false);
        }
        catch { /* already gone */ }
    }

    private static string Sha256File(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s));
    }

    // True if any existing element of the path is a reparse point (folder redirection / link swap).
    private static bool HasReparsePoint(string path)
    {
        try
        {
            // The loop walks up from the path to the root, and Path.GetDirectoryName returns null
            // at the root, which ends it. Parts that don't exist are skipped rather than treated
            // as links.
            for (var p = path; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            {
                if ((File.Exists(p) || Directory.Exists(p))
                    && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    return true;
            }
            return false;
        }
        catch { return true; } // fail closed when the chain cannot be inspected
    }

    // 3. An elevated, undoable flip of the one named task's enabled/disabled flag via schtasks.
    internal static int ElevTask(string[] a)
    {
        // args: enable|disable <taskFull>      e.g. "\Dropbox Update"
        if (a.Length < 2 || a[0] is not ("enable" or "disable")) return 2;
        var full = a[1];
        // Malformed task names are refused BEFORE anything reaches schtasks.exe.
        if (!TaskScope.IsWellFormed(full)) return 2;
        // The scope check runs again in the elevated token.
        try
        {
            // The scope check is async but is waited on synchronously here, because the elevated
            // helper entry points return plain ints.
            if (AutorunCheck.TaskOutOfScopeAsync(full, CancellationToken.None).GetAwaiter().GetResult() is { } why)
            {
                Log.Write(ElevatedTask, $"refused {full}: {why}");
                return 5;
            }
        }
        catch (Exception ex) { Log.Error("scan.task.scope", ex); return 1; }
        // schtasks.exe gets a fixed argv array; the task name is never glued into a command string.
        var psi = new ProcessStartInfo("schtasks.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "/Change", "/TN", full, a[0] == "enable" ? "/ENABLE" : "/DISABLE" },
        };
        using var p = Process.Start(psi)!;
        // After 30 seconds the process is killed and 1 is returned. This stops a hung schtasks
        // from blocking the elevated helper for good.
        if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return 1; }
        return p.ExitCode == 0 ? 0 : 1;
    }

    // 4. Hosts-file line commenting: the recorded CRLF-stripped content hash is the only input;
    //    the helper re-reads the file and changes only lines whose hash matches.
    internal static int ElevHosts(string[] a)
    {
        if (a.Length != 2 || (a[0] is not ("disable" or "restore")) || !HostsLine.IsHash(a[1])) return 2;
        return RewriteHostsLine(BrowserCheck.HostsPath, a[1], disable: a[0] == "disable");
    }

    // Splits Latin-1 text into (line, newline) pairs - line excludes its CRLF/LF. Reassembling
    // sum(line + newline) is byte-identical to the input, whatever the line endings are.
    private static List<(string Line, string Newline)> SplitLines(string text)
    {
        var lines = new List<(string, string)>();
        int i = 0;
        while (i < text.Length)
        {
            // Only '\n' is searched for. A lone '\r' stays inside its line, so mixed endings are
            // still put back byte for byte.
            int nl = text.IndexOf('\n', i);
            string line = nl < 0 ? text[i..] : text[i..nl];
            string nlchar = nl < 0 ? "" : "\n";
            // A "\r\n" ending is moved off the line into the newline part. "a\r\nb" gives ("a",
            // "\r\n") and ("b", ""), so the content hash never includes the CR.
            if (line.EndsWith('\r')) { line = line[..^1]; nlchar = "\r" + nlchar; }
            lines.Add((line, nlchar));
            // A last line with no newline ends the loop. An empty input gives an empty list, not a
            // single empty line.
            i = nl < 0 ? text.Length : nl + 1;
        }
        return lines;
    }

    // Indices of lines outside the Belrivel Web Shield block; lines inside it are never matched or changed.
    private static IEnumerable<int> OutsideShield(List<(string Line, string Newline)> lines)
    {
        bool inBelrivel = false;
        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Line.Trim();
            // The start and end marker lines are never yielded themselves. Nothing outside the
            // block is yielded until an end marker follows, so an unclosed block hides the rest of
            // the file.
            if (t.StartsWith(BrowserCheck.BelrivelBlockStart, StringComparison.OrdinalIgnoreCase)) inBelrivel = true;
            else if (t.StartsWith(BrowserCheck.BelrivelBlockEnd, StringComparison.OrdinalIgnoreCase)) inBelrivel = false;
            else if (!inBelrivel) yield return i;
        }
    }

    // Current shape of the recorded hosts line: found = some line (outside the shield block) whose
    // CRLF-stripped content hashes to the record (enabled), disabled = the same line carrying
    // the mark with its own content matching (already commented out).
    internal static (bool Found, bool Disabled) HostsState(string path, string hash)
    {
        try
        {
            var lines = SplitLines(System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path)));
            bool found = false, disabled = false;
            foreach (var i in OutsideShield(lines))
            {
                var (raw, _) = lines[i];
                // Both flags can be true when an enabled copy and a marked copy of the same line
                // both exist.
                if (HostsLine.HashLatin1(raw).Equals(hash, StringComparison.OrdinalIgnoreCase)) found = true;
                else if (raw.StartsWith(DisabledPrefix, StringComparison.Ordinal)
                         && HostsLine.HashLatin1(raw[DisabledPrefix.Length..]).Equals(hash, StringComparison.OrdinalIgnoreCase))
                    disabled = true;
            }
            return (found, disabled);
        }
        catch { return (false, false); }
    }

    // Comments out (or un-comments) the hosts lines outside the shield block whose content hashes
    // to the record. Every other byte of the file stays as it was.
    internal static int RewriteHostsLine(string path, string hash, bool disable)
    {
        if (!HostsLine.IsHash(hash)) return 2;
        // Latin-1 maps each byte to one char and back. Unknown or UTF-8 bytes therefore survive
        // the read-modify-write unchanged.
        var enc = System.Text.Encoding.Latin1;
        string text = enc.GetString(File.ReadAllBytes(path));

        var lines = SplitLines(text);
        //  disable: the lines whose CRLF-stripped content hashes to `hash`.
        //  restore: the lines carrying the mark whose remainder hashes to `hash`.
        var matches = new List<(int Index, string Orig)>();
        foreach (var i in OutsideShield(lines))
        {
            var (raw, _) = lines[i];
            if (disable)
            {
                if (HostsLine.HashLatin1(raw).Equals(hash, StringComparison.OrdinalIgnoreCase))
                    matches.Add((i, raw));
            }
            else if (raw.StartsWith(DisabledPrefix, StringComparison.Ordinal))
            {
                var remainder = raw[DisabledPrefix.Length..];
                if (HostsLine.HashLatin1(remainder).Equals(hash, StringComparison.OrdinalIgnoreCase))
                    matches.Add((i, remainder));
            }
        }
        // Exit code 3 means no matching line exists outside the shield block. The undo path treats
        // it as "maybe already restored" and checks again.
        if (matches.Count == 0) return 3;

        // Only lines the scan still flags are changed.
        foreach (var (_, orig) in matches)
            if (HostsLine.FlaggedHost(System.Text.Encoding.UTF8.GetString(enc.GetBytes(orig))) == null)
                return 5;

        // Every matching line is changed, so duplicate lines with the same content are all
        // commented out or restored together.
        foreach (var (idx, orig) in matches)
            lines[idx] = (disable ? DisabledPrefix + orig : orig, lines[idx].Newline);

        var sb = new System.Text.StringBuilder(text.Length + 64);
        foreach (var (line, nl) in lines) sb.Append(line).Append(nl);
        // The file is written back whole from the original lines plus the prefix changes. No other
        // line or line ending changes.
        File.WriteAllBytes(path, enc.GetBytes(sb.ToString()));
        return 0;
    }

    // ---------------- helpers ----------------

    // Single-quoted PowerShell literal: quotes, including the typographic look-alikes PowerShell
    // also treats as single quotes, are doubled.
    internal static string PsQuote(string s)
    {
        var sb = new System.Text.StringBuilder("'");
        foreach (char c in s)
        {
            // Each quote character is written twice, so "it's" becomes 'it''s'. Doubling the
            // typographic look-alikes as well keeps the literal from closing early when PowerShell
            // reads one of them as a quote.
            if (c is '\'' or '‘' or '’' or '‚' or '‛') sb.Append(c);
            sb.Append(c);
        }
        return sb.Append('\'').ToString();
    }

    private static string B64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// This throws FormatException on malformed input. Callers catch it and return a failure code.
    /// </summary>
    private static string UnB64(string s) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));
}
