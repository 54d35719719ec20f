using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Belrivel.Core;

namespace Belrivel.Passwords.UI;

/// <summary>Keeps a window that shows Vault content out of screenshots, screen recordings and screen sharing.</summary>
internal static class CaptureGuard
{
    // Windows 10 2004 and later: the window is left out of every capture.
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    /// <summary>
    /// Applies as soon as the window has its handle (before its first frame is drawn), or at once
    /// when it already has one.
    /// </summary>
    public static void Protect(Window w)
    {
        nint hwnd = new WindowInteropHelper(w).Handle;
        if (hwnd != nint.Zero) Apply(hwnd);
        else w.SourceInitialized += (_, _) => Apply(new WindowInteropHelper(w).Handle);
    }

    private static void Apply(nint hwnd)
    {
        if (!SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE))
            Log.Write("vault", "capture guard not applied: error " + Marshal.GetLastWin32Error());
    }
}
