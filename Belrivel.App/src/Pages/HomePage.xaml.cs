/*
 * Renders the home screen from shared protection state: the score ring, the verdict, one next fix,
 * a status tile per feature, a short list of problems, a count of Windows changes and a Premium
 * card. Updates from ProtectionHub, Premium and SystemChanges are posted to the dispatcher with
 * BeginInvoke, while CheckingChanged calls RenderChecking without it. Render is the full pass and
 * runs at construction, on Loaded and on each hub update; a one-minute timer refreshes only the
 * "last checked" text. Tiles are built once, and later passes only rewrite the status TextBlocks
 * kept in _tileStatus. Fix and Show me buttons carry their item or feature id in Tag and share two
 * handlers.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Belrivel.App.Controls;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.App.Pages;

/// <summary>
/// The control centre: the protection score, the next fix, the feature tiles
/// and what needs attention.
/// </summary>
public partial class HomePage : UserControl
{
    /// <summary>
    /// Caps the rows in the attention list; with 8 problems, 5 rows are shown, followed by a "+ 3
    /// more" line.
    /// </summary>
    private const int AttentionMax = 5;

    private readonly BelrivelApp _app;
    /// <summary>
    /// Maps each feature to the status line on its tile. BuildTiles fills it and RenderTiles
    /// rewrites those lines in place, so the two must be cleared and filled together.
    /// </summary>
    private readonly Dictionary<IFeature, TextBlock> _tileStatus = new();
    /// <summary>
    /// Ticks once a minute so relative text such as "5 minutes ago" moves on. It runs only between
    /// Loaded and Unloaded.
    /// </summary>
    private readonly DispatcherTimer _clock;

    public HomePage(BelrivelApp app)
    {
        _app = app;
        InitializeComponent();

        Ring.SetResourceReference(ProtectionRing.DiscBrushProperty, "Belrivel.Surface");
        Ring.SetResourceReference(ProtectionRing.TrackBrushProperty, "Belrivel.Border");

        BuildTiles();
        // One column per 250 px of width, clamped to 2..4: 900 px gives 3 columns, 400 px gives 2
        // rather than 1, and 1200 px gives 4.
        Tiles.SizeChanged += (_, e) =>
            Tiles.Columns = Math.Clamp((int)(e.NewSize.Width / 250), 2, 4);

        // These handlers post the re-render to the page's dispatcher instead of touching controls
        // from inside the event.
        ProtectionHub.Updated += (_, _) => Dispatcher.BeginInvoke(Render);
        Premium.Changed += (_, _) => Dispatcher.BeginInvoke(RenderPremium);
        SystemChanges.Changed += () => Dispatcher.BeginInvoke(RenderChanges);
        // Handled without BeginInvoke, so RenderChecking updates controls on whatever thread
        // raises the event.
        app.Protection.CheckingChanged += (_, _) => RenderChecking();

        // Keep the "checked x minutes ago" line honest without a re-check.
        _clock = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background,
            (_, _) => RenderLastChecked(), Dispatcher);
        // Render and RenderChanges run again each time the page is shown. The timer starts here
        // and is stopped on Unloaded, so it never ticks for a page that is not loaded.
        Loaded += (_, _) =>
        {
            _clock.Start();
            Render();
            RenderChanges();
        };
        Unloaded += (_, _) => _clock.Stop();

        // Fills the controls once before the first Loaded. RenderChanges is left until Loaded or a
        // SystemChanges event.
        Render();
    }

    // ---------------------------------------------------------------- render

    private void Render()
    {
        var items = ProtectionHub.Items;
        var known = ProtectionHub.CheckedAt.HasValue;
        var score = ProtectionHub.Score;

        // The ring always reflects ProtectionHub; nothing else on the page recomputes a score.
        var problems = items.Where(i => !i.IsOk)
            .OrderByDescending(i => i.Severity)
            .ThenByDescending(i => i.Weight)
            .ToList();

        // Until the first check finishes, the ring sits at 0 and the percentage reads "--" in
        // muted text. Arc colour comes from the score: 80 and above is Safe, 50 to 79 is Warning
        // and below 50 is Danger, so 65 draws a Warning arc.
        Ring.Value = known ? score : 0;
        var arcKey = score >= 80 ? "Belrivel.Safe" : score >= 50 ? "Belrivel.Warning" : "Belrivel.Danger";
        Ring.SetResourceReference(ProtectionRing.ArcBrushProperty, arcKey);
        RingPct.SetResourceReference(ForegroundProperty, known ? arcKey : "Belrivel.TextMuted");
        RingPct.Text = known ? $"{score}%" : "--";

        // The first matching case wins: no check yet, then any Critical problem regardless of
        // count, then none at all, then a count. Three problems with none Critical read "3 things
        // need attention".
        if (!known) Verdict.Text = "Checking your PC...";
        else if (problems.Any(i => i.Severity == Severity.Critical)) Verdict.Text = "Critical issues found";
        else if (problems.Count == 0) Verdict.Text = "You're well protected";
        else Verdict.Text = problems.Count == 1 ? "1 thing needs attention" : $"{problems.Count} things need attention";

        RenderLastChecked();

        // Exactly one headline issue, with the way out of it.
        var fix = ProtectionScore.NextFix(items);
        // When NextFix returns null the box is collapsed and its controls keep whatever text they
        // last had.
        NextFixBox.Visibility = fix is null ? Visibility.Collapsed : Visibility.Visible;
        if (fix is not null)
        {
            NextFixTitle.Text = fix.Title;
            NextFixDetail.Text = fix.Detail;
            NextFixDetail.Visibility = string.IsNullOrWhiteSpace(fix.Detail) ? Visibility.Collapsed : Visibility.Visible;
            // The same two buttons are re-wired on every pass, which is why WireActions detaches
            // its handlers before attaching them.
            WireActions(fix, NextFixButton, NextFixShow);
        }

        RenderTiles();
        RenderAttention(problems);
        RenderPremium();
    }

    /// <summary>
    /// An active check takes priority over the timestamp. Otherwise MainWindow.Ago formats the time
    /// of the last check.
    /// </summary>
    private void RenderLastChecked()
    {
        if (_app.Protection.IsChecking)
        {
            LastChecked.Text = "Checking now...";
            return;
        }
        LastChecked.Text = ProtectionHub.CheckedAt is { } at ? $"Last checked {MainWindow.Ago(at)}" : "Not checked yet";
    }

    /// <summary>
    /// Disables Check now while a check runs. Tiles are redrawn because their "Checking..." text
    /// depends on IsChecking.
    /// </summary>
    private void RenderChecking()
    {
        CheckNow.IsEnabled = !_app.Protection.IsChecking;
        RenderLastChecked();
        RenderTiles();
    }

    /// <summary>
    /// The refresh task is discarded. The button is re-enabled through CheckingChanged, not by this
    /// handler.
    /// </summary>
    private void CheckNow_Click(object sender, RoutedEventArgs e) => _ = _app.Protection.RefreshAsync();

    /// <summary>Fix and Show me for one problem, wired to the feature that owns it.</summary>
    private void WireActions(ProtectionItem item, Button fix, Button show)
    {
        // When OwnerOf returns null, Show me is hidden and its Tag becomes null, so Show_Click
        // ignores it.
        var owner = _app.Protection.OwnerOf(item);

        fix.Visibility = item.Fix is not null ? Visibility.Visible : Visibility.Collapsed;
        fix.Content = item.FixLabel ?? "Fix";
        // Resets the enabled state and label that Fix_Click changed, so a reused button looks
        // fresh on each pass.
        fix.IsEnabled = true;
        fix.Tag = item;
        // Removing before adding keeps a single subscription when the same button is wired again
        // on a later Render.
        fix.Click -= Fix_Click;
        fix.Click += Fix_Click;

        show.Visibility = owner is not null ? Visibility.Visible : Visibility.Collapsed;
        show.Tag = owner?.Id;
        show.Click -= Show_Click;
        show.Click += Show_Click;
    }

    /// <summary>
    /// Disables the button and shows "Working..." for the duration of the fix. Nothing here
    /// restores it; it stays that way until WireActions resets that button or a new attention row
    /// replaces it.
    /// </summary>
    private async void Fix_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not ProtectionItem item) return;
        b.IsEnabled = false;
        b.Content = "Working...";
        await _app.Protection.RunFixAsync(item);
    }

    private void Show_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the owning feature's id, or null when the item has no owner.
        if (sender is Button b && b.Tag is string id) Navigator.Go(id);
    }

    // ----------------------------------------------------------------- tiles

    /// <summary>
    /// One tile per feature. Each tile opens the feature and shows its own status.
    /// </summary>
    private void BuildTiles()
    {
        // Clears both the panel and the status map, so no status line survives for a tile that is
        // no longer shown.
        Tiles.Children.Clear();
        _tileStatus.Clear();

        foreach (var feature in _app.Features)
        {
            var glyph = new TextBlock { Text = feature.Glyph, FontSize = 20,
                Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            glyph.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Icon");
            glyph.FontSize = 20;

            var title = new TextBlock { Text = feature.Title, TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap };
            title.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.CardTitle");
            title.TextWrapping = TextWrapping.Wrap;

            var status = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap };
            status.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Muted");
            status.TextWrapping = TextWrapping.Wrap;
            // Registers this tile's status line for RenderTiles to update later.
            _tileStatus[feature] = status;

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(title);
            text.Children.Add(status);
            Grid.SetColumn(text, 1);
            body.Children.Add(glyph);
            body.Children.Add(text);

            var card = new Border
            {
                Child = body,
                Cursor = Cursors.Hand,
                Margin = new Thickness(5),
                Focusable = true,
                ToolTip = "Open " + feature.Title,
            };
            card.SetResourceReference(StyleProperty, "Belrivel.Card");
            card.Margin = new Thickness(5);  // the shared card style's margin would shrink the grid cells
            // Mouse release and Enter or Space open the feature. Focusable lets the keyboard reach
            // the card.
            card.MouseLeftButtonUp += (_, _) => Navigator.Go(feature.Id);
            card.KeyDown += (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Space) Navigator.Go(feature.Id);
            };
            // The hover border is swapped by resource key, so it still follows a theme change.
            card.MouseEnter += (_, _) => card.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Primary");
            card.MouseLeave += (_, _) => card.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Border");

            // Gives screen readers the feature title as the card's name.
            System.Windows.Automation.AutomationProperties.SetName(card, feature.Title);
            Tiles.Children.Add(card);
        }
        // Hides the tile grid entirely when there are no features.
        Tiles.Visibility = _app.Features.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Checks run in order: a feature with no sources shows "Open"; no items yet shows
    /// "Checking..." or "No result yet"; no problems shows "All good" in Safe. Otherwise it shows
    /// the lone problem's title or a count, coloured Danger if the worst severity is High or above.
    /// For example, one High problem and one lower problem read "2 things need attention" in
    /// Danger.
    /// </summary>
    private void RenderTiles()
    {
        foreach (var (feature, status) in _tileStatus)
        {
            if (!_app.Protection.HasSources(feature))
            {
                status.Text = "Open";
                status.SetResourceReference(ForegroundProperty, "Belrivel.TextMuted");
                continue;
            }
            var items = _app.Protection.ItemsOf(feature);
            if (items.Count == 0)
            {
                status.Text = _app.Protection.IsChecking || !ProtectionHub.CheckedAt.HasValue ? "Checking..." : "No result yet";
                status.SetResourceReference(ForegroundProperty, "Belrivel.TextMuted");
                continue;
            }
            var problems = items.Where(i => !i.IsOk).ToList();
            if (problems.Count == 0)
            {
                status.Text = "All good";
                status.SetResourceReference(ForegroundProperty, "Belrivel.Safe");
                continue;
            }
            var worst = problems.Max(i => i.Severity);
            status.Text = problems.Count == 1 ? problems[0].Title : $"{problems.Count} things need attention";
            status.SetResourceReference(ForegroundProperty, worst >= Severity.High ? "Belrivel.Danger" : "Belrivel.Warning");
        }
    }

    // -------------------------------------------------------- changing Windows

    /// <summary>
    /// This page only tells you that changes exist; undoing them lives in the Changes tab.
    /// </summary>
    private void RenderChanges()
    {
        int count;
        // Counts only changes not yet undone. A failure to read them is logged and treated as
        // zero, which hides the card.
        try { count = SystemChanges.All().Count(c => !c.Undone); }
        catch (Exception ex) { Log.Error("home.changes", ex); count = 0; }

        ChangesCard.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Singular only for exactly 1: a count of 1 reads "1 change" and a count of 3 reads "3
        // changes".
        ChangesLine.Text = $"Belrivel has made {count} change{(count == 1 ? "" : "s")} to Windows settings.";
    }

    private void Changes_Click(object sender, RoutedEventArgs e) => Navigator.Go(MainWindow.ChangesId);

    // ------------------------------------------------------------- premium

    /// <summary>
    /// The subscription state, plus the Buy button while live protection
    /// is paused or running low. Hidden unless Premium is enforced.
    /// </summary>
    private void RenderPremium()
    {
        // When Premium is not enforced the card is hidden and none of its contents are updated.
        PremiumCard.Visibility = Premium.Enforce ? Visibility.Visible : Visibility.Collapsed;
        if (!Premium.Enforce) return;

        var low = Premium.ShowLowNotice;
        var paused = Premium.IsPaused;
        string line;
        var detail = "";
        // The first matching state wins: not joined, then paused, then low, then normal. The
        // paused text depends on NeverPaid, and a DaysLeft of 1 gets its own singular wording.
        if (!Premium.IsJoined)
        {
            line = "Premium: starting your free month...";
        }
        else if (paused)
        {
            line = Premium.NeverPaid ? "Your free month is over - ₹49 for the next month"
                                     : "Your Premium points have run out - ₹49 for the next month";
            detail = "Live protection is paused. Scans, checks and fixes still work. Invite a friend: +100 points each.";
        }
        else if (low)
        {
            line = Premium.DaysLeft == 1 ? "Premium: last day of live protection"
                                         : $"Premium: {Premium.DaysLeft} days of live protection left";
            detail = "Add a month for ₹49, or invite a friend: +100 points each.";
        }
        else
        {
            line = $"Premium: on - {Premium.DaysLeft} days of live protection left ({Premium.Balance:N0} points)";
        }
        PremiumLine.Text = line;
        // Paused and low both get bold Warning text, but only paused also turns the card border to
        // Warning.
        PremiumLine.FontWeight = paused || low ? FontWeights.SemiBold : FontWeights.Normal;
        PremiumLine.SetResourceReference(ForegroundProperty, paused || low ? "Belrivel.Warning" : "Belrivel.Text");
        PremiumDetail.Text = detail;
        PremiumDetail.Visibility = detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        PremiumAction.Content = "Buy a month - ₹49";
        // The Buy button shows whenever the state is paused or low, even before the install has
        // joined; the click handler then does nothing.
        PremiumAction.Visibility = paused || low ? Visibility.Visible : Visibility.Collapsed;
        if (paused) PremiumCard.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Warning");
        else PremiumCard.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Border");
    }

    private void PremiumCard_Click(object sender, MouseButtonEventArgs e) => Navigator.Go("premium");
    private void PremiumCard_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space) Navigator.Go("premium");
    }

    private void PremiumAction_Click(object sender, RoutedEventArgs e)
    {
        if (!Premium.IsJoined) return;  // the install has not joined yet
        Analytics.Event("pc_premium_buy_open", new Dictionary<string, object> { ["from"] = "home" });
        // UseShellExecute hands the URL to the system's default handler. A failure to open it is
        // logged, and the Premium page opens either way.
        try { Process.Start(new ProcessStartInfo(Premium.BuyUrl) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("open", ex); }
        Navigator.Go("premium");
    }

    // --------------------------------------------------------- attention list

    /// <summary>The list under the tiles: up to five problems, worst first.</summary>
    private void RenderAttention(List<ProtectionItem> problems)
    {
        // Rebuilds the list from scratch each time. The card stays hidden until the first check
        // has finished.
        AttentionList.Children.Clear();
        if (!ProtectionHub.CheckedAt.HasValue)
        {
            AttentionCard.Visibility = Visibility.Collapsed;
            return;
        }
        AttentionCard.Visibility = Visibility.Visible;

        if (problems.Count == 0)
        {
            AttentionTitle.Text = "Nothing needs attention";
            AttentionList.Children.Add(Muted("Belrivel re-checks this PC every 30 minutes and after every change."));
            return;
        }

        AttentionTitle.Text = "Needs attention";
        // Rows keep the order sorted in Render, by severity and then weight. Only the first row
        // gets the smaller top margin.
        for (var n = 0; n < Math.Min(AttentionMax, problems.Count); n++)
            AttentionList.Children.Add(AttentionRow(problems[n], n == 0));

        if (problems.Count > AttentionMax)
            AttentionList.Children.Add(Muted($"+ {problems.Count - AttentionMax} more - open the features above to see them all.", top: 8));
    }

    private FrameworkElement AttentionRow(ProtectionItem item, bool first)
    {
        // Three columns: an 82 px severity chip, the title and detail filling the middle, and the
        // action buttons sized to fit.
        var row = new Grid { Margin = new Thickness(0, first ? 2 : 8, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var chipText = new TextBlock { Text = ThemeManager.SeverityLabel(item.Severity), FontSize = 11.5,
            FontWeight = FontWeights.SemiBold };
        // High and above use the Danger brushes; anything lower uses Warning.
        chipText.SetResourceReference(ForegroundProperty, item.Severity >= Severity.High ? "Belrivel.Danger" : "Belrivel.Warning");
        var chip = new Border { Child = chipText, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) };
        chip.SetResourceReference(StyleProperty, "Belrivel.Chip");
        chip.SetResourceReference(BackgroundProperty, item.Severity >= Severity.High ? "Belrivel.DangerSoft" : "Belrivel.WarningSoft");

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { Text = item.Title, FontWeight = FontWeights.SemiBold };
        title.SetResourceReference(StyleProperty, "Belrivel.Body");
        text.Children.Add(title);
        if (!string.IsNullOrWhiteSpace(item.Detail)) text.Children.Add(Muted(item.Detail));

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        var show = new Button { Content = "Show me", Padding = new Thickness(12, 5, 12, 5) };
        show.SetResourceReference(StyleProperty, "Belrivel.SecondaryButton");
        var fix = new Button { Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
        fix.SetResourceReference(StyleProperty, "Belrivel.PrimaryButton");
        WireActions(item, fix, show);
        // When the item has a fix, only Fix is offered; otherwise Show me keeps the visibility
        // WireActions gave it from the owner lookup.
        if (item.Fix is not null) show.Visibility = Visibility.Collapsed;
        actions.Children.Add(show);
        actions.Children.Add(fix);

        Grid.SetColumn(text, 1);
        Grid.SetColumn(actions, 2);
        row.Children.Add(chip);
        row.Children.Add(text);
        row.Children.Add(actions);
        return row;
    }

    /// <summary>
    /// Creates a muted text line, with an optional top margin used to set off the "+ N more" line.
    /// </summary>
    private TextBlock Muted(string s, double top = 0)
    {
        var t = new TextBlock { Text = s, Margin = new Thickness(0, top, 0, 0) };
        t.SetResourceReference(StyleProperty, "Belrivel.Muted");
        return t;
    }
}
