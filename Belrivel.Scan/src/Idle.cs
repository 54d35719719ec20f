using System.Runtime.InteropServices;

namespace Belrivel.Scan;

// How long the user has gone without touching anything, system-wide.
//
// Cheap and side-effect free, so it is safe to poll.
public static class Idle
{
    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;     // tick count of the last input event
    }

    public static TimeSpan Since
    {
        get
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            // If the call fails the user is treated as just active, which keeps idle-gated work
            // from starting.
            if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
            // TickCount wraps every ~49.7 days, so the unsigned subtraction is
            // correct only because we treat the result as a short interval.
            var elapsedMs = (uint)Environment.TickCount - info.dwTime;
            return TimeSpan.FromMilliseconds(elapsedMs);
        }
    }
}
