using System.IO;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.Shield.SafePay;

/// <summary>
/// Temporary session folders for Safe Pay's browser. Each window uses a unique folder
/// (s-*) under the app's safepay folder instead of the shared WebView2 profile, so no
/// extensions, cookies or saved data from other browsers or earlier sessions carry over.
/// </summary>
internal static class SafePaySession
{
    private static string Root => AppPaths.For("safepay");

    public static string NewSessionDir()
    {
        // Twelve hex characters of a fresh GUID keep the folder name short while leaving
        // collisions between sessions practically impossible, so each window gets its own empty
        // profile.
        string dir = Path.Combine(Root, "s-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Deletes the folder after WebView2 releases its files: retries for ~30 s and
    /// leaves it for the next start or the launch cleanup rather than failing anything.</summary>
    public static void DeleteLater(string dir)
    {
        _ = Task.Run(async () =>
        {
            // Thirty attempts one second apart bound the wait to roughly 30 s; every failure is
            // swallowed by TryDelete, so the loop never throws.
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                if (TryDelete(dir)) return;
            }
            Log.Write("safepay", "session folder left for the next start: " + dir);
        });
    }

    /// <summary>Removes session folders stranded by a crash or machine reset, skipping any
    /// created in the last two minutes or still locked by WebView2.</summary>
    public static void CleanLeftovers()
    {
        try
        {
            // The two-minute age check keeps a folder that was just created for a window still
            // starting up from being deleted under it.
            foreach (string d in Directory.GetDirectories(Root, "s-*"))
                if (Directory.GetCreationTimeUtc(d) < DateTime.UtcNow.AddMinutes(-2) && !InUse(d))
                    TryDelete(d);
        }
        catch (Exception ex) { Log.Write("safepay", "cleanup: " + ex.Message); }
    }

    private static bool InUse(string dir)
    {
        try
        {
            // Opening WebView2's lockfile with FileShare.None fails with an IOException while a
            // browser process holds it, which is how an open session is told apart.
            string lock_ = Path.Combine(dir, "EBWebView", "lockfile");
            if (!File.Exists(lock_)) return false;
            using var fs = new FileStream(lock_, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
        catch { return false; }
    }

    private static bool TryDelete(string dir)
    {
        // A folder that is already gone counts as deleted, so a second cleanup pass reports
        // success.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); return true; }
        catch { return false; }
    }
}
