/*
 * Code-behind for a settings page that copies stored preferences into its controls, writes each
 * one back when its control is clicked, and draws status cards for premium points, Windows changes
 * and self-updating. Load fills every control while _loading is set, so Theme_Checked does not
 * write the theme back during the fill. The constructor runs Load once, runs it again on each
 * Loaded event, and subscribes to Premium, SystemChanges and DirectUpdater events. It routes each
 * of those events through Dispatcher.BeginInvoke, so the redraw runs on the UI thread whichever
 * thread raised the event. The startup state is read asynchronously and drawn by RenderStartup
 * when it arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Belrivel.Core;
using Belrivel.Core.Theme;
using ThemeMode = Belrivel.Core.Theme.ThemeMode;
using Microsoft.Win32;

namespace Belrivel.App.Pages;

public partial class SettingsPage
{
    /// <summary>
    /// True only while Load copies values into controls. Theme_Checked returns early while it is
    /// set, so checking a radio button from code does not store the mode or send an analytics
    /// event.
    /// </summary>
    private bool _loading;

    public SettingsPage(BelrivelApp app)
    {
        InitializeComponent();
        Load();
        // Reading the stored values again on each Loaded event refreshes the page each time it is
        // shown again, such as after navigating back to it.
        Loaded += (_, _) => Load();
        // The card must redraw whenever Premium changes.
        Premium.Changed += (_, _) => Dispatcher.BeginInvoke(RenderPremium);
        SystemChanges.Changed += () => Dispatcher.BeginInvoke(RenderChanges);
        // This copy updates itself, so Settings shows how fresh it is.
        UpdatesCard.Visibility = Visibility.Visible;
        Belrivel.App.Direct.DirectUpdater.StatusChanged += (_, _) =>
            Dispatcher.BeginInvoke(RenderUpdates);
    }

    private void Load()
    {
        _loading = true;
        (ThemeManager.Mode switch
        {
            ThemeMode.Light => ThemeLight,
            ThemeMode.Dark => ThemeDark,
            _ => ThemeSystem,
        }).IsChecked = true;
        // The startup state is read without waiting and may be drawn after _loading is cleared.
        // This does no harm because StartWithWindows reacts to Click, which setting IsChecked from
        // code does not raise.
        _ = LoadStartupAsync();
        CloseToTray.IsChecked = Settings.Get("app.close_to_tray", true);
        NotifyOn.IsChecked = NotificationService.Enabled;
        QuietHours.IsChecked = NotificationService.QuietHoursOn;
        // Quiet hours only matter while notifications are on, so the box is greyed when they are
        // off. NotifyOn_Click keeps this in step.
        QuietHours.IsEnabled = NotificationService.Enabled;
        AnalyticsOn.IsChecked = Settings.Get("analytics.enabled", true);
        VersionText.Text =
            $"Belrivel for Windows {AppInfo.Version} by TorriMex. Data is kept on this PC in {AppPaths.Root}.";
        RenderPremium();
        RenderChanges();
        RenderUpdates();
        _loading = false;
    }

    /// <summary>What Belrivel has changed in Windows, with the way back out.</summary>
    private void RenderChanges()
    {
        var all = SystemChanges.All();
        var live = all.Count(c => !c.Undone);
        // undoable counts the changes that are still in place and have an undo task. Example: with
        // three changes, one undone and one of the remaining two holding an UndoTaskId, the text
        // reads "2 changes … are in place; 1 can be undone."
        var undoable = all.Count(c => !c.Undone && c.UndoTaskId != null);
        ChangesText.Text = live == 0
            ? "Belrivel has not changed any Windows settings that are still in place."
            : $"{live} change{(live == 1 ? "" : "s")} Belrivel made to Windows " +
              $"{(live == 1 ? "is" : "are")} in place; {undoable} can be undone.";
    }

    private void OpenChanges_Click(object sender, RoutedEventArgs e) =>
        Navigator.Go(MainWindow.ChangesId);

    /// <summary>
    /// How this copy gets updated and how fresh it is.
    /// </summary>
    private void RenderUpdates()
    {
        var checkedAt = Belrivel.App.Direct.DirectUpdater.LastChecked;
        UpdatesLine.Text =
            "Updates: automatic · Version " + AppInfo.Version +
            " · Last checked " + (checkedAt.HasValue ? MainWindow.Ago(checkedAt.Value) : "not yet");
        var result = Belrivel.App.Direct.DirectUpdater.LastResult;
        // For a copy that is not installed, this explanation replaces whatever the updater last
        // reported, so the result line is always shown for it.
        if (!Belrivel.App.Direct.DirectInstall.IsInstalledCopy)
            result = "This copy is not installed, so it does not update itself. " +
                "Run the downloaded file without --portable to install it.";
        UpdatesResult.Text = result;
        // A null or empty result hides the line instead of leaving a blank gap.
        UpdatesResult.Visibility = string.IsNullOrEmpty(result)
            ? Visibility.Collapsed : Visibility.Visible;
        // The Store copy updates through the Store instead.
        var store = Belrivel.App.Direct.DirectUpdater.StoreUrl;
        // Link_Click reads the URL back from Tag when the link is pressed.
        StoreLink.Tag = store;
        StoreLink.Visibility = store != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        CheckNow.IsEnabled = false;
        UpdatesResult.Text = "Checking...";
        UpdatesResult.Visibility = Visibility.Visible;
        try
        {
            // The app lifetime token ends the check at shutdown. Cancellation is swallowed, and
            // finally re-enables the button and redraws, which replaces "Checking..." with
            // LastResult.
            await Belrivel.App.Direct.DirectUpdater.CheckAsync(true, BelrivelApp.Current.Lifetime);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            CheckNow.IsEnabled = true;
            RenderUpdates();
        }
    }

    private void RestartNow_Click(object sender, RoutedEventArgs e)
    {
        RestartNow.IsEnabled = false;
        // A false return means the restart did not happen, so the button is enabled again. On
        // success it stays disabled.
        if (!Belrivel.App.Direct.DirectUpdater.RestartNow())
        {
            RestartNow.IsEnabled = true;
            UpdatesResult.Text =
                "Belrivel could not restart itself. Close it from the tray icon and open it again.";
            UpdatesResult.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The price when nothing is enforced, otherwise this device's points
    /// and the days of live protection they leave.
    /// </summary>
    private void RenderPremium()
    {
        // Without enforcement the card switches to its free wording and relabels the button. The
        // early return skips the points text.
        if (!Premium.Enforce)
        {
            // Nothing to buy and no account: live protection is always on.
            PremiumTitle.Text = "Price";
            PremiumText.Text = "Belrivel PC Security is free: live protection is always on. " +
                "No account, no payment, no ads.";
            OpenPremiumButton.Content = "Share Belrivel PC with a friend";
            return;
        }
        // Three cases are chosen in order: not joined yet, paused at zero points, or running. In
        // the running case N0 groups thousands by culture, so a balance of 1250 shows as "1,250
        // points" under an English culture.
        PremiumText.Text = !Premium.IsJoined
            ? "Starting your free month (300 points)..."
            : Premium.IsPaused
                ? "Live protection is paused: 0 points. ₹49 adds a month, or invite a friend for +100 points each."
                : $"{Premium.Balance:N0} points - {Premium.DaysLeft} days of live protection left. Separate from Belrivel on your phone.";
    }

    private void OpenPremium_Click(object sender, RoutedEventArgs e) =>
        Navigator.Go("premium");

    private void Theme_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Dark is tested before Light, and System is the fallback when neither is checked.
        ThemeManager.Mode = ThemeDark.IsChecked == true ? ThemeMode.Dark
            : ThemeLight.IsChecked == true ? ThemeMode.Light : ThemeMode.System;
        Analytics.Event("theme", new Dictionary<string, object> { ["mode"] = ThemeManager.Mode.ToString() });
    }

    private async System.Threading.Tasks.Task LoadStartupAsync() =>
        RenderStartup(await StartupRegistration.GetStateAsync());

    private async void StartWithWindows_Click(object sender, RoutedEventArgs e)
    {
        // The wanted value is read before the await, because the box is redrawn from the returned
        // state afterwards.
        var turnOn = StartWithWindows.IsChecked == true;
        // Greying the box during the await stops a second click from starting another change.
        StartWithWindows.IsEnabled = false;
        var state = await StartupRegistration.SetAsync(turnOn);
        StartWithWindows.IsEnabled = true;
        // Drawing from the returned state makes the box snap back if Windows did not accept the
        // change.
        RenderStartup(state);
    }

    private void RenderStartup(StartupState state)
    {
        // The box is ticked for both ways the app can be on: turned on here or forced on by
        // policy.
        StartWithWindows.IsChecked = state is StartupState.On or StartupState.EnabledByPolicy;
        // The states only Windows or a policy can change are greyed, so nobody
        // thinks they can fix them here; the note below the row says why.
        StartWithWindows.IsEnabled =
            state is not (StartupState.DisabledByUser or StartupState.DisabledByPolicy or StartupState.EnabledByPolicy);
        string? note = state switch
        {
            StartupState.DisabledByUser =>
                "Turned off in Windows (Settings > Apps > Startup, or Task Manager). " +
                "Only Windows can turn it back on: switch Belrivel PC Security on there.",
            StartupState.DisabledByPolicy =>
                "Your organisation's policy does not allow apps to start when you sign in on this PC.",
            StartupState.EnabledByPolicy =>
                "Your organisation's policy starts Belrivel when you sign in. It cannot be turned off here.",
            StartupState.Unavailable =>
                "Windows did not say whether Belrivel starts when you sign in. Check Settings > Apps > Startup.",
            _ => null,
        };
        StartupNote.Text = note ?? "";
        StartupNotePanel.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
        // The link to the Windows settings shows only for the two states the user can act on or
        // check there.
        StartupSettingsLink.Visibility =
            state is StartupState.DisabledByUser or StartupState.Unavailable
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseToTray_Click(object sender, RoutedEventArgs e)
        => Settings.Set("app.close_to_tray", CloseToTray.IsChecked == true);

    private void NotifyOn_Click(object sender, RoutedEventArgs e)
    {
        NotificationService.Enabled = NotifyOn.IsChecked == true;
        QuietHours.IsEnabled = NotificationService.Enabled;
    }

    private void QuietHours_Click(object sender, RoutedEventArgs e)
        => NotificationService.QuietHoursOn = QuietHours.IsChecked == true;

    private void AnalyticsOn_Click(object sender, RoutedEventArgs e)
    {
        var on = AnalyticsOn.IsChecked == true;
        // Turning analytics off is recorded as an event before the setting is stored. Turning it
        // on sends nothing.
        if (!on) Analytics.Event("analytics_off");
        Settings.Set("analytics.enabled", on);
    }

    private void Link_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons with a string Tag open anything. Any other sender is ignored.
        if (sender is System.Windows.Controls.Button { Tag: string url }) Open(url);
    }

    private void Logs_Click(object sender, RoutedEventArgs e) => Open(AppPaths.Logs);

    private static void Open(string target)
    {
        // UseShellExecute hands the target to the shell, so a URL opens in the default browser and
        // a folder path opens as a folder. Any failure is logged instead of thrown.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("open", ex); }
    }
}
