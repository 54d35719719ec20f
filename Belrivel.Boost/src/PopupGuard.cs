using System.Windows.Threading;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Boost;

/// <summary>
/// Pop-up blocking: keeps Windows notifications off for the apps the user blocked. Apps often turn
/// their notifications back on when they update; while the guard runs it notices and turns them off
/// again, and each time counts as a blocked pop-up. Every switch-off files a receipt whose undo puts
/// the app's earlier value back.
/// </summary>
internal static class PopupGuard
{
    private const string AppsKey = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";
    private static DispatcherTimer? _timer;

    public static bool Enabled
    {
        get { try { return Settings.Get("boost.popups", false); } catch { return false; } }
        set { try { Settings.Set("boost.popups", value); } catch (Exception e) { Log.Error("boost.popup.set", e); } }
    }

    /// <summary>Notification ids (key names under Notifications\Settings) of the apps kept quiet.</summary>
    public static IReadOnlyList<string> BlockedApps => Settings.Get<List<string>>("boost.popups.apps", []);

    /// <summary>How many times an app's notifications were turned off again.</summary>
    public static int BlockedCount => Settings.Get("boost.popups.count", 0);

    public static bool IsRunning => _timer is not null;

    /// <summary>Call on the UI thread: the check runs on a dispatcher timer, once now and then every minute.</summary>
    public static void Start()
    {
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _timer.Tick += (_, _) => Enforce();
        _timer.Start();
        Enforce();
    }

    public static void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    /// <summary>Adds an app to the blocked list or takes it off; a newly blocked app is quieted at once while the guard runs.</summary>
    public static void SetBlocked(string app, bool blocked)
    {
        var apps = BlockedApps.Where(a => !a.Equals(app, StringComparison.OrdinalIgnoreCase)).ToList();
        if (blocked) apps.Add(app);
        try { Settings.Set("boost.popups.apps", apps); }
        catch (Exception ex) { Log.Error("boost.popup.set", ex); }
        if (blocked && IsRunning) Enforce();
    }

    private static void Enforce()
    {
        if (!Enabled) return;
        int blocked = 0;
        foreach (var app in BlockedApps)
        {
            try
            {
                using var k = OpenNotificationAppKey(app, true);
                if (k is null || k.GetValue("Enabled") is 0) continue;
                // Null when the value has a shape undo cannot write back; the switch-off then has no undo.
                var prior = ToolboxJournal.DwordArg(k, "Enabled");
                k.SetValue("Enabled", 0, RegistryValueKind.DWord);
                blocked++;
                ToolboxJournal.Record(Journal.AreaPopups, "Notifications turned off for " + NameOf(app),
                    $@"HKCU\{AppsKey}\{app}, value Enabled = 0 (pop-up blocking). Undo puts the earlier value back.",
                    prior is null ? null : ToolboxJournal.UndoNotifications, prior is null ? null : [app, prior]);
            }
            catch (Exception ex) { Log.Write("boost.popup", app + ": " + ex.Message); }
        }
        if (blocked > 0)
        {
            try { Settings.Set("boost.popups.count", BlockedCount + blocked); }
            catch (Exception ex) { Log.Error("boost.popup", ex); }
        }
    }

    /// <summary>Apps Windows keeps notification settings for, and whether each may show notifications.</summary>
    public static List<(string Id, string Name, bool CanNotify)> NotificationApps()
    {
        var list = new List<(string, string, bool)>();
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(AppsKey);
            if (root is null) return list;
            foreach (var id in root.GetSubKeyNames())
            {
                // Windows' own system toasts (AutoPlay, Security and Maintenance...) are not apps.
                if (id.StartsWith("Windows.SystemToast.", StringComparison.OrdinalIgnoreCase)) continue;
                using var k = root.OpenSubKey(id);
                // No Enabled value means Windows' default, which is on.
                if (k is not null) list.Add((id, NameOf(id), k.GetValue("Enabled") is not 0));
            }
        }
        catch (Exception ex) { Log.Write("boost.popup", "list: " + ex.Message); }
        return list;
    }

    /// <summary>The app's own notification settings key, or null for a malformed id or an app with none.</summary>
    public static RegistryKey? OpenNotificationAppKey(string app, bool writable)
    {
        if (string.IsNullOrWhiteSpace(app) || app.Length > 255 || app.IndexOfAny(['\\', '\0']) >= 0) return null;
        return Registry.CurrentUser.OpenSubKey(AppsKey + "\\" + app, writable);
    }

    /// <summary>"Microsoft.WindowsStore_8wekyb3d8bbwe!App" gives "Windows Store".</summary>
    private static string NameOf(string id) => InstalledApps.Prettify(id.Split('!')[0].Split('_')[0]);
}
