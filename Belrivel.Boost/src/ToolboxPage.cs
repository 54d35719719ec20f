/*
 * Builds a page of cards for Windows repair, network, update, gaming, quick-tool and privacy
 * actions, and wires each button to a Toolbox, WindowsUpdates or GameMode call. Most one-shot
 * fixes go through ActionRow, which asks for confirmation, locks its button while the awaited
 * action runs, and colours a status line by the returned flag. The Windows Update card keeps its
 * state in fields. CheckUpdatesAsync fills _pending and redraws the list, and InstallUpdatesAsync
 * installs the installable part of _pending and then reloads the status line that the Loaded
 * handler first fills. UpdateCard must run in the constructor before any of these methods, because
 * they use the controls it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Belrivel.Core;

// The Toolbox: every common Windows fix in one place, with one-line explanations.
// Each action states whether it changes the PC, asks what a click will do,
// and says in one line when it is done, in plain language.
namespace Belrivel.Boost;

internal sealed class ToolboxPage : UserControl
{
    /// <summary>
    /// _root is the page's content panel, and the constructor adds the cards to it in the order
    /// they appear, top to bottom.
    /// </summary>
    private readonly StackPanel _root;

    /// <summary>
    /// The _wu controls start as null! and are assigned by UpdateCard while the constructor runs,
    /// so the update methods can use them once construction has finished.
    /// </summary>
    private TextBlock _wuStatus = null!;
    /// <summary>
    /// Set when the first Loaded event starts the status load. WPF raises Loaded again each time
    /// the page re-enters the visual tree, and this flag keeps those later events from reloading.
    /// </summary>
    private bool _wuLoaded;
    private StackPanel _wuList = null!;
    private TextBlock _wuResult = null!;
    private Button _wuInstall = null!;
    private Button _wuCheck = null!;
    /// <summary>
    /// Holds the last search result. It starts empty so Install has nothing to act on before a
    /// check; each check replaces it, and a successful install clears it.
    /// </summary>
    private IReadOnlyList<PendingUpdate> _pending = [];

    public ToolboxPage()
    {
        _root = Ui.PageRoot(this);
        _root.Children.Add(Ui.Text("Toolbox", "Belrivel.PageTitle"));
        _root.Children.Add(Ui.Margin(
            Ui.Text("Quick fixes for Windows and shortcuts to built-in tools.", "Belrivel.PageSubtitle"),
            0, 2, 0, 10));

        _root.Children.Add(RepairCard());
        _root.Children.Add(ComponentCard());
        _root.Children.Add(NetworkCard());
        _root.Children.Add(UpdateCard());
        _root.Children.Add(GameCard());
        _root.Children.Add(QuickToolsCard());
        _root.Children.Add(PrivacyCard());

        var scanRow = new WrapPanel { Margin = new Thickness(2, 2, 0, 4) };
        scanRow.Children.Add(Ui.Margin(Ui.Text("Looking for virus scanning?", "Belrivel.Muted"), 0, 0, 6, 0));
        scanRow.Children.Add(Ui.Link("Scan for Threats", () => Navigator.Go("scan")));
        _root.Children.Add(scanRow);

        // Load the Windows Update status once, after the page has rendered.
        Loaded += async (_, _) =>
        {
            // The flag is set before the await, so a second Loaded raised while the first load is
            // still running returns here instead of starting another load.
            if (_wuLoaded) return;
            _wuLoaded = true;
            await LoadUpdateStatusAsync();
        };
    }

    // --- Shared pieces ---

    // One action: title, explanation, status line and a button. The status line
    // turns green on success and red on failure, so every click gives feedback.
    private FrameworkElement ActionRow(string title, string explain, string buttonText,
        string buttonStyle, Func<bool> confirm, Func<Task<(bool ok, string message)>> action,
        Action<bool>? after = null)
    {
        // The status line starts hidden and becomes visible only when SetStatus is first called
        // for this row.
        var status = Ui.Text("", "Belrivel.Muted");
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 4, 0, 0);
        status.Visibility = Visibility.Collapsed;

        var text = Ui.Text(explain, "Belrivel.Muted");
        text.TextWrapping = TextWrapping.Wrap;
        var info = Ui.Stack(Ui.Text(title, "Belrivel.CardTitle"), text, status);

        // btn is declared first and assigned afterwards so that the click handler can refer to the
        // button it belongs to.
        Button? btn = null;
        btn = Ui.Small(buttonText, buttonStyle, async () =>
        {
            // A declined confirmation returns before anything changes, leaving the button and the
            // status line untouched.
            if (!confirm()) return;
            // Disabling the button for the whole await stops a second click from starting the same
            // action twice.
            btn!.IsEnabled = false;
            var old = btn.Content;
            btn.Content = "Working…";
            SetStatus(status, null, "Working…");
            try
            {
                var (ok, message) = await action();
                SetStatus(status, ok, message);
                // after runs only when the action returns normally, and it receives the action's
                // ok flag. A thrown exception skips it, so follow-up controls such as the restart
                // panel stay hidden.
                after?.Invoke(ok);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and shown as a failure status instead of leaving the row
                // stuck on "Working…".
                Log.Error("boost.toolbox.ui", ex);
                SetStatus(status, false, "Something went wrong: " + ex.Message);
            }
            finally
            {
                // finally restores the original caption and re-enables the button whether the
                // action succeeded, failed or threw.
                btn.Content = old;
                btn.IsEnabled = true;
            }
        });
        btn.Margin = new Thickness(0);
        return Ui.Row(info, btn);
    }

    /// <summary>
    /// Maps null to the muted colour for in-progress text, true to the success colour and false to
    /// the failure colour. A resource reference is used so the colour follows the theme resource if
    /// it changes.
    /// </summary>
    private static void SetStatus(TextBlock status, bool? ok, string msg)
    {
        status.Text = msg;
        status.Visibility = Visibility.Visible;
        status.SetResourceReference(TextBlock.ForegroundProperty,
            ok == null ? "Belrivel.TextMuted" : ok == true ? "Belrivel.Safe" : "Belrivel.Danger");
    }

    // Wraps action rows inside a card with dividers between them.
    private static StackPanel CardBody(string label)
    {
        var body = new StackPanel();
        body.Children.Add(Ui.Margin(Ui.SectionLabel(label), 0, 0, 0, 6));
        return body;
    }

    /// <summary>
    /// The first child of every body is the section label from CardBody, so a divider appears only
    /// from the second row on. Adding the first row sees a count of 1 and gets no divider; adding
    /// the second sees 2 and gets one.
    /// </summary>
    private static void AddWithDivider(StackPanel body, FrameworkElement row)
    {
        if (body.Children.Count > 1)
            body.Children.Add(Ui.Margin(Ui.Divider(), 0, 10, 0, 10));
        body.Children.Add(row);
    }

    // --- Cards ---

    private Border RepairCard()
    {
        var body = CardBody("Repair");
        AddWithDivider(body, ActionRow(
            "Restart File Explorer",
            "Fixes a frozen desktop, taskbar or Start menu. Open folder windows will close.",
            "Restart", "Belrivel.SecondaryButton",
            () => Ui.Confirm(this, "Restart File Explorer",
                "Your taskbar and open folder windows will close and come back in a few seconds.\n\nContinue?"),
            Toolbox.RestartExplorerAsync));
        AddWithDivider(body, ActionRow(
            "Repair taskbar",
            "Fixes missing or wrong icons on the taskbar and desktop by resetting the icon cache.",
            "Repair", "Belrivel.SecondaryButton",
            () => Ui.ConfirmChange(this, "Repair taskbar",
                "Belrivel restarts File Explorer (your taskbar and open folder windows close and come back) and deletes the icon cache files IconCache.db and iconcache_*.db in %LOCALAPPDATA%\\Microsoft\\Windows\\Explorer. Files in use are skipped.",
                "This cannot be undone. It is harmless: Windows rebuilds the icon cache by itself."),
            Toolbox.RepairTaskbarAsync));
        return Ui.Card(body);
    }

    private Border ComponentCard()
    {
        var body = CardBody("Windows system files");
        var row = ActionRow(
            "Clean up old Windows components",
            "Removes older copies of Windows parts that updates replaced. Usually frees a few hundred MB to a few GB. Takes 10 to 30 minutes, sometimes longer, and needs admin permission.",
            "Clean up", "Belrivel.SecondaryButton",
            () => Ui.ConfirmChange(this, "Clean up old Windows components",
                "Windows will remove older versions of system components that updates replaced (the component store in WinSxS, Dism /Online /Cleanup-Image /StartComponentCleanup).\n\n"
              + "- Time: usually 10 to 30 minutes, sometimes over an hour on a PC that never ran it. You can keep using your PC.\n"
              + "  Belrivel stops it if it runs longer than 2 hours.\n"
              + "- Space: usually a few hundred MB to a few GB. Belrivel tells you how much when it finishes.",
                "This cannot be undone. Updates installed before the cleanup can no longer be uninstalled.",
                heavy: true),
            Toolbox.ComponentCleanupAsync);

        // A taller button with a clear accessible name for this long-running action.
        if (FindButton(row) is { } b)
        {
            b.MinHeight = 44;
            AutomationProperties.SetName(b, "Clean up old Windows components");
        }

        AddWithDivider(body, row);
        return Ui.Card(body);
    }

    private static Button? FindButton(FrameworkElement row)
        => (row as Grid)?.Children.OfType<Button>().FirstOrDefault();

    private Border NetworkCard()
    {
        var body = CardBody("Network");

        AddWithDivider(body, ActionRow(
            "Flush DNS",
            "Fixes websites that won't load or show an old page. Safe; Windows may ask for admin permission.",
            "Flush", "Belrivel.SecondaryButton",
            () => Ui.ConfirmChange(this, "Flush DNS",
                "Belrivel clears Windows' DNS cache: the list of website addresses Windows has already looked up (ipconfig /flushdns). Websites are looked up fresh the next time you open them. Nothing else changes.\n\nOn some Windows versions this needs administrator approval; then Windows asks for it.",
                "This cannot be undone. It is harmless: Windows fills the cache again as you browse."),
            Toolbox.FlushDnsAsync));
        AddWithDivider(body, ActionRow(
            "Renew IP address",
            "Asks your router for a fresh address. Helps when you're connected but nothing loads.",
            "Renew", "Belrivel.SecondaryButton",
            () => Ui.ConfirmChange(this, "Renew IP address",
                "Every network adapter gives back its IP address and asks the router for a new one (ipconfig /release, /renew). Your internet connection drops for a few seconds.\n\nIf Windows needs administrator approval for this, it asks for it.",
                "This cannot be undone. The router decides the new address."),
            Toolbox.RenewIpAsync));

        // After a network reset Windows needs a restart. The button stays hidden
        // until the reset succeeds, and restarting always asks first.
        var restartPanel = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        // This status line belongs to the restart buttons and is separate from the status line
        // inside the reset row.
        var restartStatus = Ui.Text("", "Belrivel.Muted");
        restartStatus.TextWrapping = TextWrapping.Wrap;
        restartStatus.Margin = new Thickness(0, 6, 0, 0);
        restartStatus.Visibility = Visibility.Collapsed;
        // cancelRestart is declared before restartBtn because the restart handler shows it. It is
        // assigned below, before either button can be clicked.
        Button cancelRestart = null!;
        var restartBtn = Ui.Small("Restart now", "Belrivel.PrimaryButton", async () =>
        {
            if (!Ui.Confirm(this, "Restart now", "Your PC will restart in 30 seconds. Save your work first.\n\nRestart now?")) return;
            var (ok, message) = await Toolbox.ScheduleRestartAsync();
            SetStatus(restartStatus, ok, message);
            // Cancel appears only after a restart was scheduled successfully, and it is hidden
            // again only after a successful cancel, so a failed cancel leaves it available.
            if (ok) cancelRestart.Visibility = Visibility.Visible;
        });
        cancelRestart = Ui.Small("Cancel restart", "Belrivel.SecondaryButton", async () =>
        {
            var (ok, message) = await Toolbox.CancelRestartAsync();
            SetStatus(restartStatus, ok, message);
            if (ok) cancelRestart.Visibility = Visibility.Collapsed;
        });
        cancelRestart.Visibility = Visibility.Collapsed;
        restartPanel.Children.Add(restartBtn);
        restartPanel.Children.Add(cancelRestart);

        AddWithDivider(body, Ui.Stack(ActionRow(
            "Reset network",
            "Last resort when nothing else fixes the internet. Needs admin and a restart afterwards.",
            "Reset", "Belrivel.DangerButton",
            () => Ui.ConfirmChange(this, "Reset network",
                "This resets the Winsock catalog and the TCP/IP settings of every network adapter to Windows defaults (netsh winsock reset, netsh int ip reset). VPN and proxy apps may need to be set up again, and you will need to restart your PC.",
                "This cannot be undone.", heavy: true),
            Toolbox.ResetNetworkAsync, ok =>
            {
                // The restart panel is revealed only when the reset reports success. A failed or
                // thrown reset leaves it hidden.
                if (ok) restartPanel.Visibility = Visibility.Visible;
            }), restartPanel, restartStatus));

        var helpRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        helpRow.Children.Add(Ui.Margin(Ui.Text("Still stuck?", "Belrivel.Muted"), 0, 0, 6, 0));
        helpRow.Children.Add(Ui.Link("Open the network troubleshooter", Toolbox.OpenNetworkTroubleshooter));
        body.Children.Add(helpRow);

        return Ui.Card(body);
    }

    private Border UpdateCard()
    {
        var body = CardBody("Windows Update");

        // This placeholder stays until LoadUpdateStatusAsync replaces it after the page has
        // loaded.
        _wuStatus = Ui.Text("Checking update status…", "Belrivel.Body");
        _wuStatus.TextWrapping = TextWrapping.Wrap;

        _wuList = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        _wuResult = Ui.Text("", "Belrivel.Muted");
        _wuResult.TextWrapping = TextWrapping.Wrap;
        _wuResult.Margin = new Thickness(0, 6, 0, 0);
        _wuResult.Visibility = Visibility.Collapsed;

        // Install stays hidden until a check finds at least one installable update.
        _wuInstall = Ui.Small("Install updates", "Belrivel.PrimaryButton", InstallUpdatesAsync);
        _wuInstall.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(_wuInstall, "Install the pending Windows updates");
        _wuCheck = Ui.Small("Check for updates", "Belrivel.PrimaryButton", CheckUpdatesAsync);
        AutomationProperties.SetName(_wuCheck, "Check for Windows updates here");

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(_wuCheck);
        actions.Children.Add(_wuInstall);
        actions.Children.Add(Ui.Small("Open Windows Update", "Belrivel.SecondaryButton", Toolbox.OpenWindowsUpdate));
        actions.Children.Add(Ui.Small("Update history", "Belrivel.SecondaryButton", Toolbox.OpenUpdateHistory));

        var secRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        secRow.Children.Add(Ui.Margin(Ui.Text("Security check also tells you when Windows is out of date.", "Belrivel.Muted"), 0, 0, 6, 0));
        secRow.Children.Add(Ui.Link("Open Security check", () => Navigator.Go("security")));

        body.Children.Add(_wuStatus);
        body.Children.Add(_wuList);
        body.Children.Add(_wuResult);
        body.Children.Add(actions);
        body.Children.Add(secRow);

        return Ui.Card(body);
    }

    /// <summary>
    /// Routes update results to the shared result line below the list.
    /// </summary>
    private void WuResult(bool? ok, string msg) => SetStatus(_wuResult, ok, msg);

    private async Task CheckUpdatesAsync()
    {
        // Hiding the install button during the search keeps it from acting on the previous result
        // while _pending is about to be replaced.
        _wuCheck.IsEnabled = false;
        _wuInstall.Visibility = Visibility.Collapsed;
        WuResult(null, "Asking Windows Update… this can take a minute or two.");

        try
        {
            var (ok, message, updates) = await WindowsUpdates.SearchAsync();
            // _pending takes whatever list the search returns, even when ok is false, and
            // RenderPending draws that list.
            _pending = updates;
            RenderPending();
            WuResult(ok, message);
            // The install button needs both a successful search and at least one update that
            // WindowsUpdates.Installable accepts. A successful search that finds only optional
            // updates lists them but offers no install.
            _wuInstall.Visibility = ok && updates.Any(WindowsUpdates.Installable)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.wu", ex);
            WuResult(false, "Could not check for updates: " + ex.Message);
        }
        finally
        {
            // Check is re-enabled whether the search succeeded, failed or threw.
            _wuCheck.IsEnabled = true;
        }
    }

    private void RenderPending()
    {
        _wuList.Children.Clear();
        // An empty _pending collapses the list entirely, which is how the list disappears after a
        // successful install.
        _wuList.Visibility = _pending.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Installable updates sort first with key 0 and the rest follow with key 1. Within each
        // group, updates are ordered by title, ignoring case in the current culture.
        foreach (var u in _pending.OrderBy(u => WindowsUpdates.Installable(u) ? 0 : 1).ThenBy(u => u.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var title = Ui.Line(u.Title, "Belrivel.Body");
            title.ToolTip = u.Title;
            // Metadata parts are added only when present and are joined with a middle dot. An
            // update with a KB id, no severity, a size and no download therefore shows only the KB
            // id and the formatted size.
            var meta = new List<string>();
            if (u.Kb.Length > 0) meta.Add(u.Kb);
            if (u.Severity.Length > 0) meta.Add(u.Severity);
            if (u.MaxBytes > 0) meta.Add(Fmt.Bytes(u.MaxBytes));
            if (u.Downloaded) meta.Add("downloaded");
            // For an update that cannot be installed here, the reason is chosen in order: feature
            // upgrade first, then optional, otherwise needs input. An update flagged as both
            // upgrade and optional reads as a feature update.
            if (!WindowsUpdates.Installable(u))
                meta.Add(u.Upgrade
                    ? "feature update: install in Windows Settings"
                    : u.Optional ? "optional: install in Windows Settings"
                                 : "needs your input: install in Windows Settings");

            var detail = Ui.Line(string.Join(" · ", meta), "Belrivel.Muted");
            detail.FontSize = 11.5;

            // The chip follows the same Installable test as the sort, so every "Ready" row sits
            // above every "Optional" row.
            var chip = WindowsUpdates.Installable(u)
                ? Ui.Chip("Ready", Severity.Info, collapseWhenEmpty: true)
                : Ui.Chip("Optional", Severity.Suspicious, collapseWhenEmpty: true);

            var row = Ui.Row(Ui.Stack(title, detail), chip);
            row.Margin = new Thickness(0, 3, 0, 3);
            _wuList.Children.Add(row);
        }
    }

    private async Task InstallUpdatesAsync()
    {
        // Only installable updates are sent, so optional and feature updates in _pending stay out
        // of the batch. An empty batch returns without asking anything.
        var batch = _pending.Where(WindowsUpdates.Installable).ToList();
        if (batch.Count == 0) return;

        // size is the sum of MaxBytes across the batch. When that sum is 0, the confirmation
        // leaves out the "up to" size.
        var size = batch.Sum(u => u.MaxBytes);
        // At most ten names are listed. With 13 updates, the dialog shows the first ten names and
        // a line saying 3 more.
        var names = batch.Select(u => "  " + (u.Kb.Length > 0 ? u.Kb + ": " : "") + u.Title).Take(10).ToList();
        if (batch.Count > 10) names.Add($"  ... and {batch.Count - 10} more");

        if (!Ui.ConfirmChange(this, "Install updates",
            "Windows will download and install " + Fmt.Plural(batch.Count, "update")
            + (size > 0 ? " (up to " + Fmt.Bytes(size) + ")" : "") + ":\n" + string.Join("\n", names)
            + "\n\n- By continuing you accept the Microsoft licence terms (EULA) of these updates. Belrivel accepts them for you when the install starts, as Windows Update does."
            + "\n- It can take from a few minutes to an hour (Belrivel stops it after 3 hours). You can keep using your PC."
            + "\n- Optional and feature updates are left for Windows Settings."
            + "\n- Some updates need a restart to finish; Belrivel tells you.",
            "Belrivel cannot undo an installed update. To remove one later, use Windows Settings > Windows Update > Update history > Uninstall updates.",
            heavy: true))
            return;

        // Both buttons are disabled so that a new check cannot replace _pending while this batch
        // installs.
        _wuInstall.IsEnabled = false;
        _wuCheck.IsEnabled = false;
        var old = _wuInstall.Content;
        _wuInstall.Content = "Installing…";
        WuResult(null, "Installing updates… Leave Belrivel open; this can take a while.");

        try
        {
            var (ok, message) = await WindowsUpdates.InstallAsync(batch);
            WuResult(ok, message);
            // On success the list is cleared, the install button is hidden, and the status line is
            // reloaded to show the new install time or a pending restart. On failure the list and
            // the button remain, so the install can be tried again.
            if (ok)
            {
                _pending = [];
                RenderPending();
                _wuInstall.Visibility = Visibility.Collapsed;
                await LoadUpdateStatusAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.wu", ex);
            WuResult(false, "Something went wrong: " + ex.Message);
        }
        finally
        {
            _wuInstall.Content = old;
            _wuInstall.IsEnabled = true;
            _wuCheck.IsEnabled = true;
        }
    }

    private Border GameCard()
    {
        var body = CardBody("Gaming");
        var holder = new StackPanel();
        // render clears and rebuilds the whole card content each time. It reads the Game Mode
        // state fresh, so the chip, the button caption and the button style match the state at
        // that moment.
        void render(string? message, bool error)
        {
            holder.Children.Clear();
            var on = GameMode.Read();

            var stateChip = Ui.Chip(on ? "On" : "Off", on ? Severity.Safe : Severity.Suspicious);
            stateChip.Margin = new Thickness(0);

            var text = Ui.Text("While a game runs, Windows gives it priority and holds back Windows Update installs, restarts and most notifications.", "Belrivel.Muted");
            text.TextWrapping = TextWrapping.Wrap;
            holder.Children.Add(Ui.Row(Ui.Stack(Ui.Text("Game Mode", "Belrivel.CardTitle"), text), stateChip));

            var btn = Ui.Small(on ? "Turn off" : "Turn on",
                on ? "Belrivel.SecondaryButton" : "Belrivel.PrimaryButton",
                async () =>
                {
                    // The handler captures the on value from the render that built it and asks for
                    // the opposite state. The set call runs on a worker thread, and the card is
                    // then rebuilt with the returned message, coloured as an error when ok is
                    // false.
                    var (ok, msg) = await Task.Run(() => GameMode.Set(!on));
                    render(msg, !ok);
                });
            btn.MinHeight = 44;
            AutomationProperties.SetName(btn, on ? "Turn Game Mode off" : "Turn Game Mode on");
            var settings = Ui.Small("Gaming settings", "Belrivel.SecondaryButton", () => Ui.Open("ms-settings:gaming-gamemode"));
            settings.MinHeight = 44;
            holder.Children.Add(Ui.Margin(Ui.Wrap(btn, settings), 0, 8, 0, 0));

            // The result line is added only when a message is passed, so the first render shows no
            // status.
            if (!string.IsNullOrEmpty(message))
            {
                var result = Ui.Text("", "Belrivel.Muted");
                result.TextWrapping = TextWrapping.Wrap;
                SetStatus(result, !error, message);
                holder.Children.Add(result);
            }
        }
        render(null, false);
        body.Children.Add(holder);
        return Ui.Card(body);
    }

    private async Task LoadUpdateStatusAsync()
    {
        try
        {
            var st = await Toolbox.UpdateStatusAsync();
            // The status text gives the last install time when it is known, as a relative age
            // followed by day, short month name and year. A restart notice is appended when a
            // restart is pending.
            var parts = new List<string>
            {
                st.LastInstall is { } last
                    ? $"Last update installed {Fmt.Ago(last)} ({last:d MMM yyyy})."
                    : "Could not read when updates were last installed.",
            };
            if (st.RestartNeeded) parts.Add("Restart needed to finish updates.");
            _wuStatus.Text = string.Join(" ", parts);
            // The line turns to the warning colour when a restart is pending or the last install
            // is more than 45 days old: an install 50 days ago counts as stale, one 30 days ago
            // does not. An unknown install time is never counted as stale.
            var stale = st.LastInstall is { } d && (DateTime.Now - d).TotalDays > 45;
            _wuStatus.SetResourceReference(TextBlock.ForegroundProperty,
                st.RestartNeeded || stale ? "Belrivel.Warning" : "Belrivel.Text");
        }
        catch (Exception ex)
        {
            Log.Error("boost.toolbox.wu", ex);
            // If reading the status throws, the placeholder is replaced with a muted failure line
            // so it no longer claims to be checking.
            _wuStatus.Text = "Could not read the update status.";
            _wuStatus.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.TextMuted");
        }
    }

    // --- Quick tools: shortcuts to Windows's own settings pages. ---
    private Border QuickToolsCard()
    {
        var body = CardBody("Quick tools");
        var status = Ui.Text("", "Belrivel.Muted");
        status.Visibility = Visibility.Collapsed;
        status.Margin = new Thickness(0, 4, 0, 0);

        var grid = new WrapPanel();
        // Each tool gets one tile, in the order Toolbox.QuickTools yields them, and all tiles
        // share the single status line below the grid.
        foreach (var tool in Toolbox.QuickTools())
            grid.Children.Add(Tile(tool, status));
        body.Children.Add(grid);
        body.Children.Add(status);
        return Ui.Card(body);
    }

    private static Button Tile(Toolbox.QuickTool t, TextBlock status)
    {
        var icon = Ui.Icon(t.Glyph, 20, "Belrivel.Primary");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 0, 4);
        var label = Ui.Text(t.Label, "Belrivel.Body");
        label.FontSize = 12;
        label.TextAlignment = TextAlignment.Center;
        // NoWrap with an ellipsis keeps every 132 by 64 tile the same size, and the tooltip
        // carries the full label.
        label.TextWrapping = TextWrapping.NoWrap;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var btn = new Button
        {
            Content = Ui.Stack(icon, label),
            Width = 132,
            Height = 64,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(6),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Open " + t.Label,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        btn.SetResourceReference(StyleProperty, "Belrivel.SecondaryButton");
        btn.Click += (_, _) =>
        {
            // A successful open hides any earlier error, so the shared status line only ever shows
            // the latest failed tile.
            if (Ui.Open(t.Target)) status.Visibility = Visibility.Collapsed;
            else
            {
                status.Text = t.Label + " is not available on this PC.";
                status.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Danger");
                status.Visibility = Visibility.Visible;
            }
        };
        return btn;
    }

    private Border PrivacyCard()
    {
        var body = CardBody("Privacy");
        AddWithDivider(body, ActionRow(
            "Clear clipboard history",
            "Removes copied text and pictures, including the Win+V history. Pinned items stay.",
            "Clear", "Belrivel.SecondaryButton",
            () => Ui.ConfirmChange(this, "Clear clipboard history",
                "Everything you copied is removed: the current clipboard and the Win+V clipboard history. Pinned items stay.",
                "This cannot be undone."),
            () => Task.FromResult(Toolbox.ClearClipboardHistory())));
        return Ui.Card(body);
    }
}
