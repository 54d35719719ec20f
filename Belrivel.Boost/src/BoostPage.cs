/*
 * Builds the PC Boost page from three cards (Boost, Smart boost and Health check) and a panel that
 * holds the health-check results. On load it draws the memory line and the weekly totals, then
 * measures the temp folders in the background and redraws the memory line once that finishes.
 * Boost reads the stored clean-temp setting, runs MemoryBoost, shows the outcome and then
 * re-measures or redraws. The health check uses its CancellationTokenSource as both a busy flag
 * and the Cancel target. Each result group is drawn into a host that its own buttons can redraw
 * after an action changes the group.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// PC Boost: frees memory, optionally clears temporary files, and runs a health
/// check with one sentence per finding and one button per fix.
/// </summary>
internal sealed class BoostPage : UserControl
{
    private readonly TextBlock _before = Ui.Text("", "Belrivel.Muted");
    private readonly TextBlock _result = Ui.Text("", "Belrivel.Body");
    private readonly TextBlock _boostStep = Ui.Text("", "Belrivel.Muted");
    private readonly ProgressBar _boostBar = Ui.Progress(true);
    /// <summary>
    /// Holds the progress bar and step line, and is shown only while BoostAsync is awaiting a run.
    /// </summary>
    private readonly StackPanel _boostBusy = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _week = Ui.Text("", "Belrivel.Muted");           // the Smart boost card's weekly line
    private readonly StackPanel _healthBusy = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _healthStep = Ui.Text("", "Belrivel.Muted");
    private readonly TextBlock _healthSummary = Ui.Text("Finds junk files, heavy startup apps, pop-ups and browser changes.", "Belrivel.Muted");
    /// <summary>
    /// Holds one host per health group; HealthAsync clears it at the start of each run.
    /// </summary>
    private readonly StackPanel _groups = new();

    private Button? _boostBtn;
    private Button? _healthBtn;
    /// <summary>
    /// Non-null only while HealthAsync is running, so it blocks a second run and lets the Cancel
    /// button reach the live token.
    /// </summary>
    private CancellationTokenSource? _healthCts;
    private long _tempBytes = -1;   // -1 until the temp folders have been measured

    public BoostPage()
    {
        var root = Ui.PageRoot(this);
        root.Children.Add(Ui.Text("PC Boost", "Belrivel.PageTitle"));
        root.Children.Add(Ui.Text(
            "Free up memory, clear temporary files and check your PC's health. Nothing you use is closed.",
            "Belrivel.PageSubtitle"));
        root.Children.Add(new StatusStrip());
        root.Children.Add(BuildBoostCard());
        root.Children.Add(BuildSmartCard());
        root.Children.Add(BuildHealthCard());
        root.Children.Add(_groups);

        // LoadTempAsync is not awaited. It catches its own errors and calls RefreshBefore again
        // when it ends, so the first line first shows "measuring" and later shows the real size.
        Loaded += (_, _) => { RefreshBefore(); RefreshWeek(); LoadTempAsync(); };
    }

    // ---------------- Boost ----------------

    private FrameworkElement BuildBoostCard()
    {
        _boostBtn = Ui.Primary("Boost", () => BoostAsync());
        _boostBtn.MinWidth = 110;

        var text = Ui.Stack(Ui.Text("Boost", "Belrivel.CardTitle"), _before);

        // The change callback needs the CheckBox that this same Ui.Check call creates, so the
        // variable starts as null and is filled in at the assignment to cleanBox below.
        CheckBox? cleanBox = null;
        bool reverting = false;
        var cleanTemp = Ui.Check("Also clean temporary files", CleanTempSetting,
            v =>
            {
                // While reverting is true the callback returns at once, so unticking the box from
                // inside the callback is not handled as a new user change.
                if (reverting) return;
                // Only ticking the box asks for confirmation; unticking saves at once. If the user
                // declines, the box is unticked and nothing is written to Settings.
                if (v && !Ui.ConfirmChange(this, "Also clean temporary files",
                    "Every time you click Boost, Belrivel will also delete:\n" +
                    CleanupEngine.FolderList(new[] { "user_temp" }, false, 14) +
                    "\n\nThese files are deleted permanently: they do not go to the Recycle Bin and cannot be restored. Files that are open in another app are skipped. Your documents are not touched.",
                    "You can untick this at any time. Files a Boost deleted cannot be restored."))
                {
                    reverting = true;
                    cleanBox!.IsChecked = false;
                    reverting = false;
                    return;
                }
                // A failed write is only logged, so the box can show ticked while the stored value
                // is still false; BoostAsync goes by the stored value.
                try { Settings.Set("boost.clean_temp", v); }
                catch (Exception ex) { Core.Log.Error("boost.ui", ex); }
            });
        cleanTemp.Margin = new Thickness(0, 8, 0, 0);
        cleanBox = cleanTemp;

        _boostBusy.Children.Add(_boostBar);
        _boostBusy.Children.Add(Ui.Margin(_boostStep, 0, 4, 0, 0));

        _result.TextWrapping = TextWrapping.Wrap;
        _result.Visibility = Visibility.Collapsed;
        _result.Margin = new Thickness(0, 8, 0, 0);

        var links = Ui.Wrap(
            Ui.Margin(Ui.Link("Deep cleanup in Storage", () => Navigator.Go("storage")), 0, 0, 16, 0),
            Ui.Link("Toolbox", () => Navigator.Go("toolbox")));
        links.Margin = new Thickness(0, 10, 0, 0);

        return Ui.Card(Ui.Stack(
            Ui.Row(text, _boostBtn),
            cleanTemp,
            _boostBusy,
            _result,
            links));
    }

    private static bool CleanTempSetting
    {
        // Any failure to read the setting counts as off, so temp files are never cleaned by
        // mistake.
        get { try { return Settings.Get("boost.clean_temp", false); } catch { return false; } }
    }

    private void RefreshBefore()
    {
        try
        {
            var (used, total, pct) = SystemStatus.Ram();
            // Until the temp-folder size has been measured it is unknown, not zero.
            var temp = _tempBytes < 0 ? "measuring temporary files…" : "temporary files " + Fmt.Bytes(_tempBytes);
            var last = MemoryBoost.Last;
            // The "Last boost" part appears only once MemoryBoost has recorded a run.
            var ago = last != null ? " · Last boost " + Fmt.Ago(last.At) : "";
            _before.Text = $"Memory {pct}% in use ({Fmt.Bytes(used)} of {Fmt.Bytes(total)}) · {temp}{ago}";
        }
        catch (Exception e) { Core.Log.Error("boost.ui", e); }
    }

    /// <summary>The size of the temp folders, measured off the UI thread and then
    /// shown in place.</summary>
    private async Task LoadTempAsync()
    {
        // Only the byte count is kept. On failure the size becomes 0 so the line stops saying
        // "measuring"; RefreshBefore runs either way.
        try { (_tempBytes, _) = await MemoryBoost.UserTempSizeAsync(CancellationToken.None); }
        catch (Exception e) { Core.Log.Error("boost.ui.temp", e); _tempBytes = 0; }
        RefreshBefore();
    }

    private async Task BoostAsync()
    {
        // Returns silently when any boost is in progress, including one started by SmartBoost's
        // background loop.
        if (MemoryBoost.IsRunning) return;

        // The setting is read on each click, so ticking the box takes effect
        // with no restart.
        var cleanTemp = CleanTempSetting;

        _boostBtn!.IsEnabled = false;
        _result.Visibility = Visibility.Collapsed;
        _boostBusy.Visibility = Visibility.Visible;

        // A Progress created on the UI thread posts each step back to it, so the step text can be
        // set directly.
        var progress = new Progress<string>(s => _boostStep.Text = s);

        try
        {
            var res = await MemoryBoost.RunAsync(cleanTemp, progress);

            // A cancelled result with zero duration means the run never started because another
            // one held it. The finally block still runs after this return and shows the message.
            if (res.Cancelled && res.Duration == TimeSpan.Zero)
            {
                _result.Text = "A boost is already running.";
                return;
            }

            // For example, with 82 before and 64 after, the text reads "Memory 82% → 64%, freed "
            // followed by Fmt.Bytes of the freed amount; the temp part is added only when cleaning
            // was on.
            string text = $"Memory {res.RamBeforePercent}% → {res.RamAfterPercent}%, freed {Fmt.Bytes(res.FreedRamBytes)}";
            if (cleanTemp) text += $"; temporary files freed {Fmt.Bytes(res.TempFreedBytes)}";
            _result.Text = text + ".";
            Ui.Colored(_result, "Belrivel.Safe");

            // The temp files are gone, so the protection status is refreshed.
            // A Boost that freed nothing leaves it as it was.
            if (cleanTemp && res.TempFreedBytes > 0) ProtectionHub.RequestRefresh();
        }
        catch (Exception e)
        {
            Core.Log.Error("boost.run", e);
            _result.Text = "Boost could not finish: " + e.Message;
            Ui.Colored(_result, "Belrivel.Danger");
        }
        finally
        {
            // This runs on success, on failure and on the early "already running" return, so the
            // button is always re-enabled.
            _boostBusy.Visibility = Visibility.Collapsed;
            _result.Visibility = Visibility.Visible;
            _boostBtn!.IsEnabled = true;
            RefreshWeek();
            // When the temp cleaner ran, the temp folders are measured again.
            // Otherwise the line is redrawn with the figure already measured.
            if (cleanTemp) await LoadTempAsync(); else RefreshBefore();
        }
    }

    // ---------------- Smart boost ----------------

    private FrameworkElement BuildSmartCard()
    {
        // The toggle writes the setting straight away; SmartBoost.LoopAsync reads Enabled on every
        // sample, so no restart is needed.
        var toggle = Ui.Check("On", SmartBoost.Enabled, v => SmartBoost.Enabled = v);
        var text = Ui.Text("Off by default. When it is on and memory stays above 90% for a few minutes, Belrivel frees it quietly and tells you, but only while you are away (no typing or mouse for 2 minutes). Browsers and call or meeting apps are never touched. It also lets you know when temporary files pass 1 GB. Nothing is deleted without you.", "Belrivel.Muted");
        text.TextWrapping = TextWrapping.Wrap;

        var stack = Ui.Stack(Ui.Text("Smart boost", "Belrivel.CardTitle"), text, Ui.Margin(_week, 0, 4, 0, 0));
        // Premium is checked once, when the card is built, so this warning does not change if
        // Premium changes while the page is open.
        if (!Core.Premium.IsActive)
            stack.Children.Add(Ui.Margin(Ui.Colored(Ui.Text("Smart boost runs in the background while Premium is active.", "Belrivel.Muted"), "Belrivel.Warning"), 0, 4, 0, 0));

        return Ui.Card(Ui.Row(stack, toggle));
    }

    private void RefreshWeek()
    {
        try
        {
            var (boosts, temp, ram) = MemoryBoost.ThisWeek();
            // With no boosts this week, the freed totals are not shown at all.
            _week.Text = boosts == 0
                ? "No boosts yet this week."
                : $"This week: {Fmt.Plural(boosts, "boost")}, {Fmt.Bytes(ram)} of memory and {Fmt.Bytes(temp)} of temporary files freed.";
        }
        catch (Exception e) { Core.Log.Error("boost.ui", e); }
    }

    // ---------------- Health check ----------------

    private FrameworkElement BuildHealthCard()
    {
        _healthBtn = Ui.Primary("Run health check", () => HealthAsync());
        _healthSummary.TextWrapping = TextWrapping.Wrap;

        var bar = Ui.Progress(true);
        // The null-conditional makes Cancel do nothing when no check is running.
        var cancel = Ui.Small("Cancel", "Belrivel.SecondaryButton", () => _healthCts?.Cancel());
        cancel.Margin = new Thickness(0);
        _healthBusy.Children.Add(bar);
        _healthBusy.Children.Add(Ui.Margin(Ui.Row(_healthStep, cancel), 0, 4, 0, 0));

        return Ui.Card(Ui.Stack(
            Ui.Row(Ui.Stack(Ui.Text("Health check", "Belrivel.CardTitle"), _healthSummary), _healthBtn),
            _healthBusy));
    }

    private async Task HealthAsync()
    {
        // A second click during a run is ignored.
        if (_healthCts != null) return;
        _healthCts = new CancellationTokenSource();

        _healthBtn!.IsEnabled = false;
        _healthBusy.Visibility = Visibility.Visible;
        _groups.Children.Clear();

        var progress = new Progress<string>(s => _healthStep.Text = s);

        try
        {
            var report = await HealthCheck.RunAsync(progress, _healthCts.Token);
            int issues = report.Issues;
            // With report.Cancelled and 3 issues, this gives "Stopped early. " + Fmt.Plural(3,
            // "thing") + " worth a look. Checked " + the age of report.At + ".".
            _healthSummary.Text =
                (report.Cancelled ? "Stopped early. " : "") +
                (issues == 0 ? "Your PC looks healthy." : Fmt.Plural(issues, "thing") + " worth a look.") +
                " Checked " + Fmt.Ago(report.At) + ".";

            // Groups are shown even for a stopped check, so partial results stay visible.
            foreach (var g in report.Groups) _groups.Children.Add(GroupCard(g));
        }
        catch (Exception e)
        {
            Core.Log.Error("boost.health", e);
            _healthSummary.Text = "The health check could not finish: " + e.Message;
        }
        finally
        {
            _healthBusy.Visibility = Visibility.Collapsed;
            _healthBtn.IsEnabled = true;
            // After the first run the button keeps the "Run again" label.
            _healthBtn.Content = "Run again";
            // The source is disposed and cleared here so the next click can start a new run.
            _healthCts.Dispose();
            _healthCts = null;
        }
    }

    /// <summary>
    /// Every value other than Good, Info and Concern is labelled "Needs attention".
    /// </summary>
    private static string SeverityLabel(Severity s) => s switch
    {
        Severity.Good => "Good",
        Severity.Info => "Tip",
        Severity.Concern => "Worth a look",
        _ => "Needs attention",
    };

    /// <summary>Each group card sits in a ContentControl so that an action can
    /// redraw the card in place.</summary>
    private FrameworkElement GroupCard(HealthGroup g)
    {
        // The host itself takes no focus.
        var host = new ContentControl { Focusable = false };
        // The local function reads the rebuild variable, so rebuild is assigned before the first
        // call. GroupBody then receives a delegate that swaps in a fresh body built from the
        // current state of g.
        Action? rebuild = null;
        void Rebuild() { host.Content = GroupBody(g, rebuild!); }
        rebuild = Rebuild;
        Rebuild();
        return host;
    }

    private FrameworkElement GroupBody(HealthGroup g, Action rebuild)
    {
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(Ui.Chip(SeverityLabel(g.Severity), g.Severity));
        head.Children.Add(Ui.Text(g.Title, "Belrivel.CardTitle"));

        var sum = Ui.Text(g.Summary, "Belrivel.Muted");
        sum.TextWrapping = TextWrapping.Wrap;
        sum.Margin = new Thickness(0, 4, 0, 0);

        var body = Ui.Stack(head, sum);

        var status = Ui.Text("", "Belrivel.Muted");
        status.Visibility = Visibility.Collapsed;

        Button? proceed = null;
        // A proceed button appears only when the group has both an action and a label.
        if (g.Proceed != null && g.ProceedLabel != null)
        {
            // Groups of concern or worse take the primary style.
            var style = g.Severity >= Severity.Concern ? "Belrivel.PrimaryButton" : "Belrivel.SecondaryButton";
            proceed = Ui.Small(g.ProceedLabel, style, async () =>
            {
                // When the group has confirmation text, declining it leaves everything unchanged.
                if (g.ProceedConfirm != null && !Ui.Confirm(this, g.Title, g.ProceedConfirm)) return;
                // Proceed is read again at click time, so a group whose action has since been
                // cleared does nothing.
                var run = g.Proceed;
                if (run == null) return;
                if (proceed != null) proceed.IsEnabled = false;
                status.Visibility = Visibility.Visible;
                status.Text = "Working…";
                var p = new Progress<string>(s => status.Text = s);
                // No token is passed, so a proceed step cannot be cancelled from the page.
                try { await run(p, CancellationToken.None); }
                catch (Exception e)
                {
                    Core.Log.Error("boost.health.proceed", e);
                    // The error goes into the group's Summary so that the rebuilt card shows it.
                    g.Summary = "That didn't work: " + e.Message;
                }
                // A proceed step may free memory or files, so the memory line and weekly totals
                // are redrawn. The temp size is not measured again here, so the cached figure is
                // shown.
                RefreshBefore();
                RefreshWeek();
                // The card is rebuilt even after a failure, which replaces the disabled button
                // with a new one.
                rebuild();
            });
            proceed.Margin = new Thickness(0);
        }

        body.Children.Add(status);

        foreach (var it in g.Items)
        {
            var title = Ui.Line(it.Title, "Belrivel.Body");
            title.FontSize = 12.5;
            var detail = Ui.Line(it.Detail, "Belrivel.Muted");
            detail.FontSize = 11.5;

            Button? act = null;
            // An item marked Done gets no button once the card is redrawn.
            if (it.Action != null && it.ActionLabel != null && !it.Done)
            {
                act = Ui.Small(it.ActionLabel, "Belrivel.SecondaryButton", async () =>
                {
                    if (it.Confirm != null && !Ui.Confirm(this, it.Title, it.Confirm)) return;
                    if (act != null) act.IsEnabled = false;
                    try { await it.Action(); }
                    catch (Exception e)
                    {
                        Core.Log.Error("boost.health.item", e);
                        // The error replaces the item's Detail so that the redrawn card shows it
                        // under the item.
                        it.Detail = "That didn't work: " + e.Message;
                    }
                    // Redraw the card so the item shows its new state.
                    rebuild();
                });
                act.Margin = new Thickness(0);
            }

            body.Children.Add(Ui.Margin(Ui.Row(Ui.Stack(title, detail), act), 0, 6, 0, 0));
        }

        return Ui.Card(Ui.Row(body, proceed));
    }
}
