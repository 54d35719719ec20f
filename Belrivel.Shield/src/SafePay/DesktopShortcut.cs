using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Belrivel.Shield.SafePay;

// Drops "Safe Pay" on the desktop. Windows has no API for this, so it goes
// through COM "IDispatch" calls, the same way a VBScript does. Typing the
// property names here looks odd, but that is literally how it works.
internal static class DesktopShortcut {
    /// <summary>
    /// Returns false instead of throwing when the shortcut cannot be made; the error is logged. The
    /// file name carries the TestSandbox label, so each label gets its own shortcut.
    /// </summary>
    public static bool Create(string exe) {
        object shell = null;
        try {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Safe Pay" + Core.TestSandbox.Label + ".lnk");

            // Both null-forgiving operators hide a null ProgID lookup; the resulting exception
            // lands in the catch below.
            shell = Activator.CreateInstance(
                Type.GetTypeFromProgID("WScript.Shell")!)!;

            dynamic sc = ((dynamic)shell).CreateShortcut(path);

            sc.TargetPath       = exe;
            sc.Arguments        = "--open safepay";
            sc.WorkingDirectory = Path.GetDirectoryName(exe);
            sc.IconLocation     = exe + ",0";
            sc.Description      = "Belrivel Safe Pay - open your bank in a sealed window";
            sc.Save();

            Core.Log.Write("safepay", "desktop shortcut created");
            return true;
        } catch (Exception exc) {
            Core.Log.Error("safepay.shortcut", exc);
            return false;
        } finally {
            // Releases the COM object even when a step above failed, since shell is set before any
            // shortcut call.
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }
}
