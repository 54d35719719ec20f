/*
 * Turns raw byte counts, timestamps, counts, durations and long paths into short readable text.
 * Each method stands alone and shares no state.
 */
using System.IO;

namespace Belrivel.Boost;

internal static class Fmt
{
    public static string Bytes(long b)
    {
        if (b < 0) b = 0;
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = b; int i = 0;
        // Divides by 1024 until under 1024 or at TB, so 1536 becomes 1.5 KB.
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        if (i == 0) return $"{b} B";
        // Larger values show fewer decimals: 150.4 shows as 150, 15.43 as 15.4.
        return v >= 100 ? $"{v:0} {u[i]}" : v >= 10 ? $"{v:0.#} {u[i]}" : $"{v:0.##} {u[i]}";
    }

    public static string Ago(DateTime t)
    {
        // Compares with local now, so a future t gives a negative span and "just now".
        TimeSpan d = DateTime.Now - t;
        if (d.TotalMinutes < 1) return "just now";
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} min ago";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours} h ago";
        if (d.TotalDays < 2) return "yesterday";
        if (d.TotalDays < 60) return $"{(int)d.TotalDays} days ago";
        return t.ToString("d MMM yyyy");
    }

    public static string Plural(int n, string one, string? many = null)
        => $"{n:N0} {(n == 1 ? one : many ?? one + "s")}";

    public static string Duration(TimeSpan t)
    {
        if (t.TotalSeconds < 1) return "under a second";
        if (t.TotalSeconds < 60) return $"{t.TotalSeconds:0.#} s";
        return $"{(int)t.TotalMinutes} min {t.Seconds} s";
    }

    public static string ShortPath(string path, int max = 70)
    {
        if (path.Length <= max) return path;
        string file = Path.GetFileName(path);
        string root = Path.GetPathRoot(path) ?? "";
        // The 5 reserves room for the ellipsis and separators.
        int keep = max - file.Length - root.Length - 5;
        if (keep < 8) return root + "…\\" + file;
        string dir = Path.GetDirectoryName(path) ?? "";
        // Keeps the directory's last keep characters without cutting into the root.
        return root + "…" + dir[Math.Max(root.Length, dir.Length - keep)..] + "\\" + file;
    }
}
