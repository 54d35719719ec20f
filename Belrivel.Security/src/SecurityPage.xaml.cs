/*
 * Shows the shared SecurityState results as cards grouped into attention, informational and
 * protected lists. Render rebuilds all of them from scratch whenever the state, the protection hub
 * or a fix changes something. The page subscribes to those events on Loaded and drops them on
 * Unloaded. It starts a check on load when results are missing or stale, on a manual re-check,
 * after each fix, and when the window regains focus after a settings page was opened. A fix runs
 * through RunFixAsync, with the item's id held in _busy so its button stays disabled until the fix
 * ends.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.Security;

public partial class SecurityPage
{
    private static readonly TimeSpan Stale = TimeSpan.FromMinutes(10);
    private bool _protectedOpen;
    /// <summary>
    /// Ids of items whose fix is running; their buttons read Working... and are disabled, and a
    /// second press is ignored.
    /// </summary>
    private readonly HashSet<string> _busy = new();
    private System.Windows.Window? _window;
    private bool _recheckOnActivate;   // a settings page was opened; re-check when we're back

    public SecurityPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // These are static events, which would keep the page alive and rendering after it leaves,
        // so they are attached on each Loaded and removed again on Unloaded.
        ProtectionHub.Updated += OnExternalChange;
        SecurityState.Changed += OnExternalChange;
        Fixes.SettingsOpened += OnSettingsOpened;
        // The window is looked up here rather than in the constructor, because the page has no
        // parent window until it is loaded.
        _window = System.Windows.Window.GetWindow(this);
        if (_window != null) _window.Activated += OnWindowActivated;
        Render();
        // A check runs on load only when there are no results or they are over ten minutes old:
        // results from 10:00 seen at 10:05 are reused, at 10:11 a new run starts. A null LastAt
        // counts as MinValue, so it is always stale.
        if (SecurityState.Last == null || DateTime.Now - (SecurityState.LastAt ?? DateTime.MinValue) > Stale)
            StartCheck();
    }

    private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        ProtectionHub.Updated -= OnExternalChange;
        SecurityState.Changed -= OnExternalChange;
        Fixes.SettingsOpened -= OnSettingsOpened;
        if (_window != null) _window.Activated -= OnWindowActivated;
        _window = null;
    }

    private void OnExternalChange(object? sender, EventArgs e)
        => Dispatcher.InvokeAsync(Render);

    // A settings page was opened: check again the moment the window has the focus back.
    private void OnSettingsOpened(object? sender, EventArgs e) => _recheckOnActivate = true;

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        if (!_recheckOnActivate) return;
        // The flag is cleared first, so later activations do not check again until another
        // settings page is opened.
        _recheckOnActivate = false;
        StartCheck();
    }

    private void CheckAgain_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Fixes.ClearMessages();   // a fix from earlier has been checked again by now
        StartCheck();
        ProtectionHub.RequestRefresh();   // the rest of the app gets the same, single, fresh copy
    }

    private void SystemChanges_Click(object sender, System.Windows.RoutedEventArgs e) => Navigator.Go("changes");

    private void StartCheck()
    {
        // RunAsync joins a run already in progress instead of starting another, so repeated calls
        // cost one check. Rendering right away shows the disabled button and progress state; the
        // continuation renders again however the task ends, failure included, going through the
        // dispatcher because it runs on the thread pool.
        var task = SecurityState.RunAsync(CancellationToken.None);
        Render();
        _ = task.ContinueWith(_ => Dispatcher.InvokeAsync(Render), TaskScheduler.Default);
    }

    private void ProtectedToggle_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _protectedOpen = !_protectedOpen;
        ProtectedList.Visibility = _protectedOpen ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ProtectedChevron.Text = _protectedOpen ? "\uE70E" : "\uE70D";
    }

    private void Render()
    {
        // Reads only the shared state and clears every list before refilling it, so it can be
        // called any number of times.
        var checking = SecurityState.IsChecking;
        var all = SecurityState.Last;

        CheckButton.IsEnabled = !checking;
        // The progress card appears only for a first check with no results yet; later checks keep
        // the old cards and show "checking now..." in the subtitle.
        ProgressCard.Visibility = checking && all == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        if (all == null)
        {
            Subtitle.Text = "Checking how well Windows is protecting this PC...";
            return;
        }

        // Every item that is not OK needs attention, most severe first and, within one severity,
        // the highest weight first.
        var attention = all.Where(i => !i.IsOk)
            .OrderByDescending(i => i.Severity).ThenByDescending(i => i.Weight).ToList();
        var informational = all.Where(i => i.Severity == Severity.Info).ToList();
        var ok = all.Where(i => i.Severity == Severity.Ok).ToList();
        var score = ProtectionScore.Compute(all);

        // One item reads "1 thing needs attention", three read "3 things need attention".
        var headline = attention.Count == 0
            ? "everything checked is protected"
            : $"{attention.Count} {(attention.Count == 1 ? "thing needs" : "things need")} attention";
        var when = checking ? "checking now..." : $"last checked {SecurityState.LastAt:HH:mm}";
        Subtitle.Text = $"Security score {score}% - {headline} - {when}";

        AttentionLabel.Visibility = attention.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AttentionList.Children.Clear();
        foreach (var item in attention) AttentionList.Children.Add(BuildCard(item));

        InfoLabel.Visibility = informational.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        InfoList.Children.Clear();
        foreach (var item in informational) InfoList.Children.Add(BuildCard(item));

        ProtectedCard.Visibility = ok.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ProtectedTitle.Text = $"Protected ({ok.Count})";
        ProtectedList.Children.Clear();
        foreach (var item in ok) ProtectedList.Children.Add(BuildOkRow(item));
    }

    private static TextBlock Text(string text, string style, System.Windows.Thickness? margin = null)
    {
        var block = new TextBlock { Text = text };
        // The style is attached by resource reference, so a theme switch restyles existing blocks
        // without a re-render.
        block.SetResourceReference(StyleProperty, style);
        if (margin.HasValue) block.Margin = margin.Value;
        return block;
    }

    private System.Windows.FrameworkElement BuildCard(ProtectionItem item)
    {
        var border = new System.Windows.Controls.Border();
        border.SetResourceReference(StyleProperty, "Belrivel.Card");

        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        var icon = Text(item.Severity == Severity.Info ? "\uE946" : "\uE7BA", "Belrivel.Icon",
            new System.Windows.Thickness(0, 1, 12, 0));
        icon.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        icon.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, ThemeManager.SeverityBrushKey(item.Severity));
        grid.Children.Add(icon);

        var stack = new System.Windows.Controls.StackPanel();
        System.Windows.Controls.Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        var heading = new DockPanel { LastChildFill = true };
        // Info items get no severity chip.
        if (item.Severity != Severity.Info)
        {
            var chip = new System.Windows.Controls.Border { Margin = new System.Windows.Thickness(8, 0, 0, 0) };
            chip.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, ThemeManager.SeveritySoftBrushKey(item.Severity));
            chip.SetResourceReference(StyleProperty, "Belrivel.Chip");
            var chipText = Text(ThemeManager.SeverityLabel(item.Severity), "Belrivel.Muted");
            chipText.FontSize = 11.5;
            chipText.FontWeight = System.Windows.FontWeights.SemiBold;
            chipText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, ThemeManager.SeverityBrushKey(item.Severity));
            chip.Child = chipText;
            // The chip is docked right and added before the title, because LastChildFill gives the
            // remaining width to the last child added, which is the title.
            DockPanel.SetDock(chip, System.Windows.Controls.Dock.Right);
            heading.Children.Add(chip);
        }
        heading.Children.Add(Text(item.Title, "Belrivel.CardTitle"));
        stack.Children.Add(heading);

        stack.Children.Add(Text(item.Detail, "Belrivel.Body", new System.Windows.Thickness(0, 3, 0, 0)));
        if (!string.IsNullOrWhiteSpace(item.Advice))
            stack.Children.Add(Text(item.Advice!, "Belrivel.Muted", new System.Windows.Thickness(0, 4, 0, 0)));

        // What the last fix actually did (or didn't do), so a press that achieved
        // nothing is visibly different from one that worked.
        var message = Fixes.LastMessage(item.Id);
        if (message != null)
        {
            var res = Text(message, "Belrivel.Body", new System.Windows.Thickness(0, 6, 0, 0));
            res.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Belrivel.Primary");
            stack.Children.Add(res);
        }

        // A fix button appears only when the item has both a fix delegate and a label.
        if (item.Fix != null && item.FixLabel != null)
        {
            var busy = _busy.Contains(item.Id);
            var button = new Button { Content = busy ? "Working..." : item.FixLabel,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 8, 0, 0), IsEnabled = !busy };
            // Critical and higher severities get the primary button style; all others get the
            // secondary style.
            button.SetResourceReference(StyleProperty, item.Severity >= Severity.Critical ? "Belrivel.PrimaryButton" : "Belrivel.SecondaryButton");
            button.Click += async (_, _) => await RunFixAsync(item);
            stack.Children.Add(button);
        }

        border.Child = grid;
        return border;
    }

    private async Task RunFixAsync(ProtectionItem item)
    {
        // _busy.Add returns false when the id is already present, so a second press while the fix
        // runs does nothing.
        if (item.Fix == null || !_busy.Add(item.Id)) return;
        Render();
        // Failures are logged and not rethrown; the finally frees the item before the next render,
        // so its button comes back enabled.
        try { await item.Fix(CancellationToken.None); }
        catch (Exception ex) { Log.Error("security.fix", ex); }
        finally { _busy.Remove(item.Id); }
        Render();
        // The check and the hub refresh then pick up what the fix changed; if a check is already
        // running, StartCheck joins that run.
        StartCheck();
        ProtectionHub.RequestRefresh();
    }

    private static System.Windows.FrameworkElement BuildOkRow(ProtectionItem item)
    {
        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        var icon = Text("\uE73E", "Belrivel.Icon", new System.Windows.Thickness(0, 1, 10, 0));
        icon.FontSize = 13;
        icon.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        icon.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Belrivel.Safe");
        grid.Children.Add(icon);

        // The bold title and the muted detail share one wrapping block, separated by two spaces.
        var text = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
        text.SetResourceReference(StyleProperty, "Belrivel.Body");
        text.Inlines.Add(new Run(item.Title) { FontWeight = System.Windows.FontWeights.SemiBold });
        var detail = new Run("  " + item.Detail);
        detail.SetResourceReference(TextElement.ForegroundProperty, "Belrivel.TextMuted");
        text.Inlines.Add(detail);
        System.Windows.Controls.Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }
}
