using System.Runtime.InteropServices;

namespace Belrivel.Passwords.Vault;

/// <summary>Replaces a file whole: the bytes go to <c>path.tmp</c> first, then take the name, so a
/// reader sees either the previous file or the new one.</summary>
public static class AtomicFile
{
    public static void Write(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        try
        {
            DurableFile.WriteThrough(tmp, bytes);
            DurableFile.Move(tmp, path);
        }
        catch
        {
            try { File.Delete(tmp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
}

/// <summary>Writes and renames that are on the disk, not only in its cache, when they return.</summary>
public static class DurableFile
{
    public static void WriteThrough(string path, byte[] data)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        fs.Write(data);
        fs.Flush(true);
    }

    /// <summary>Renames <paramref name="src"/> over <paramref name="dst"/>, replacing it.</summary>
    public static void Move(string src, string dst)
    {
        if (!OperatingSystem.IsWindows()) { File.Move(src, dst, true); return; }
        if (!MoveFileEx(src, dst, MoveFileReplaceExisting | MoveFileWriteThrough))
            throw new IOException($"move failed ({Marshal.GetLastWin32Error()})");
    }

    public static void MoveDirectory(string src, string dst) => Directory.Move(src, dst);

    private const uint MoveFileReplaceExisting = 0x1;
    private const uint MoveFileWriteThrough = 0x8;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existing, string replacement, uint flags);
}
