/*
 * Gathers programs that start with Windows from the current-user Run key, the machine Run key and
 * its 32-bit counterpart, both Startup folders and packaged-app startup tasks, and reports each
 * with an on/off state read from its StartupApproved value. ListAsync runs every reader on one
 * worker thread, and they all append to one shared list; the Run and folder readers go through
 * Make, which sizes the program file and grades its impact. SetEnabledAsync writes the switch
 * itself for current-user scopes. For machine scopes it sends a three-string argument array to
 * ApplyHklm, either in process when already elevated or through Elevation.RunAsync. Each confirmed
 * change is journaled with the reversed arguments, which UndoHkcu or ApplyHklm check again before
 * replaying them.
 */
using System.IO;
using System.Runtime.InteropServices;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Boost;

/// <summary>
/// Lists and switches off programs that start with Windows.
///
/// The real switch Task Manager uses is a few bytes under
/// HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved. Turning a program off flips
/// that switch and never touches the program or its Run entry.
/// </summary>
internal static class StartupManager
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32Path = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The trailing backslash lets scope subkey names be appended directly, as in ApprovedBase +
    /// "Run32".
    /// </summary>
    private const string ApprovedBase = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string StoreTasks = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    // These applications are what people blame for a slow boot, even when the machine isn't the problem.
    private static readonly string[] Heavy =
    {
        "teams", "onedrive", "steam", "discord", "spotify", "adobe", "creative cloud", "creativecloud",
        "ccxprocess", "dropbox", "epicgameslauncher", "epic games", "eadesktop", "ea desktop", "electronic arts",
        "battle.net", "skype", "zoom", "icloud", "googledrive", "google drive", "googledrivefs",
    };

    /// <summary>
    /// Both hives are opened in the 64-bit view so the Run path is not redirected when the process
    /// is 32-bit. The 32-bit entries are read explicitly through Run32Path instead.
    /// </summary>
    private static RegistryKey Hklm() =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    private static RegistryKey Hkcu() =>
        RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

    /// <summary>
    /// The result keeps the order of the blocks below. An entry from a source that fails halfway is
    /// kept, and the rest of that source is lost.
    /// </summary>
    public static Task<IReadOnlyList<StartupItem>> ListAsync(CancellationToken ct) => Task.Run(() =>
    {
        var list = new List<StartupItem>();

        // Every source is guarded on its own. A protected registry key costs that source only,
        // never the whole list.
        void block(string what, Action a)
        {
            // Cancellation is rethrown so it ends the whole listing instead of being logged as one
            // failed source.
            try { a(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log.Error("boost.startup." + what, ex); }
        }

        block("hkcu", () =>
        {
            using var hkcu = Hkcu();
            // The scope strings passed here become item.Scope, which SetEnabledAsync, ApplyHklm
            // and the undo code switch on, so renaming one breaks toggling for that source.
            ReadRun(list, hkcu, RunPath, hkcu, "Run", "hkcu_run", "Current user (Run)", admin: false, ct);
        });

        block("hklm", () =>
        {
            using var hklm = Hklm();
            ReadRun(list, hklm, RunPath, hklm, "Run", "run", "All users (Run)", admin: true, ct);
        });

        block("hklm32", () =>
        {
            using var hklm = Hklm();
            // 32-bit entries reuse the 64-bit handle but keep their switches under
            // StartupApproved\Run32, apart from the 64-bit Run switches.
            ReadRun(list, hklm, Run32Path, hklm, "Run32", "run32", "All users (Run, 32-bit)", admin: true, ct);
        });

        block("folder", () =>
        {
            using var hkcu = Hkcu();
            // Per-user folder items take their switch from HKCU and all-users folder items from
            // HKLM, both under StartupApproved\StartupFolder.
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                hkcu, scope: "hkcu_folder", location: "Startup folder", admin: false, ct);
        });

        block("common", () =>
        {
            using var hklm = Hklm();
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                hklm, scope: "startupfolder", location: "All users startup folder", admin: true, ct);
        });

        block("store", () => ReadStore(list, ct));

        // The cast makes the lambda's type Task<IReadOnlyList<StartupItem>> rather than
        // Task<List<StartupItem>>.
        return (IReadOnlyList<StartupItem>)list;
    }, ct);

    /// <summary>
    /// The value name serves as both the display name and the StartupApproved lookup key. The item
    /// Id is scope plus name, so the same name in two Run keys gives two distinct items.
    /// </summary>
    private static void ReadRun(List<StartupItem> list, RegistryKey root, string runPath,
        RegistryKey approvedRoot, string approvedSub, string scope, string location, bool admin,
        CancellationToken ct)
    {
        using var run = root.OpenSubKey(runPath);
        if (run is null) return;
        foreach (var name in run.GetValueNames())
        {
            ct.ThrowIfCancellationRequested();
            // The unnamed default value is skipped, and so are values that can't be read or are
            // empty.
            if (string.IsNullOrEmpty(name)) continue;
            string cmd;
            try { cmd = run.GetValue(name)?.ToString() ?? ""; }
            catch { continue; }
            if (cmd.Length == 0) continue;

            // The result can be null when no program file is found, and Make then leaves size at
            // zero and publisher blank.
            string? exe = ExeFromCommand(cmd);
            list.Add(Make(scope, name, name, cmd, exe, location, admin,
                ReadApproved(approvedRoot, ApprovedBase + approvedSub, name)));
        }
    }

    /// <summary>
    /// The approved lookup uses the full file name with its extension, while the display name drops
    /// the extension. The command shown is the file's own path.
    /// </summary>
    private static void ReadFolder(List<StartupItem> list, string dir, RegistryKey approvedRoot,
        string scope, string location, bool admin, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            ct.ThrowIfCancellationRequested();
            var fileName = Path.GetFileName(file);
            if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

            // A shortcut points at the real program; following it is what gives us a size and a name.
            var target = file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShortcutTarget(file) : file;
            // A missing target becomes null so Make never sizes an absent file. Files other than
            // shortcuts are their own target.
            if (target is not null && !File.Exists(target)) target = null;

            var name = Path.GetFileNameWithoutExtension(file);
            list.Add(Make(scope, fileName, name, file, target, location, admin,
                ReadApproved(approvedRoot, ApprovedBase + "StartupFolder", fileName)));
        }
    }

    /// <summary>
    /// Items get CanToggle false, so SetEnabledAsync refuses them. A failure inside one app's key
    /// is logged and the loop moves on to the next app.
    /// </summary>
    private static void ReadStore(List<StartupItem> list, CancellationToken ct)
    {
        // StartupApproved for Store apps lives under SystemAppData, not StartupApproved\Run, and the switch
        // is a State value rather than a binary flag byte.
        using var hkcu = Hkcu();
        using var tasks = hkcu.OpenSubKey(StoreTasks);
        if (tasks is null) return;
        foreach (var app in tasks.GetSubKeyNames())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var appKey = tasks.OpenSubKey(app);
                if (appKey is null) continue;
                // Tasks are collected first so the count is known when naming. Only subkeys whose
                // State value is an integer become items.
                var tasksForApp = new List<(string Id, int State)>();
                foreach (var id in appKey.GetSubKeyNames())
                {
                    using var t = appKey.OpenSubKey(id);
                    if (t?.GetValue("State") is int state) tasksForApp.Add((id, state));
                }
                foreach (var (id, state) in tasksForApp)
                {
                    // The name is the last dotted part of the text before the first underscore.
                    // For example, "Contoso.Chat_abc" gives friendly "Contoso.Chat" and name
                    // "Chat", and a trailing dot keeps the whole friendly text.
                    var friendly = app.Split('_')[0];
                    var dot = friendly.LastIndexOf('.');
                    var name = dot >= 0 && dot < friendly.Length - 1 ? friendly[(dot + 1)..] : friendly;
                    // The task id is appended only when one app has several tasks, so their names
                    // stay distinct.
                    if (tasksForApp.Count > 1) name += $" ({id})";
                    var heavy = Heavy.Any(h => friendly.Contains(h, StringComparison.OrdinalIgnoreCase));
                    list.Add(new StartupItem
                    {
                        Id = "store|" + app + "|" + id,
                        Scope = "store",
                        ValueName = id,
                        Name = name,
                        Command = app,
                        Location = "Store app",
                        Enabled = state is 2 or 4,
                        NeedsAdmin = false,
                        CanToggle = false,
                        Impact = heavy ? "High" : "Not measured",
                        Publisher = friendly.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) ? "Microsoft" : "",
                    });
                }
            }
            catch (Exception ex) { Log.Write("boost.startup.store", app + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Size and publisher failures are swallowed, and those fields keep 0 and "". Impact is
    /// computed from the same size, so an unreadable file reports "Not measured" unless its name is
    /// in Heavy.
    /// </summary>
    private static StartupItem Make(string scope, string valueName, string name, string cmd, string? exe,
        string location, bool admin, bool enabled)
    {
        long size = 0;
        string publisher = "";
        if (exe is not null)
        {
            try { size = new FileInfo(exe).Length; } catch { }
            try { publisher = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim() ?? ""; }
            catch { }
        }
        return new StartupItem
        {
            Id = scope + "|" + valueName,
            Scope = scope,
            ValueName = valueName,
            Name = name,
            Command = cmd,
            ExePath = exe,
            Location = location,
            Enabled = enabled,
            NeedsAdmin = admin,
            Impact = Impact(name, exe, size),
            FileBytes = size,
            Publisher = publisher,
        };
    }

    /// <summary>
    /// A rough guide, not a measurement. Boot impact is a Windows-side score Belrivel doesn't compute; a big
    /// binary generally means more to load, and the usual suspects are named outright.
    /// </summary>
    internal static string Impact(string name, string? exe, long size)
    {
        // The haystack combines the display name, the file name and the full path. A program under
        // a folder named after a Heavy entry is therefore rated High whatever its size.
        var hay = (name + " " + (exe is not null ? Path.GetFileName(exe) + " " + exe : "")).ToLowerInvariant();
        if (Heavy.Any(h => hay.Contains(h))) return "High";
        if (exe is null || size <= 0) return "Not measured";
        // Thresholds are in bytes: over 52,428,800 is High, over 10,485,760 is Medium. A 12 MB
        // file is Medium, a 60 MB file is High, a 3 MB file is Low.
        if (size > 50 * 1024 * 1024) return "High";
        if (size > 10 * 1024 * 1024) return "Medium";
        return "Low";
    }

    /// <summary>Pulls the program path out of a Run value, which can be quoted, bare, or carry arguments.</summary>
    internal static string? ExeFromCommand(string cmd)
    {
        try
        {
            // Environment variables are expanded before parsing, so %ProgramFiles%-style paths
            // resolve to real locations.
            var s = Environment.ExpandEnvironmentVariables(cmd).Trim();
            string? path;
            if (s.StartsWith('"'))
            {
                var end = s.IndexOf('"', 1);
                // For example, "\"C:\\App\\a.exe\" -min" gives C:\App\a.exe. With no closing
                // quote, the surrounding quotes are trimmed from the whole string. A bare pair of
                // quotes yields an empty path and returns null.
                path = end > 1 ? s.Substring(1, end - 1) : s.Trim('"');
            }
            else
            {
                int ext = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // Cutting after the first ".exe" keeps unquoted paths with spaces whole:
                // "C:\Program Files\App\app.exe /s" gives the path up to app.exe. Without ".exe",
                // or with it at position 0, the first space-separated token is used.
                path = ext > 0 ? s.Substring(0, ext + 4) : s.Split(' ', 2)[0];
            }
            path = path.Trim();
            if (path.Length == 0) return null;
            // A path that exists is returned in full form. A rooted path that doesn't exist falls
            // through to null.
            if (File.Exists(path)) return Path.GetFullPath(path);

            // A bare file name is looked up in the Windows folders.
            if (!Path.IsPathRooted(path))
            {
                foreach (var dir in new[] { Environment.SystemDirectory,
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows) })
                {
                    var probe = Path.Combine(dir, path);
                    if (File.Exists(probe)) return probe;
                    // For example, "rundll32" is tried as-is and then as rundll32.exe in the
                    // system folder, and then in the Windows folder.
                    if (!probe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(probe + ".exe"))
                        return probe + ".exe";
                }
            }
        }
        catch { }
        return null;
    }

    private static string? ShortcutTarget(string lnk)
    {
        try
        {
            // WScript.Shell is bound late through its ProgID and dynamic, so nothing is referenced
            // at compile time. When the ProgID is not registered, the result is null.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            try
            {
                dynamic shortcut = shell.CreateShortcut(lnk);
                string target = shortcut.TargetPath;
                Marshal.FinalReleaseComObject(shortcut);
                // A blank target returns null. Otherwise environment variables in the target are
                // expanded, just as for Run commands.
                return string.IsNullOrWhiteSpace(target) ? null : Environment.ExpandEnvironmentVariables(target);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a StartupApproved State value. A program with no record is on, which is exactly the state a
    /// fresh Windows install is in, so the absence of a value is not an error to fix.
    /// </summary>
    internal static bool ReadApproved(RegistryKey root, string keyPath, string valueName)
    {
        try
        {
            using var key = root.OpenSubKey(keyPath);
            // Only bit 0 of the first byte counts: 0x03 reads as off and 0x02 as on. A missing
            // key, an empty value, a non-binary value or any error counts as on.
            if (key?.GetValue(valueName) is byte[] v && v.Length > 0) return (v[0] & 0x01) == 0;
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Writes a 12-byte StartupApproved State value the way Task Manager does: on is 02 followed by zero
    /// bytes, off is 03 with the time it was switched off stored as a FILETIME from byte four on.
    /// CreateSubKey on an existing key is a plain open.
    /// </summary>
    internal static void WriteApproved(RegistryKey root, string keyPath, string valueName, bool enabled)
    {
        var data = new byte[12];
        if (enabled)
        {
            data[0] = 0x02;
        }
        else
        {
            data[0] = 0x03;
            // ToFileTime stores UTC ticks in the machine's byte order in bytes 4 to 11. Bytes 1 to
            // 3 stay zero.
            BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(data, 4);
        }
        // A key that can't be opened or created throws, and every caller here catches that.
        using var key = root.CreateSubKey(keyPath, true) ?? throw new InvalidOperationException("cannot open " + keyPath);
        key.SetValue(valueName, data, RegistryValueKind.Binary);
    }

    /// <summary>
    /// Turns a startup entry on or off.
    ///
    /// This changes one small switch. It never deletes the Run entry or the file, and each change is
    /// recorded so it can be undone.
    /// </summary>
    public static async Task<(bool Ok, string Message)> SetEnabledAsync(StartupItem item, bool enabled)
    {
        try
        {
            // Store items and anything else flagged not toggleable stop here before any write.
            if (!item.CanToggle)
                return (false, "Change this one in Windows startup settings.");

            var word = enabled ? "will start" : "won't start";

            switch (item.Scope)
            {
                case "hkcu_run":
                case "hkcu_folder":
                {
                    var sub = item.Scope == "hkcu_run" ? "Run" : "StartupFolder";
                    await Task.Run(() =>
                    {
                        using var hkcu = Hkcu();
                        // Current-user switches need no elevation, so they are written in process
                        // on a worker thread.
                        WriteApproved(hkcu, ApprovedBase + sub, item.ValueName, enabled);
                    });
                    // The item is updated from the request without reading the registry back,
                    // unlike the machine path below.
                    item.Enabled = enabled;
                    Log.Write("boost.startup", $"{item.Scope} '{item.ValueName}' -> {(enabled ? "on" : "off")}");
                    Journal.Record("Startup apps", JournalTitle(item, enabled), JournalDetail(item, enabled),
                        UndoHkcuTask,
                        new[] { item.Scope, item.ValueName, enabled ? "off" : "on" },
                        needsAdmin: false);
                    return (true, $"{item.Name} {word} with Windows.");
                }
                case "run":
                case "run32":
                case "startupfolder":
                    break; // handled below; these live in HKLM and go through a prompt
                default:
                    return (false, "This item can't be changed here.");
            }

            // Value names holding a quote are refused before any prompt. ApplyHklm refuses them
            // too.
            if (item.ValueName.Contains('"')) return (false, "This item has an unusual name. Change it in Windows startup settings.");

            // Both branches send the same scope, name and on/off array to ApplyHklm, in this
            // process when already admin and through the elevation helper otherwise.
            int result = Elevation.IsAdmin
                ? await Task.Run(() => ApplyHklm(new[]
                {
                    item.Scope,
                    item.ValueName,
                    enabled ? "on" : "off",
                }))
                : await Elevation.RunAsync("boost.startup_hklm",
                [
                    item.Scope,
                    item.ValueName,
                    enabled ? "on" : "off",
                ]);

            // A result of -1 means the prompt was declined. Any other nonzero result, such as
            // ApplyHklm's 1 or 3, is reported as not saved.
            if (result == -1) return (false, "Administrator approval was declined. Nothing changed.");
            if (result != 0) return (false, "Windows did not save the change.");

            using (var hklm = Hklm())
                item.Enabled = ReadApproved(hklm, ApprovedBase + HklmScopes[item.Scope].approvedSub, item.ValueName);
            Log.Write("boost.startup", $"{item.Scope} '{item.ValueName}' -> {(enabled ? "on" : "off")} (admin)");
            // A mismatch returns failure and skips the journal, so nothing is left to undo.
            if (item.Enabled != enabled)
                return (false, "Windows did not save the change.");
            Journal.Record("Startup apps", JournalTitle(item, enabled), JournalDetail(item, enabled),
                UndoHklmTask,
                new[] { item.Scope, item.ValueName, enabled ? "off" : "on" },
                needsAdmin: true);
            return (true, $"{item.Name} {word} with Windows.");
        }
        catch (Exception ex)
        {
            Log.Error("boost.startup.set", ex);
            return (false, "Could not change it: " + ex.Message);
        }
    }

    /// <summary>
    /// Unknown scopes give an empty location, which leaves the dialog and journal text without a
    /// key path.
    /// </summary>
    internal static string ApprovedLocation(StartupItem item) => item.Scope switch
    {
        "hkcu_run" => @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
        "hkcu_folder" => @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder",
        "run" => @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
        "run32" => @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32",
        "startupfolder" => @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder",
        _ => "",
    };

    internal static string SourceDescription(StartupItem item) => item.Scope switch
    {
        "hkcu_run" => $"its Run entry \"{item.ValueName}\" (HKEY_CURRENT_USER\\{RunPath})",
        "run" => $"its Run entry \"{item.ValueName}\" (HKEY_LOCAL_MACHINE\\{RunPath})",
        "run32" => $"its Run entry \"{item.ValueName}\" (HKEY_LOCAL_MACHINE\\{Run32Path})",
        "hkcu_folder" => $"its file \"{item.ValueName}\" in your Startup folder",
        "startupfolder" => $"its file \"{item.ValueName}\" in the all-users Startup folder",
        _ => "the app",
    };

    internal static string ConfirmText(StartupItem item, bool enable)
    {
        // Only the three machine scopes are described as affecting every user; all others count as
        // per-account.
        var who = item.Scope is "run" or "run32" or "startupfolder"
            ? "for everyone who uses this PC"
            : "for your account";
        return
            (enable
                ? $"{item.Name} will start with Windows again {who}."
                : $"{item.Name} will no longer start with Windows {who}.") +
            $"\n\nBelrivel changes one setting: the startup switch \"{item.ValueName}\" in {ApprovedLocation(item)} " +
            $"(the same switch Task Manager uses) is set to {(enable ? "enabled" : "disabled")}. " +
            $"The app and {SourceDescription(item)} are not changed or removed.";
    }

    private static string JournalTitle(StartupItem item, bool enabled) =>
        (enabled ? "Turned on startup app " : "Turned off startup app ") + item.Name;

    /// <summary>
    /// The detail names the reverse state, which is what the journaled undo arguments write.
    /// </summary>
    private static string JournalDetail(StartupItem item, bool enabled) =>
        $"Startup switch \"{item.ValueName}\" in {ApprovedLocation(item)} set to {(enabled ? "enabled" : "disabled")}. " +
        $"The app and {SourceDescription(item)} were not changed. Undo sets the switch back to {(enabled ? "disabled" : "enabled")}.";

    /// <summary>
    /// These names are stored with each journal entry and must match the names registered for undo,
    /// or a recorded change can't be replayed.
    /// </summary>
    public const string UndoHkcuTask = "boost.undo.startup_hkcu";
    public const string UndoHklmTask = "boost.undo.startup_hklm";

    /// <summary>
    /// Only the current-user undo is registered with Journal here; the machine undo is registered
    /// through Elevation in RegisterElevated.
    /// </summary>
    internal static void RegisterUndo()
    {
        Journal.RegisterUndo(UndoHkcuTask,
            args => Task.Run(() => UndoHkcu(args)));
    }

    /// <summary>
    /// Arguments come back from journal storage, so each one is checked again before anything is
    /// written. Any failed check returns false and writes nothing.
    /// </summary>
    internal static bool UndoHkcu(string[] args)
    {
        try
        {
            if (args.Length != 3) return false;
            var (scope, valueName, want) = (args[0], args[1], args[2]);
            if (scope is not ("hkcu_run" or "hkcu_folder")) return false;
            if (want is not ("on" or "off")) return false;
            // Length, separator and null-character checks keep the name to a single registry value
            // or file name.
            if (string.IsNullOrWhiteSpace(valueName) || valueName.Length > 260
                || valueName.IndexOfAny(new[] { '\\', '/', '\0' }) >= 0)
                return false;

            using var hkcu = Hkcu();
            if (scope == "hkcu_run")
            {
                using var run = hkcu.OpenSubKey(RunPath);
                // The Run value must still exist, compared case-insensitively, so undo can't
                // create a switch for an entry that is gone.
                if (run is null || !run.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
                    return false;
            }
            else
            {
                // The folder name must be a bare file name that still exists in the user's Startup
                // folder. This rejects ".", "..", and names that carry a path.
                if (string.IsNullOrWhiteSpace(valueName) || valueName != Path.GetFileName(valueName)
                    || valueName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || valueName == "." || valueName == "..")
                    return false;
                var dir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                if (string.IsNullOrEmpty(dir) || !File.Exists(Path.Combine(dir, valueName))) return false;
            }

            WriteApproved(hkcu, ApprovedBase + (scope == "hkcu_run" ? "Run" : "StartupFolder"),
                valueName, want == "on");
            Log.Write("boost.startup", $"undo {scope} '{valueName}' -> {want}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("boost.startup.undo", ex);
            return false;
        }
    }

    /// <summary>
    /// Each entry maps a machine scope to the Run key used to check that the entry still exists, or
    /// null for the folder scope, which is checked on disk instead, plus the StartupApproved
    /// subkey. Lookup is ordinal, so scope case must match exactly.
    /// </summary>
    private static readonly Dictionary<string, (string? sub, string approvedSub)> HklmScopes = new(StringComparer.Ordinal)
    {
        ["run"] = (RunPath, "Run"),
        ["run32"] = (Run32Path, "Run32"),
        ["startupfolder"] = (null, "StartupFolder"),
    };

    internal static void RegisterElevated()
    {
        // The same routine serves both forward changes and their undo, because the journal stores
        // ready-to-apply arguments.
        Elevation.Register("boost.startup_hklm", ApplyHklm);
        Elevation.RegisterUndo(UndoHklmTask, ApplyHklm);
    }

    /// <summary>
    /// Return codes: 0 means written, 3 means bad arguments or a missing entry, and 1 means an
    /// exception. SetEnabledAsync treats any nonzero result as failure.
    /// </summary>
    internal static int ApplyHklm(string[] args)
    {
        try
        {
            if (args.Length != 3) return 3;
            var (scope, valueName, want) = (args[0], args[1], args[2]);
            if (!HklmScopes.TryGetValue(scope, out var where)) return 3;
            if (want is not ("on" or "off")) return 3;
            if (string.IsNullOrWhiteSpace(valueName) || valueName.Length > 260
                || valueName.IndexOfAny(new[] { '\\', '/', '\0', '"' }) >= 0)
                return 3;

            using var hklm = Hklm();
            if (where.sub is not null)
            {
                using var run = hklm.OpenSubKey(where.sub);
                // The value must still exist in the matching machine Run key before its switch is
                // written.
                if (run is null || !run.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
                    return 3;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(valueName) || valueName != Path.GetFileName(valueName)
                    || valueName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || valueName == "." || valueName == "..")
                    return 3;
                var dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
                // Folder entries must be a plain file name that is present in the all-users
                // Startup folder.
                if (string.IsNullOrEmpty(dir) || !File.Exists(Path.Combine(dir, valueName))) return 3;
            }

            WriteApproved(hklm, ApprovedBase + where.approvedSub, valueName, want == "on");
            Log.Write("boost.startup_hklm", $"{scope} '{valueName}' -> {want}");
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("boost.startup_hklm", ex);
            return 1;
        }
    }
}
