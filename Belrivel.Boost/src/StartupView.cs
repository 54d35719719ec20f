/*
 * Builds a WPF page listing startup apps from StartupManager.ListAsync, with a summary card, a
 * status line and one row per item. LoadAsync fills the shared _items collection that the virtual
 * list shows, then updates _summary. Each row's button confirms with the user, calls
 * StartupManager.SetEnabledAsync, and then refreshes the row, the summary and _status. Each load
 * cancels the previous one, and unloading the control cancels the load in flight.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.Boost;

internal sealed class StartupView : UserControl
{
    /// <summary>
    /// Belongs to the newest load; cancelling it makes an older load drop its results.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly ObservableCollection<StartupItem> _items = new();
    private readonly TextBlock _summary = Ui.Text("Reading startup apps…", "Belrivel.CardTitle");
    private readonly TextBlock _status = Ui.Text("", "Belrivel.Muted");
    /// <summary>
    /// Set only after a load finishes without being cancelled, so later Loaded events do not
    /// reload, but an interrupted first load is retried.
    /// </summary>
    private bool _loaded;

    public StartupView()
    {
        var page = new StackPanel();

        _status.TextWrapping = TextWrapping.Wrap;
        _status.Visibility = Visibility.Collapsed;

        var explain = Ui.Text("Turning an app off here only stops it starting with Windows. You can still open it yourself.", "Belrivel.Muted");
        explain.TextWrapping = TextWrapping.Wrap;

        var note = Ui.Text("Belrivel doesn't judge these here. Scan for Threats checks startup items for malware.", "Belrivel.Muted");
        note.TextWrapping = TextWrapping.Wrap;

        var links = Ui.Wrap(
            Ui.Margin(Ui.Link("Scan for Threats", () => Navigator.Go("scan")), right: 16),
            Ui.Margin(Ui.Link("Open Windows startup settings", () => Ui.Open("ms-settings:startupapps")), right: 16),
            Ui.Link("Refresh", () => _ = LoadAsync()));

        page.Children.Add(Ui.Card(Ui.Stack(_summary, Ui.Margin(explain, 0, top: 4), Ui.Margin(note, 0, top: 2),
            Ui.Margin(links, 0, top: 8), _status)));

        var list = Ui.VirtualList(_items, o => BuildRow((StartupItem)o));
        page.Children.Add(Ui.Card(list));

        Content = page;

        Loaded += async (_, _) => { if (!_loaded) await LoadAsync(); };
        // If this interrupts the first load, _loaded stays false and the next Loaded starts a new
        // one.
        Unloaded += (_, _) => _cts?.Cancel();
    }

    private async Task LoadAsync()
    {
        _cts?.Cancel();
        // The local copy keeps the check below tied to this call's source even if a later call has
        // replaced _cts.
        var cts = _cts = new CancellationTokenSource();
        try
        {
            var found = await StartupManager.ListAsync(cts.Token);
            // Results that arrive after cancellation are discarded, so a stale load cannot replace
            // a newer list.
            if (cts.IsCancellationRequested) return;
            _loaded = true;

            _items.Clear();
            // Enabled first, then by impact, then name.
            foreach (var item in found
                .OrderByDescending(i => i.Enabled)
                .ThenBy(i => Rank(i.Impact))
                .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
                _items.Add(item);

            UpdateSummary();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Error("boost.startup.view", ex);
            ShowStatus("Could not read the startup apps.", danger: true);
        }
    }

    private static int Rank(string impact) => impact switch
    {
        "High" => 0,
        "Medium" => 1,
        "Low" => 2,
        _ => 3,
    };

    /// <summary>
    /// Runs after each load and each toggle; an empty list gets its own text instead of "0 enabled
    /// · 0 disabled".
    /// </summary>
    private void UpdateSummary()
    {
        var enabled = _items.Count(i => i.Enabled);
        var disabled = _items.Count - enabled;
        _summary.Text = _items.Count == 0
            ? "No startup apps found"
            : $"{enabled} enabled · {disabled} disabled";
    }

    private void ShowStatus(string text, bool danger)
    {
        _status.Text = text;
        _status.SetResourceReference(TextBlock.ForegroundProperty, danger ? "Belrivel.Danger" : "Belrivel.TextMuted");
        _status.Margin = new Thickness(0, 6, 0, 0);
        // Passing empty text hides the line, which clears the previous message before a change.
        _status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Unknown impact values, "Not measured" among them, are shown as a warning even though Rank
    /// sorts them last.
    /// </summary>
    private static Severity ImpactSeverity(string impact) => impact switch
    {
        "High" => Severity.Danger,
        "Medium" => Severity.Warning,
        "Low" => Severity.Ok,
        _ => Severity.Warning,
    };

    private FrameworkElement BuildRow(StartupItem item)
    {
        // Columns: name and details, impact chip, state chip, action button.
        var g = Ui.Columns("*", "auto", "auto", "auto");

        var name = Ui.Line(item.Name, "Belrivel.Body");
        name.FontWeight = FontWeights.SemiBold;
        // Blank parts are skipped, so an item with only a location shows no stray separator.
        var detail = Ui.Line(string.Join(" · ", new[] { item.Publisher, item.Location }.Where(s => !string.IsNullOrWhiteSpace(s))), "Belrivel.Muted");
        detail.FontSize = 11.5;
        detail.ToolTip = item.Command;   // full command on hover, instead of in the row
        var text = Ui.Stack(name, detail);
        if (item.NeedsAdmin)
        {
            var note = Ui.Text("Needs administrator approval to change", "Belrivel.Muted");
            note.FontSize = 11;
            text.Children.Add(note);
        }
        g.Children.Add(Ui.At(text, 0));

        var state = new ContentControl { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        // The button handler also calls this local function, so the chip is rebuilt from
        // item.Enabled after a change.
        void RefreshState() => state.Content = Ui.Chip(item.Enabled ? "Enabled" : "Disabled",
            item.Enabled ? Severity.Ok : Severity.Warning);

        var impactChip = Ui.Chip(item.Impact == "Not measured" ? "Impact not measured" : item.Impact + " impact",
            ImpactSeverity(item.Impact));
        impactChip.VerticalAlignment = VerticalAlignment.Center;
        impactChip.Margin = new Thickness(10, 0, 6, 0);
        // The size tooltip appears only when a file size above zero is known.
        impactChip.ToolTip = item.FileBytes > 0 ? "Program size " + Fmt.Bytes(item.FileBytes) : null;
        g.Children.Add(Ui.At(impactChip, 1));

        RefreshState();
        g.Children.Add(Ui.At(state, 2));

        FrameworkElement action;
        if (!item.CanToggle)
        {
            // Items that cannot be toggled send the user to the Windows startup settings instead.
            action = Ui.Small("Settings", "Belrivel.SecondaryButton", () => Ui.Open("ms-settings:startupapps"));
        }
        else
        {
            // Declared before assignment so the click handler can refer to the button.
            Button? btn = null;
            btn = Ui.Small(item.Enabled ? "Disable" : "Enable", "Belrivel.SecondaryButton", async () =>
            {
                // The direction is taken from the state before the change starts.
                var turningOn = !item.Enabled;
                // Declining the confirmation returns before anything changes.
                if (!Ui.ConfirmChange(this, turningOn ? "Turn on startup app" : "Turn off startup app",
                    StartupManager.ConfirmText(item, turningOn),
                    "To switch it back, press " + (turningOn ? "Disable" : "Enable") + " here. " + Ui.CanUndo(""),
                    item.NeedsAdmin)) return;

                // Kept disabled during the await so repeated clicks cannot start overlapping
                // changes.
                btn!.IsEnabled = false;
                ShowStatus(item.NeedsAdmin ? "Waiting for administrator approval to change " + item.Name + "…" : "", false);
                var (ok, message) = await StartupManager.SetEnabledAsync(item, turningOn);
                btn.IsEnabled = true;
                // The label and chip read item.Enabled again instead of using turningOn, so they
                // show whatever state the item holds after the call.
                btn.Content = item.Enabled ? "Disable" : "Enable";
                RefreshState();
                UpdateSummary();
                // A failed change shows its message in the danger colour; an empty message hides
                // the line.
                ShowStatus(message, danger: !ok);
            });
            if (item.NeedsAdmin) btn.ToolTip = "Windows will ask for administrator approval.";
            action = btn;
        }
        action.Margin = new Thickness(4, 0, 0, 0);
        action.VerticalAlignment = VerticalAlignment.Center;
        action.MinWidth = 80;
        g.Children.Add(Ui.At(action, 3));

        return new Border
        {
            Child = g,
            Padding = new Thickness(0, 7, 0, 7),
            BorderThickness = new Thickness(0, 0, 0, 1),
        }.Tap(b => b.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Border"));
    }
}
