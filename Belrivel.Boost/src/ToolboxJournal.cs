namespace Belrivel.Boost;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Belrivel.Core;
using Microsoft.Win32;

/// <summary>
/// Allowlisted undo tasks and before/after journal recording for the Toolbox flows.
///
/// Undo applies the recorded prior value and then reads it back: it reports success only
/// when the state now matches the recorded prior value.
///
/// All registry writes are per-user (HKCU), never machine policy.
/// </summary>
static class ToolboxJournal
{
    public const string UndoStorageSense = "boost.undo.storagesense";
    public const string UndoGameMode = "boost.undo.gamemode";
    public const string UndoNotifications = "boost.undo.notifications";
    public const string UndoDownloadsMove = "boost.undo.downloads_move";

    static readonly string[] StorageSenseValues = ["01", "04", "2048"];
    internal const string Absent = "-";

    internal static void RegisterUndo()
    {
        Journal.RegisterUndo(UndoStorageSense,
            args => Task.Run(() => UndoStorageSenseValues(args)));
        Journal.RegisterUndo(UndoGameMode,
            args => Task.Run(() => UndoGameModeValue(args)));
        Journal.RegisterUndo(UndoNotifications,
            args => Task.Run(() => UndoNotificationValue(args)));
        Journal.RegisterUndo(UndoDownloadsMove,
            args => Task.Run(() => UndoDownloadsMoveList(args)));
    }

    /// <summary>
    /// Safe to call from any thread: Journal.Record expects the UI thread, so worker
    /// threads marshal over; it is already fail-safe and never throws. undoTaskId/undoArgs
    /// are set only by flows with an allowlisted undo task.
    /// </summary>
    public static void Record(string area, string title, string detail,
        string? undoTaskId = null, string[]? undoArgs = null)
    {
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Off the UI thread the call is posted, not waited for, so Record returns before the
            // entry is written; with no Application it runs inline.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => Journal.Record(area, title, detail, undoTaskId, undoArgs, false));
            }
            else
            {
                Journal.Record(area, title, detail, undoTaskId, undoArgs, false);
            }
        }
        catch (Exception ex)
        {
            // The journal never breaks the flow it records.
            Log.Error("boost.toolbox.journal", ex);
        }
    }

    // --- per-user registry value capture / compare -------------------------------

    /// <summary>
    /// Prior state of a DWORD value for undo args: "-" when absent, the decimal when a
    /// DWORD, null for any other shape (never recorded - undo declines a shape it did not
    /// write).
    /// </summary>
    internal static string? DwordArg(RegistryKey? k, string name)
    {
        // A missing key and a missing value both record as absent, so undo deletes the value
        // rather than inventing one.
        if (k is null || !k.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return Absent;
        }

        // Any non-DWORD shape gives null, and callers then record no undo, because ApplyDword
        // could only write a DWORD back.
        return k.GetValueKind(name) == RegistryValueKind.DWord && k.GetValue(name) is int v
            ? v.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>undo arg -> (ok, value): "-" = absent, a signed decimal = DWORD.</summary>
    internal static (bool ok, int? value) ParseDwordArg(string s)
    {
        if (s == Absent)
        {
            return (true, null);
        }
        // Only an optional sign and digits are accepted; "-" alone is caught above as absent. A
        // number outside int range fails to parse.
        return int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v)
            ? (true, v)
            : (false, null);
    }

    static void ApplyDword(RegistryKey k, string name, int? value)
    {
        if (value is null)
        {
            // Deleting with throwOnMissingValue false makes restoring absent idempotent when the
            // value is already gone.
            k.DeleteValue(name, throwOnMissingValue: false);
            return;
        }

        k.SetValue(name, value.Value, RegistryValueKind.DWord);
    }

    /// <summary>
    /// For a DWORD prior, any non-int shape reads as a mismatch; for an absent prior, a name in any
    /// letter case counts as present.
    /// </summary>
    static bool Matches(RegistryKey k, string name, int? value) =>
        value is null
            ? !k.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase)
            : k.GetValue(name) is int v && v == value.Value;

    /// <summary>Prior state of the Storage Sense policy values; null when a value has a shape undo cannot restore.</summary>
    internal static string[]? CaptureStorageSense(params IEnumerable<string> names)
    {
        using var k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\StorageSense\\Parameters\\StoragePolicy");
        var list = new List<string>();
        foreach (var name in names)
        {
            // One unrestorable value gives null for the whole capture, so undo never restores only
            // part of the set.
            var prior = DwordArg(k, name);
            if (prior is null)
            {
                return null;
            }

            list.Add(name);
            list.Add(prior);
        }
        return [.. list];
    }

    /// <summary>
    /// Restore the Storage Sense values this flow wrote. Args: n name/prior pairs.
    /// "-" deletes, else re-applies the DWORD. Returns true when every value reads back
    /// as its prior state.
    /// </summary>
    internal static bool UndoStorageSenseValues(string[] a)
    {
        try
        {
            // Pairs come as name, prior, so the count must be even, non-zero, and at most one pair
            // per allowlisted name; with three names, at most 6 args.
            if (a.Length == 0 || a.Length % 2 != 0 || a.Length > StorageSenseValues.Length * 2)
            {
                return false;
            }

            var pairs = new List<(string Name, int? Prior)>();
            for (int i = 0; i < a.Length; i += 2)
            {
                // Only allowlisted names, compared ordinally, are ever written, whatever the
                // journal holds.
                if (!StorageSenseValues.Contains(a[i], StringComparer.Ordinal))
                {
                    return false;
                }

                var (ok, prior) = ParseDwordArg(a[i + 1]);
                if (!ok)
                {
                    return false;
                }

                pairs.Add((a[i], prior));
            }

            using var k = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\StorageSense\\Parameters\\StoragePolicy", writable: true);
            if (k is null)
            {
                return false;
            }

            // All args are checked before the key is opened, so a bad pair later in the list
            // leaves the registry untouched.
            foreach (var (name, prior) in pairs)
            {
                ApplyDword(k, name, prior);
            }

            // Read back after writing: success means every pair now matches its prior state, not
            // just that the writes raised no error.
            var restored = pairs.All(p => Matches(k, p.Name, p.Prior));
            Log.Write("boost.sense", "undo -> " + (restored ? "ok" : "not saved"));
            return restored;
        }
        catch (Exception ex)
        {
            Log.Error("boost.sense.undo", ex);
            return false;
        }
    }

    internal static string? CaptureGameMode()
    {
        using var k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\GameBar");
        return DwordArg(k, "AutoGameModeEnabled");
    }

    /// <summary>
    /// Restore GameMode's AutoGameModeEnabled to its pre-Boost state ("-" deletes the value).
    /// </summary>
    internal static bool UndoGameModeValue(string[] a)
    {
        try
        {
            // Exactly one arg, the prior state of AutoGameModeEnabled; any other count is refused.
            if (a.Length != 1)
            {
                return false;
            }

            var (ok, prior) = ParseDwordArg(a[0]);
            if (!ok)
            {
                return false;
            }

            using var k = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\GameBar", writable: true);
            if (k is null)
            {
                return false;
            }

            ApplyDword(k, "AutoGameModeEnabled", prior);
            var restored = Matches(k, "AutoGameModeEnabled", prior);
            Log.Write("boost.gamemode", "undo -> " + (restored ? "ok" : "not saved"));
            return restored;
        }
        catch (Exception ex)
        {
            Log.Error("boost.gamemode.undo", ex);
            return false;
        }
    }

    /// <summary>
    /// Restore the per-app Enabled value to its pre-Boost state (absent deletes the
    /// value; the app key itself is always left in place - it holds the owner's other
    /// per-app settings).
    /// </summary>
    internal static bool UndoNotificationValue(string[] a)
    {
        try
        {
            if (a.Length != 2)
            {
                return false;
            }

            var (ok, prior) = ParseDwordArg(a[1]);
            if (!ok)
            {
                return false;
            }

            // The app key is opened by a0 and left in place; only Enabled is written or deleted.
            using var k = PopupGuard.OpenNotificationAppKey(a[0], true);
            if (k is null)
            {
                return false;
            }

            ApplyDword(k, "Enabled", prior);
            var restored = Matches(k, "Enabled", prior);
            Log.Write("boost.notif", "undo " + a[0] + " -> " + (restored ? "ok" : "not saved"));
            return restored;
        }
        catch (Exception ex)
        {
            Log.Error("boost.notif.undo", ex);
            return false;
        }
    }

    // --- Downloads organizer move journal ----------------------------------------
    // One journal per organize run: the moved files with their exact source and
    // destination, plus the folders the run created. Undo moves each file back to its
    // source and removes created folders that are empty again. Nothing else in Downloads
    // is ever touched or removed.

    internal sealed class MoveRecord
    {
        public string From { get; set; } = "";
        public string To { get; set; } = "";
    }

    internal sealed class MoveList
    {
        public string Downloads { get; set; } = "";
        public List<MoveRecord> Moves { get; set; } = [];
        public List<string> CreatedFolders { get; set; } = [];
    }

    /// <summary>
    /// Reading this property creates the folder if needed, so save and undo both get an existing
    /// directory.
    /// </summary>
    static string MovesDir => Directory.CreateDirectory(
        Path.Combine(AppPaths.For("boost"), "downloads_moves")).FullName;

    /// <summary>
    /// Write the journal file and return its name - the single arg of
    /// `boost.undo.downloads_move`. A GUID-based name keeps entry files apart across
    /// runs. Null when the file could not be written.
    /// </summary>
    internal static string? SaveMoveList(MoveList list)
    {
        try
        {
            // "N" formatting gives 32 lowercase hex digits, which is exactly what MovesFile
            // accepts.
            var name = "moves_" + Guid.NewGuid().ToString("N") + ".json";
            File.WriteAllText(Path.Combine(MovesDir, name),
                JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
            return name;
        }
        catch (Exception ex)
        {
            Log.Error("boost.downloads.journal", ex);
            return null;
        }
    }

    static readonly Regex MovesFile = new(@"^moves_[0-9a-f]{32}\.json$", RegexOptions.CultureInvariant);

    internal static bool IsMovesFileName(string? s) => s is not null && MovesFile.IsMatch(s);

    /// <summary>
    /// Defense gate for one recorded entry: the source must be a direct child of
    /// Downloads and the destination a direct child of a direct kind folder of
    /// Downloads. Anything else is foreign (hand-edited journal) and is never touched.
    /// </summary>
    internal static bool IsDownloadsMove(string downloads, string from, string to)
    {
        try
        {
            var dl = Path.GetFullPath(downloads).TrimEnd('\\');
            var source = Path.GetFullPath(from);
            var dest = Path.GetFullPath(to);
            // The source's parent must equal Downloads exactly, which rejects nested paths and
            // ".." tricks once GetFullPath has resolved them.
            if (!string.Equals(Path.GetDirectoryName(source)?.TrimEnd('\\'), dl, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var destDir = Path.GetDirectoryName(dest)?.TrimEnd('\\');
            return destDir is not null
                && string.Equals(Path.GetDirectoryName(destDir)?.TrimEnd('\\'), dl, StringComparison.OrdinalIgnoreCase)
                && DownloadsOrganizer.Kinds.Contains(Path.GetFileName(destDir), StringComparer.OrdinalIgnoreCase)
                && Path.GetFileName(source).Length > 0
                && Path.GetFileName(dest).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reverse one recorded organize run. Exactly one journal-file arg; reads the app's
    /// downloads_moves folder and ONLY that. A dest that is gone while the source is back
    /// is counted as already back, not errored; a dest that is gone with no source back is
    /// counted as gone; a source occupied again is never overwritten. Empty kind folders
    /// this run created are removed; a kind folder that carries user items is left alone.
    /// </summary>
    internal static bool UndoDownloadsMoveList(string[] a)
    {
        try
        {
            // The name must match the GUID pattern written by SaveMoveList, so it can hold no
            // separator or "..", and Combine stays inside MovesDir.
            if (a.Length != 1 || !IsMovesFileName(a[0]))
            {
                return false;
            }

            var path = Path.Combine(MovesDir, a[0]);
            if (!File.Exists(path))
            {
                return false;
            }

            var list = JsonSerializer.Deserialize<MoveList>(File.ReadAllText(path));
            // A journal with no moves gives nothing to undo and reports false.
            if (list is null || list.Moves.Count == 0)
            {
                return false;
            }

            // The journal must still be about the owner's Downloads; a foreign journal is
            // rejected outright, never replayed.
            var downloads = DownloadsOrganizer.FolderPath();
            // Both sides are made full paths and lose trailing backslashes before the
            // case-insensitive compare, so "C:\X\" and "c:\x" are the same folder.
            if (!string.Equals(Path.GetFullPath(list.Downloads).TrimEnd('\\'),
                    Path.GetFullPath(downloads).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int restored = 0, already = 0, gone = 0, failed = 0;
            foreach (var m in list.Moves)
            {
                // Entries failing the gate count as failed, so one foreign entry turns the whole
                // undo false even if the other entries are restored.
                if (!IsDownloadsMove(downloads, m.From, m.To))
                {
                    failed++;
                    continue;
                }

                // Only a file, not a directory, at the destination counts as the moved item still
                // being in its kind folder.
                var inKind = File.Exists(m.To);
                var back = File.Exists(m.From) || Directory.Exists(m.From);
                // A file back at the source with nothing left in the kind folder counts as already
                // restored, so a second undo of the same run is not reported as a failure.
                if (!inKind && File.Exists(m.From))
                {
                    already++; // already back where it started - nothing to undo
                    continue;
                }
                if (!inKind)
                {
                    gone++; // dest removed and source not back
                    continue;
                }

                // This also covers a directory now sitting at the source path, which File.Exists
                // alone would miss; moving onto it would not restore the file.
                if (back)
                {
                    failed++; // source occupied again; never overwrite
                    continue;
                }

                try
                {
                    // overwrite: false is the last guard: if something appears at the source
                    // between the check and the move, the move throws and the entry counts as
                    // failed.
                    File.Move(m.To, m.From, overwrite: false);
                    restored++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.Write("boost.downloads.undo", m.To + ": " + ex.Message);
                }
            }

            foreach (var folder in list.CreatedFolders)
            {
                try
                {
                    var full = Path.GetFullPath(folder);
                    // Each created folder gets the same gate as moves: a direct child of
                    // Downloads, named as a known kind, and still present; anything else is
                    // skipped.
                    if (!string.Equals(Path.GetDirectoryName(full)?.TrimEnd('\\'),
                            Path.GetFullPath(downloads).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                        || !DownloadsOrganizer.Kinds.Contains(Path.GetFileName(full), StringComparer.OrdinalIgnoreCase)
                        || !Directory.Exists(full))
                    {
                        continue;
                    }

                    // Only a folder the run created, and only while it is still empty: a
                    // user who dropped their own file in in the meantime keeps the folder.
                    if (!Directory.EnumerateFileSystemEntries(full).Any())
                    {
                        Directory.Delete(full); // non-recursive: refuses a non-empty folder
                    }
                }
                catch
                {
                    // best-effort tidy-up
                }
            }

            Log.Write("boost.downloads.undo", $"moved back {restored}, already back {already}, gone {gone}, failed {failed}");
            // Success needs no failures and at least one file in place; a run whose files are all
            // gone reports false even though nothing failed.
            return failed == 0 && restored + already > 0;
        }
        catch (Exception ex)
        {
            Log.Error("boost.downloads.undo", ex);
            return false;
        }
    }
}
