using System.Runtime.InteropServices;

namespace Belrivel.Boost;

internal static class SystemStatus
{
    public sealed record Snapshot(
        int RamPercent,
        long RamUsed,
        long RamTotal,
        int CpuPercent,
        long DiskFree,
        long DiskTotal,
        string DiskName);

    private static readonly object Gate = new();
    /// <summary>
    /// Totals from the previous reading; _lastTotal of 0 marks that there has been none yet.
    /// </summary>
    private static ulong _lastIdle;
    private static ulong _lastTotal;
    private static int _lastCpu;

    /// <summary>Only the load, for the widget that shows the number on its own.</summary>
    public static int RamPercent => (int)Native.Memory().dwMemoryLoad;

    /// <summary>Memory in use, the total, and how full it is, in that order.</summary>
    public static (long used, long total, int percent) Ram()
    {
        var m = Native.Memory();
        return ((long)(m.ullTotalPhys - m.ullAvailPhys), (long)m.ullTotalPhys, (int)m.dwMemoryLoad);
    }

    /// <summary>
    /// How busy the processor has been since the last time this was asked.
    /// CPU load is a difference between two readings, so the first reading after a gap
    /// covers the whole gap, and the number only means something once there are two.
    /// </summary>
    public static int CpuPercent()
    {
        // The lock keeps a reading and its saved totals together when callers overlap.
        lock (Gate)
        {
            // If Windows cannot give times, the last known figure is shown rather than zero.
            if (!Native.GetSystemTimes(out Native.FILETIME idleTime, out Native.FILETIME kernelTime, out Native.FILETIME userTime))
                return _lastCpu;

            // Kernel time already includes idle time, so busy is total minus idle. Example: 1000
            // elapsed, 250 idle, 75%.
            ulong total = kernelTime.Value + userTime.Value;
            ulong idle = idleTime.Value - _lastIdle;
            ulong elapsed = total - _lastTotal;

            bool first = _lastTotal == 0;
            _lastIdle = idleTime.Value;
            _lastTotal = total;

            // The first call only seeds the totals and returns 0.
            if (first || elapsed == 0) return _lastCpu;

            _lastCpu = (int)Math.Round(100.0 * (elapsed - idle) / elapsed);
            return _lastCpu = Math.Clamp(_lastCpu, 0, 100);
        }
    }

    /// <summary>Windows is what people mean by "the disk", so it is the one they see.</summary>
    public static string SystemDrive =>
        Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";

    public static (long free, long total) Disk(string? root = null)
    {
        try
        {
            var d = new DriveInfo(root ?? SystemDrive);
            return (d.AvailableFreeSpace, d.TotalSize);
        }
        catch
        {
            // A missing or unready drive shows as zero of zero rather than failing the snapshot.
            return (0, 0);
        }
    }

    public static Snapshot Take()
    {
        var (used, total, percent) = Ram();
        var (free, totalDisk) = Disk();
        // The trailing backslash is dropped so the label reads "C:".
        return new Snapshot(percent, used, total, CpuPercent(), free, totalDisk, SystemDrive.TrimEnd('\\'));
    }
}
