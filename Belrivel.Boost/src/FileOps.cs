using System.IO;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>File actions shared by the storage views: send to the Recycle Bin, and add up a folder.</summary>
internal static class FileOps
{
    /// <summary>What happened to one file: Message says why when Ok is false.</summary>
    public sealed record Outcome(bool Ok, string Message);

    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x0004, FOF_NOCONFIRMATION = 0x0010, FOF_ALLOWUNDO = 0x0040,
        FOF_NOERRORUI = 0x0400, FOF_WANTNUKEWARNING = 0x4000;

    /// <summary>
    /// Moves one file to the Recycle Bin, never deleting it outright: a file too big for the bin
    /// makes Windows ask first (FOF_WANTNUKEWARNING), and saying no leaves it in place.
    /// </summary>
    public static Outcome Recycle(string path, nint owner)
    {
        try
        {
            if (!File.Exists(path)) return new Outcome(false, "The file is no longer there.");
            var op = new Native.SHFILEOPSTRUCT
            {
                hwnd = owner,
                wFunc = FO_DELETE,
                // The list is double-NUL terminated; the marshaller adds the last NUL.
                pFrom = Path.GetFullPath(path) + "\0",
                fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING),
            };
            int rc = Native.SHFileOperation(ref op);
            if (op.fAnyOperationsAborted) return new Outcome(false, "Cancelled.");
            if (rc != 0) return new Outcome(false, $"Windows could not move it (error 0x{rc:X}). It may be open in another app.");
            // A file still there was not moved, whatever the call reported.
            return File.Exists(path) ? new Outcome(false, "The file is still there.") : new Outcome(true, "Moved to the Recycle Bin.");
        }
        catch (Exception ex)
        {
            Log.Write("boost.recycle", path + ": " + ex.Message);
            return new Outcome(false, ex.Message);
        }
    }

    /// <summary>
    /// Total size and count of the files under a folder (matching the pattern), all levels down.
    /// Unreadable entries, system links and a missing folder count as nothing.
    /// </summary>
    public static (long Bytes, int Files) Measure(string dir, CancellationToken ct, string pattern = "*")
    {
        long bytes = 0;
        int files = 0;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return (0, 0);
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        try
        {
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles(pattern, opts))
            {
                if ((++files & 0x3FF) == 0) ct.ThrowIfCancellationRequested();
                try { bytes += f.Length; } catch { }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log.Write("boost.measure", dir + ": " + ex.Message); }
        return (bytes, files);
    }
}
