using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Belrivel.Core.Theme;

namespace Belrivel.Core;

/// <summary>
/// Opens a scanned item's location without trusting the path raw.
/// </summary>
/// <remarks>
/// An item can have gone between the scan and the click — a file the user
/// deleted in Explorer, or one something else removed a second earlier.
///
/// Two rules handle that, and they are what this class enforces:
///
/// 1. Resolve before acting. If the target is gone we say so plainly and
///    open the nearest ancestor folder that still exists — the user asked
///    WHERE the item is, and if the folder it lived in is gone too we go one
///    level up.
///
/// 2. Open through the shell, not as Explorer's command line. The path is
///    parsed into a pidl and handed to the shell; explorer.exe with a quoted
///    path is only the fallback when no pidl can be had and the path is
///    short enough for Explorer to read.
/// </remarks>
public static class ShellOpen
{
    /// <summary>Message shown when the item is gone but its folder is there.</summary>
    public const string MissingMessage =
        "This file is no longer there — it may have been moved or deleted. Opening the folder it was in.";

    /// <summary>Message shown when the item and its folder are both gone.</summary>
    public const string MissingNoFolderMessage =
        "This file is no longer there — it may have been moved or deleted, and the folder it was in is gone too.";

    /// <summary>The resolved destination of an open-location request.</summary>
    /// <param name="Path">Full path to open, or null when nothing on the machine matches the request.</param>
    /// <param name="SelectItem">True to highlight <paramref name="Path"/> inside its own folder.</param>
    /// <param name="Missing">True when what was asked for no longer exists and we are showing a substitute.</param>
    public sealed record Target(string? Path, bool SelectItem, bool Missing);

    // -- Decide what to open ----------------------------------------------

    /// <summary>
    /// Works out what to open for a path that may or may not still exist.
    /// </summary>
    public static Target Resolve(string? path)
    {
        var normal = Normalize(path);
        // An unusable path counts as missing so the user still gets the "no folder" notice.
        if (normal is null) return new Target(null, false, true);

        if (File.Exists(normal)) return new Target(normal, true, false);
        if (Directory.Exists(normal)) return new Target(normal, false, false);

        // Gone: climb to the nearest ancestor that still exists, so the click
        // lands somewhere true. When no ancestor exists at all there is
        // nothing to open.
        for (var parent = SafeParent(normal); parent is not null; parent = SafeParent(parent))
        {
            if (Directory.Exists(parent)) return new Target(parent, false, true);
        }

        return new Target(null, false, true);
    }

    // -- Opening ---------------------------------------------------------

    /// <summary>Opens the location of a scanned item, telling the user when it no longer exists.</summary>
    /// <param name="path">The path as the registry or scan recorded it.</param>
    /// <param name="logTag">Diagnostic log area to record failures under.</param>
    public static void OpenLocation(string? path, string logTag = "open")
    {
        try
        {
            var target = Resolve(path);

            // The notice is shown before anything opens, and it is shown even when the substitute
            // folder then fails to open.
            if (target.Missing)
            {
                Log.Write(logTag, $"item gone since the scan: {path}");
                Message(target.Path is not null ? MissingMessage : MissingNoFolderMessage);
            }

            if (target.Path is null) return; // nothing on the machine to point at

            // A surviving ancestor always has SelectItem false, so only an existing file is ever
            // selected.
            var opened = target.SelectItem ? SelectInFolder(target.Path) : OpenFolder(target.Path);
            // When selecting the file fails, opening its folder still gets the user close to the
            // item.
            if (!opened && target.SelectItem)
            {
                var parent = SafeParent(target.Path);
                if (parent is not null) opened = OpenFolder(parent);
            }

            if (!opened) Log.Write(logTag, $"could not open the location of {path}");
        }
        catch (Exception ex)
        {
            // Failures are only logged, so a click never throws into the UI.
            Log.Write(logTag, ex.Message);
        }
    }

    /// <summary>Shows the plain-language notice through the themed dialog.</summary>
    private static void Message(string text)
    {
        try
        {
            // The active window is preferred as owner so the dialog sits over the window the user
            // clicked in; the main window is the fallback.
            var owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                            .FirstOrDefault(w => w.IsActive)
                        ?? System.Windows.Application.Current?.MainWindow;
            BelrivelDialog.Show(owner, text, "Open location",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // A failed notice must not stop the location from opening afterwards.
            Log.Write("open", $"message not shown: {ex.Message}");
        }
    }

    // -- Path handling ----------------------------------------------------

    /// <summary>
    /// Cleans a recorded path down to a full path, or null if it is not one.
    /// </summary>
    /// <remarks>
    /// Registry entries can carry surrounding quotes. <see cref="Path.GetFullPath(string)"/>
    /// resolves relative and <c>..</c>/<c>.</c> forms, and a trailing separator
    /// is dropped, so two spellings of the same folder compare equal.
    /// </remarks>
    internal static string? Normalize(string? path)
    {
        // Null, empty or whitespace input yields null, which Resolve reports as missing with
        // nothing to open.
        if (string.IsNullOrWhiteSpace(path)) return null;

        var value = path.Trim().Trim('"');

        // Registry entries sometimes use the verbatim prefixes Windows writes
        // for paths past MAX_PATH.
        try
        {
            const string unc = @"\\?\UNC\";
            // The UNC verbatim prefix is checked first because it also starts with the plain
            // verbatim prefix; reversed, "\\?\UNC\srv\share" would become "UNC\srv\share".
            if (value.StartsWith(unc, StringComparison.OrdinalIgnoreCase))
                value = @"\\" + value[unc.Length..];
            else if (value.StartsWith(@"\\?\", StringComparison.Ordinal))
                value = value[4..];

            value = Path.GetFullPath(value);
            // Only a drive root like "C:\" is three characters or fewer, and trimming it would
            // give "C:", which means the current directory on that drive.
            return value.Length > 3 ? value.TrimEnd('\\') : value; // keep "C:\"
        }
        catch
        {
            // Any path GetFullPath rejects, such as one with illegal characters, is treated as not
            // a path at all.
            return null;
        }
    }

    private static string? SafeParent(string p)
    {
        // GetDirectoryName returns null at a root, which ends the ancestor climb in Resolve.
        try { return Path.GetDirectoryName(p); }
        catch { return null; }
    }

    /// <summary>Gives a path enough room to clear MAX_PATH for the shell calls.</summary>
    internal static string LongForm(string full) =>
        full.StartsWith(@"\\?\", StringComparison.Ordinal) ? full
        : full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full[2..]
        : @"\\?\" + full;

    // -- Shell calls --------------------------------------------------------

    /// <summary>Reveals the file selected in Explorer, via the shell pidl rather than a typed command line.</summary>
    private static bool SelectInFolder(string full)
    {
        // The pidl comes from shell memory and must be freed with FreeCoTaskMem on every path out,
        // which the finally blocks do.
        var pidl = Parse(full);
        if (pidl != IntPtr.Zero)
        {
            try
            {
                // With no item list the shell opens the item's folder and
                // selects the item the pidl names.
                if (SHOpenFolderAndSelectItems(pidl, 0, null, 0) == 0) return true;
            }
            catch { /* fall back to the path string */ }
            finally { Marshal.FreeCoTaskMem(pidl); }
        }

        // Fall back to the path string only when the path is short enough
        // that Explorer can read it.
        return full.Length < 260
            && Start("explorer.exe", $"/select,\"{full}\"");
    }

    /// <summary>Opens a folder from its pidl, shell-verb path first (surfaces open-failures).</summary>
    private static bool OpenFolder(string full)
    {
        var pidl = Parse(full);
        if (pidl != IntPtr.Zero)
        {
            try
            {
                var info = new SHELLEXECUTEINFO
                {
                    cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
                    fMask = SEE_MASK_IDLIST | SEE_MASK_FLAG_NO_UI,
                    lpVerb = "open",
                    lpIDList = pidl,
                    nShow = SW_SHOWNORMAL,
                };
                // SEE_MASK_FLAG_NO_UI: don't throw a stray error dialog if
                // the path vanished between resolve and launch.
                if (ShellExecuteEx(ref info)) return true;
            }
            catch { /* fall back to the path string */ }
            finally { Marshal.FreeCoTaskMem(pidl); }
        }

        return full.Length < 260 && Start("explorer.exe", $"\"{full}\"");
    }

    /// <summary>Parses the path as given, then its long form; returns the first pidl the shell hands back.</summary>
    internal static IntPtr Parse(string full)
    {
        // The plain spelling is tried first and the \\?\ form only when the shell rejects it, e.g.
        // a path over MAX_PATH.
        foreach (var candidate in new[] { full, LongForm(full) })
        {
            try
            {
                // Both an HRESULT of zero and a non-null pidl are required before the pidl is
                // returned; the caller owns it from then on.
                if (SHParseDisplayName(candidate, IntPtr.Zero, out var pidl, 0, out _) == 0
                    && pidl != IntPtr.Zero)
                    return pidl;
            }
            catch { /* try the next spelling */ }
        }

        return IntPtr.Zero;
    }

    private static bool Start(string exe, string args)
    {
        try
        {
            // UseShellExecute lets explorer.exe be found through the shell's lookup rather than
            // needing a full path.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = true };
            // The Process handle is disposed at once; it is not waited on, and success only means
            // the launch did not throw.
            using var _ = Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("open", $"{exe}: {ex.Message}");
            return false;
        }
    }

    // -- P/Invoke -----------------------------------------------------------

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(
        string pszName, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

    /// <summary>
    /// No CharSet is needed because only pidls and integers cross this call.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(
        IntPtr pidlFolder, uint cidl, IntPtr[]? apidl, uint dwFlags);

    private const uint SEE_MASK_IDLIST = 0x00000004;
    private const uint SEE_MASK_FLAG_NO_UI = 0x00000400;
    private const int SW_SHOWNORMAL = 1;

    /// <summary>
    /// The field order and types mirror the native SHELLEXECUTEINFOW layout, and cbSize must equal
    /// the marshaled size or the call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public string? lpVerb;
        public string? lpFile;
        public string? lpParameters;
        public string? lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        public string? lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIconOrMonitor;
        public IntPtr hProcess;
    }

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);
}
