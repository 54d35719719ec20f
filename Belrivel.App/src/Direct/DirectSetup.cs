using System.Diagnostics;
using System.Windows;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.App.Direct;

/// <summary>
/// What a start of the Direct copy has to do before the app itself: uninstall, a rollback, a staged
/// update putting itself in place, an open update trial, or the first run of a downloaded copy
/// (install, unless --portable). Returns the exit code of a start that ends here, or null to go on.
/// </summary>
public static class DirectSetup
{
    public static int? Run(string[] args)
    {
        bool Has(string a) => args.Any(x => string.Equals(x, a, StringComparison.OrdinalIgnoreCase));
        bool background = Has("--background");

        if (Has("--uninstall")) return Uninstall();

        int rollback = Array.FindIndex(args, a => string.Equals(a, "--rollback", StringComparison.OrdinalIgnoreCase));
        if (rollback >= 0)
        {
            if (rollback + 1 >= args.Length || !int.TryParse(args[rollback + 1], out var pid)) return 2;
            WaitForExit(pid);
            bool ok = DirectInstall.RollBackToPrevious(out var error);
            if (!ok) Log.Write("update", "rollback failed: " + error);
            else DirectInstall.LaunchInstalled(background ? "--background" : "");
            return ok ? 0 : 1;
        }

        var self = DirectInstall.SelfPath;
        if (self != null && string.Equals(Path.GetFullPath(self), Path.GetFullPath(DirectInstall.StagedExe), StringComparison.OrdinalIgnoreCase))
        {
            DirectInstall.StopRunningCopies(TimeSpan.FromSeconds(10));
            bool ok = DirectInstall.ApplyStagedSelf(out var error);
            // Dropped on failure, so the installed copy does not start it again at once.
            if (!ok) { Log.Write("update", "staged update not applied: " + error); DirectInstall.DiscardStaged(error); }
            DirectInstall.LaunchInstalled(background ? "--background" : "");
            return ok ? 0 : 1;
        }

        if (DirectInstall.IsInstalledCopy)
        {
            var dir = DirectInstall.InstallDir;
            var marker = UpdateTrial.Read(dir);
            switch (UpdateTrial.Decide(marker, DirectInstall.SelfVersion, File.Exists(UpdateTrial.PrevPath(dir))))
            {
                case UpdateTrial.Decision.Count: UpdateTrial.CountStart(dir, marker!); break;
                case UpdateTrial.Decision.Clear: UpdateTrial.Clear(dir, "the trial does not fit this version"); break;
                case UpdateTrial.Decision.RollBack:
                    if (DirectInstall.LaunchRollback(background)) return 0;
                    break;
            }
            // A verified update waiting beside this copy takes over at this start; a second start
            // while Belrivel runs only wakes the running copy.
            if (DirectInstall.PendingStaged != null && DirectInstall.StagedHashMatches() && !DirectInstall.AnotherInstalledCopyRunning()
                && DirectInstall.Launch(DirectInstall.StagedExe, background ? ["--background"] : [], "start the update"))
                return 0;
            return null;
        }

        if (Has("--portable")) return null;

        // A downloaded copy: install it, unless the same or a newer version is installed already.
        if (DirectInstall.InstalledVersion is not { } installed || DirectInstall.Norm(installed) < DirectInstall.SelfVersion)
        {
            try { DirectInstall.Install(startWithWindows: true); }
            catch (Exception ex)
            {
                Log.Error("setup", ex);
                ShowError("Belrivel could not be installed: " + ex.Message);
                return 1;
            }
        }
        DirectInstall.LaunchInstalled(string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)));
        return 0;
    }

    private static void WaitForExit(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            p.WaitForExit(30000);
        }
        catch (ArgumentException) { }   // already gone
    }

    // The windows live in methods of their own, so the argument handling above runs without WPF.
    private static int Uninstall()
    {
        // The window's styles come from the theme, which needs the application first.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        ThemeManager.Init();
        return app.Run(new UninstallWindow());
    }

    private static void ShowError(string text) =>
        MessageBox.Show(text, DirectInstall.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
}
