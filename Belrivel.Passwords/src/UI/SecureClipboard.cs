using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Belrivel.Passwords.UI;

internal static class SecureClipboard
{
    public const int ClearAfterSeconds = 30;

    private static string? _value;
    private static DispatcherTimer? _timer;

    // Returns true only when the value is actually on the clipboard; only then is
    // the inactivity auto-clear armed. Callers report failure instead of claiming
    // a copy that never happened.
    public static bool Copy(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;

        var data = new DataObject();
        data.SetText(text, TextDataFormat.UnicodeText);
        // Each of these registered formats carries a four-byte zero value, which asks Windows
        // clipboard monitors, history and cloud sync to skip this entry.
        data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream([0, 0, 0, 0]));
        data.SetData("CanIncludeInClipboardHistory", new MemoryStream([0, 0, 0, 0]));
        data.SetData("CanUploadToCloudClipboard", new MemoryStream([0, 0, 0, 0]));

        // Another process holding the clipboard is transient; a short bounded retry
        // is worthwhile. If it stays busy the caller is told, not silently misled.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                // copy: true keeps the data on the clipboard after this process exits; a busy
                // clipboard throws ExternalException, which the loop retries.
                Clipboard.SetDataObject(data, copy: true);
                _value = text;
                _timer ??= CreateTimer();
                // Stopping before Start restarts the full thirty-second countdown on every copy,
                // even when an earlier one was pending.
                _timer.Stop();
                _timer.Interval = TimeSpan.FromSeconds(ClearAfterSeconds);
                _timer.Start();
                return true;
            }
            catch (ExternalException)
            {
                Thread.Sleep(25);
            }
        }
        Core.Log.Write("clipboard", "copy failed: clipboard busy");
        return false;
    }

    private static DispatcherTimer CreateTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ClearAfterSeconds) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ClearIfOurs();
        };
        return timer;
    }

    // The inactivity clear.
    public static void ClearIfOurs()
    {
        // The snapshot is compared with what is on the clipboard, so text the user copied later is
        // never wiped; only a match is cleared.
        var value = _value;
        if (value is null) return;

        // A Copy in flight may hold the clipboard at this instant; retry briefly.
        // If it never frees, reschedule rather than drop the credential on the
        // floor with no record and no further attempt.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                if (Clipboard.ContainsText() && Clipboard.GetText() == value)
                    Clipboard.Clear();
                // Cleared even when the clipboard held other text, so no later tick tries again.
                _value = null;
            }
            catch (ExternalException)
            {
                Thread.Sleep(25);
                continue;
            }
            return;
        }
        Core.Log.Write("clipboard", "clear failed: clipboard busy, retrying");
        if (_timer is not null)
        {
            _timer.Stop();
            // After four failed tries the same timer fires again in two seconds, and repeats until
            // the clear succeeds or the value is gone.
            _timer.Interval = TimeSpan.FromSeconds(2);
            _timer.Start();
        }
    }
}
