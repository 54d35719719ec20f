/*
 * Declares the Win32 structures and imports Boost calls, plus three wrappers that read memory,
 * idle time and power state. Each struct is sequential, so its field order must match the layout
 * Windows expects. Memory and IdleFor both set the struct's size field before the call. Memory
 * throws when the call fails, while IdleFor and OnBattery return a fallback value instead.
 */
using System.Runtime.InteropServices;

namespace Belrivel.Boost;

/// <summary>The few Windows calls Boost makes directly.</summary>
internal static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Must hold the struct's byte size before GlobalMemoryStatusEx runs; Memory sets it.
        /// </summary>
        public uint dwLength;
        /// <summary>
        /// Percentage of physical memory in use; MemoryBoost reports it as the before and after
        /// load.
        /// </summary>
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FILETIME
    {
        /// <summary>
        /// Low must come before High to match the Windows layout; Value joins them, so High 1 and
        /// Low 5 give 4294967301.
        /// </summary>
        public uint Low;
        public uint High;

        /// <summary>The 64-bit count of 100 ns intervals.</summary>
        public ulong Value => ((ulong)High << 32) | Low;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;     // tick count of the last input event
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus;           // 0 = battery, 1 = mains, 255 = unknown
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public uint BatteryLifeTime;
        public uint BatteryFullLifeTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SHQUERYRBINFO
    {
        public uint cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        /// <summary>
        /// Marshalled as a 4-byte BOOL. Windows sets it when the user declines a prompt, and
        /// Recycle reports that as Cancelled.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    /// <summary>
    /// SetLastError keeps the Windows error code so Memory can read it with GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS s);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>
    /// Takes a process handle; TrimAll passes Process.Handle and counts each true return as one
    /// trimmed app.
    /// </summary>
    [DllImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EmptyWorkingSet(nint process);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHQueryRecycleBin(string? rootPath, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHEmptyRecycleBin(nint hwnd, string? rootPath, uint flags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    /// <summary>Physical memory now.</summary>
    public static MEMORYSTATUSEX Memory()
    {
        var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // On failure this throws with the Windows error code rather than returning a struct of
        // zeros.
        if (!GlobalMemoryStatusEx(ref m))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        return m;
    }

    /// <summary>How long nobody has typed or moved the mouse, system-wide. A failed call reads as
    /// "just active", so idle-gated work does not start.</summary>
    public static TimeSpan IdleFor()
    {
        // Example of the wrap: if the tick count reads 1000 and the last input was at 4294966296,
        // the uint difference is 2000 ms.
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Unsigned subtraction stays right across the 49.7-day wrap of the tick count.
        return TimeSpan.FromMilliseconds((uint)Environment.TickCount - info.dwTime);
    }

    /// <summary>True only when Windows says the PC runs on battery; unknown counts as mains.</summary>
    public static bool OnBattery() => GetSystemPowerStatus(out var s) && s.ACLineStatus == 0;
}
