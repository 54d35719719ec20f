using System.Security.Cryptography;
using System.Text;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// Every place Boost makes a remembered change files a receipt on the same
/// <see cref="SystemChanges"/> shelf, so the one Undo screen lists them together.
/// Config snapshots go through <see cref="AdminBackup"/>.
/// </summary>
internal static class Journal
{
    public const string UndoWhere = "Settings > System changes";

    // Area names, so the receipts group together under one heading.
    public const string AreaStartup = "Startup apps";
    public const string AreaTasks = "Scheduled tasks";
    public const string AreaCleanup = "Clean-up";
    public const string AreaBrowser = "Browser start pages";
    public const string AreaToolbox = "Toolbox";
    public const string AreaStorage = "Storage";
    public const string AreaPopups = "Notifications";

    public static void Record(string area, string title, string detail,
        string? undoTaskId = null, string[]? undoArgs = null, bool needsAdmin = false, bool machine = false)
    {
        // Failing to record a change is logged, never thrown, so the change itself is not undone
        // because of a journal error. Missing undo args become an empty array.
        try { SystemChanges.Record(area, title, detail, undoTaskId, undoArgs ?? [], needsAdmin || machine); }
        catch (Exception ex) { Log.Error("boost.journal", ex); }
    }

    public static void RegisterUndo(string undoTaskId, Func<string[], Task<bool>> handler)
    {
        // Registration errors are logged and swallowed, the same way as Record.
        try { SystemChanges.RegisterLocalUndo(undoTaskId, handler); }
        catch (Exception ex) { Log.Error("boost.journal.register", ex); }
    }

    /// <summary>
    /// Wires up every case the generic screen has no business knowing about. A failing area is
    /// logged and does not stop the others.
    /// </summary>
    public static void RegisterAll()
    {
        // Each area is wrapped separately, so one failing registration cannot skip the areas after
        // it.
        void Guard(string what, Action a)
        {
            try { a(); } catch (Exception ex) { Log.Error($"boost.journal.{what}", ex); }
        }
        Guard("startup", StartupManager.RegisterUndo);
        Guard("tasks", StartupTasks.RegisterUndo);
        Guard("browser", BrowserStartPages.RegisterUndo);
        Guard("toolbox", ToolboxJournal.RegisterUndo);
    }

    /// <summary>
    /// Snapshot a config file through <see cref="AdminBackup"/>, fail-safe: a failure is logged
    /// and reported as false instead of thrown.
    /// </summary>
    public static bool AdminSave(string area, string name, byte[] data)
    {
        try { return AdminBackup.Save(area, name, data); }
        catch (Exception ex) { Log.Error("boost.adminbackup.save", ex); return false; }
    }

    /// <summary>The stored snapshot, or null.</summary>
    public static byte[]? AdminLoad(string area, string name)
    {
        try { return AdminBackup.Load(area, name); }
        catch (Exception ex) { Log.Error("boost.adminbackup.load", ex); return null; }
    }

    public static void AdminDelete(string area, string name)
    {
        try { AdminBackup.Delete(area, name); }
        catch (Exception ex) { Log.Error("boost.adminbackup.delete", ex); }
    }

    /// <summary>
    /// A receipt's <c>undo_args</c> are plain strings, and one of them may carry an account's
    /// mailbox address. The display <c>name</c> stays readable; the <i>lookup key</i> must not
    /// be that string, so it is a short slug plus a hash of the original.
    /// </summary>
    public static string SafeName(string raw)
    {
        var sb = new StringBuilder();
        foreach (var ch in raw)
        {
            // The slug keeps at most 48 characters of the input; the hash is taken over the full
            // string, so long names that share a prefix still give different keys.
            if (sb.Length >= 48) break;
            sb.Append(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_');
        }
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 12);
        // Runs of dots are broken up and dots, underscores and dashes are trimmed from the ends,
        // so the slug never holds ".." or begins with a dot.
        var slug = sb.ToString().Replace("..", "_").Trim('.', '_', '-');
        return "k" + (slug.Length > 0 ? "_" + slug : "") + "_" + hash.ToLowerInvariant();
    }
}
