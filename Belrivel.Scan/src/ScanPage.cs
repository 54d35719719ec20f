/*
 * Builds the scan page and keeps rebuilding it from the static state that ScanService and
 * ScanStore expose. Render clears the root panel and recreates everything: the progress or idle
 * card, the grouped findings, the list of disabled items and the note about items marked safe. The
 * page hears about changes through ScanService.Changed, which it subscribes to only while loaded.
 * During a running scan it updates the progress controls in place, and it re-renders the whole
 * page when a scan starts or ends. Each finding row has buttons that call ScanActions or
 * ScanService and show any failure message inside that row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Belrivel.Core;

namespace Belrivel.Scan;

/// <summary>Belrivel — the scan itself: run it, show what it found, and fix things from there.</summary>
public sealed class ScanPage : UserControl
{
    /// <summary>
    /// Every visible element lives in this panel, and Render empties and refills it on each redraw.
    /// </summary>
    private readonly StackPanel _root = new() { Margin = new Thickness(12) };

    // Live progress controls we update in place while a scan runs.
    private TextBlock? _pTitle, _pLeft, _pStep;
    /// <summary>
    /// These are null until the first ProgressHero call and are replaced each time the progress
    /// card is rebuilt, so UpdateProgress always writes into the current card.
    /// </summary>
    private ProgressBar? _pBar;

    // Sections the non-technical user would find noisy start collapsed.
    private readonly Dictionary<string, bool> _expanded = new()
    {
        ["critical"] = true, ["high"] = true, ["review"] = false, ["info"] = false,
    };
    /// <summary>
    /// Records whether the page on screen was built for a running scan, so OnChanged can choose
    /// between an in-place update and a full rebuild.
    /// </summary>
    private bool _renderedScanning;
    /// <summary>
    /// Set while a redraw is queued on the dispatcher, so a burst of Changed events produces a
    /// single redraw.
    /// </summary>
    private bool _pending;

    public ScanPage()
    {
        // Only vertical scrolling is allowed, so the content is held to the page width and long
        // text wraps instead of scrolling sideways.
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _root,
        };
        // Colours and styles are set with SetResourceReference throughout the page, so they follow
        // the resource dictionary if it is swapped at run time.
        SetResourceReference(BackgroundProperty, "Belrivel.Bg");

        // The handlers are attached on Loaded and detached on Unloaded so that a page loaded more
        // than once never holds duplicate handlers on the static events. RetallyNow is called
        // before the first Render.
        Loaded += (_, _) => { ScanService.Changed += OnChanged; ScanProtectionSource.ScanRequested += OnScanRequested; ScanService.RetallyNow(); Render(); };
        Unloaded += (_, _) => { ScanService.Changed -= OnChanged; ScanProtectionSource.ScanRequested -= OnScanRequested; };
    }

    /// <summary>
    /// Queues StartScan on this page's dispatcher, so the scan is started from the UI thread
    /// whatever thread raised the request.
    /// </summary>
    private void OnScanRequested(object? s, EventArgs e) => Dispatcher.BeginInvoke(StartScan);

    private void OnChanged(object? sender, EventArgs e)
    {
        // Progress ticks fast — coalesce so we redraw once per dispatcher turn.
        if (_pending) return;
        // The flag is set before queuing and cleared at the start of the callback, so a Changed
        // event that arrives during the redraw queues another one.
        _pending = true;
        Dispatcher.BeginInvoke(() =>
        {
            _pending = false;
            // The in-place path needs a layout that was built for scanning. When a scan has just
            // started (IsScanning true, _renderedScanning false), or has just finished, the else
            // branch rebuilds the page.
            if (ScanService.IsScanning && _renderedScanning) UpdateProgress();
            else Render();   // started/ended → re-layout the whole page
        });
    }

    private void StartScan()
    {
        // Ignores the request while a scan is running, so clicking "Scan now" twice or getting a
        // ScanRequested event mid-scan starts nothing new.
        if (ScanService.IsScanning) return;
        // The task is discarded on purpose. The page learns about progress and completion only
        // through ScanService.Changed.
        _ = ScanService.RunAsync(ScanService.IncludeDefender, false);
    }

    private void Render()
    {
        // Rebuilds from scratch in this order: title, subtitle, hero card, results, disabled
        // items, the marked-safe note, then the clear button.
        _root.Children.Clear();
        _root.Children.Add(Text("Scan for Threats", "Belrivel.PageTitle"));
        _root.Children.Add(Text("Checks downloads, startup items, remote-access apps, browsers and your network for signs of malware and scams.", "Belrivel.PageSubtitle"));

        // Captured once per render. The results and the clear button are hidden during a scan even
        // when an earlier result exists.
        _renderedScanning = ScanService.IsScanning;
        _root.Children.Add(_renderedScanning ? ProgressHero() : IdleHero());

        var r = ScanService.Last;
        if (r is not null && !_renderedScanning) RenderResults(r);
        RenderDisabled();
        RenderAllowlistNote();

        if (r is not null && !_renderedScanning)
        {
            var clear = Button("Clear scan results", "Belrivel.SecondaryButton", () =>
            {
                if (Confirm("Clear scan results?", "The list is removed from this page and from Home. Nothing on your PC is changed.")) ScanService.ClearResults();
            });
            clear.HorizontalAlignment = HorizontalAlignment.Left;
            clear.Margin = new Thickness(0, 0, 0, 4);
            _root.Children.Add(clear);
        }
    }

    private void RenderAllowlistNote()
    {
        // Nothing is shown when the count is zero or below.
        if (ScanStore.AllowCount <= 0) return;
        var note = new WrapPanel { Margin = new Thickness(2, 0, 0, 10) };
        // Picks singular or plural: a count of 1 gives "1 item marked safe", and 3 gives "3 items
        // marked safe".
        note.Children.Add(Text($"{ScanStore.AllowCount} item{(ScanStore.AllowCount == 1 ? "" : "s")} marked safe — they are not shown in results.  ", "Belrivel.Muted"));
        note.Children.Add(LinkButton("Show them again", () =>
        {
            if (Confirm("Show items you marked safe again?", "They will appear in the next scan.")) ScanService.ResetMarkedSafe();
        }));
        _root.Children.Add(note);
    }

    private Border IdleHero()
    {
        var last = ScanService.Last;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var left = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        if (last is null)
        {
            left.Children.Add(Text("No scan yet", "Belrivel.CardTitle"));
            left.Children.Add(Text("A scan takes about 1–2 minutes, plus a few minutes for the Microsoft Defender quick scan.", "Belrivel.Muted"));
        }
        else
        {
            // Only Critical and High findings count as bad here. Review items change the heading
            // colour below but do not make it red.
            var bad = last.Critical + last.High;
            var heading = Text("Last scan " + ScanText.Ago(last.StartedAt) + " · " + ScanText.Summary(last), "Belrivel.CardTitle");
            // Any Critical or High finding makes the heading red. Otherwise any Review finding
            // gives the normal title colour, and only a result with neither is shown in the safe
            // colour. For example, Critical 0, High 0 and Review 2 gives the title colour.
            heading.SetResourceReference(TextBlock.ForegroundProperty, bad > 0 ? "Belrivel.Danger" : last.Review > 0 ? "Belrivel.TextTitle" : "Belrivel.Safe");
            left.Children.Add(heading);
            left.Children.Add(WithMargin(Text(
                (last.Daily ? "Daily scan (automatic)" : "Took " + ScanText.Duration(last.DurationMs))
                + $" · {last.FilesChecked:N0} files, {last.StartupChecked} startup items, {last.ExtensionsChecked} browser extensions checked"
                + (last.DefenderScanRan ? " · Defender quick scan done" : ""), "Belrivel.Muted"), 0, 2, 0, 0));
            // At most three notes are shown, and the rest are left out.
            foreach (var n in last.Notes.Take(3)) left.Children.Add(WithMargin(Text(n, "Belrivel.Muted"), 0, 2, 0, 0));
        }

        // The checkbox writes straight into ScanService.IncludeDefender, which StartScan reads the
        // next time a scan is launched.
        var defender = CheckBox("Include Microsoft Defender quick scan", ScanService.IncludeDefender,
            v => ScanService.IncludeDefender = v);
        defender.Margin = new Thickness(0, 8, 0, 0);
        left.Children.Add(defender);

        var daily = CheckBox("Scan daily when the PC is idle (quiet, without Defender)", ScanService.DailyEnabled,
            v => ScanService.DailyEnabled = v);
        daily.Margin = new Thickness(0, 4, 0, 0);
        left.Children.Add(daily);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // Clicking this button goes through the same guarded StartScan as a ScanRequested event.
        var go = Button("Scan now", "Belrivel.PrimaryButton", StartScan);
        go.FontSize = 15;
        go.Padding = new Thickness(24, 10, 24, 10);
        go.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(go, 1);
        grid.Children.Add(go);

        return Card(grid);
    }

    private Border ProgressHero()
    {
        var stack = new StackPanel();

        // The progress text starts empty and is filled by the UpdateProgress call at the end of
        // this method.
        _pTitle = Text("", "Belrivel.CardTitle");
        stack.Children.Add(_pTitle);

        _pBar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 8, 0, 6), BorderThickness = new Thickness(0) };
        _pBar.SetResourceReference(Control.ForegroundProperty, "Belrivel.Primary");
        _pBar.SetResourceReference(Control.BackgroundProperty, "Belrivel.SurfaceVariant");
        stack.Children.Add(_pBar);

        _pLeft = Text("", "Belrivel.Body");
        stack.Children.Add(_pLeft);
        _pStep = Text("", "Belrivel.Muted");
        _pStep.TextTrimming = TextTrimming.CharacterEllipsis;
        _pStep.TextWrapping = TextWrapping.NoWrap;
        stack.Children.Add(WithMargin(_pStep, 0, 2, 0, 0));

        // Cancel goes straight to ScanService. The page returns to the idle layout only when the
        // resulting Changed event triggers a Render.
        var cancel = Button("Cancel", "Belrivel.SecondaryButton", ScanService.Cancel);
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(cancel);

        // Fills the newly created controls at once, so the card never appears blank before the
        // first progress event.
        UpdateProgress();
        return Card(stack);
    }

    /// <summary>Update the live progress in place — no full re-render (keeps it smooth).</summary>
    private void UpdateProgress()
    {
        // Before the service reports any progress, this shows 0% with "Starting…".
        var p = ScanService.Progress ?? new ScanProgress(0, null, "Starting…");
        // Returns without doing anything if the progress card has not been built yet.
        if (_pTitle is null || _pBar is null || _pLeft is null || _pStep is null) return;
        _pTitle.Text = (ScanService.IsDailyRun ? "Daily scan · " : "Scanning · ") + p.Percent + "%";
        _pBar.Value = p.Percent;
        _pLeft.Text = ScanText.TimeLeft(p.SecondsLeft);
        _pStep.Text = p.Step;
    }

    private void RenderResults(ScanResult r)
    {
        // The whole label is upper-cased, including the month name produced by the date format in
        // the current culture.
        _root.Children.Add(Text($"RESULTS OF YOUR SCAN ON {r.StartedAt:d MMM, HH:mm}".ToUpperInvariant()
            + (r.Daily ? " · DAILY SCAN" : ""), "Belrivel.SectionLabel"));

        // The "No threats found" card appears whenever there are no Critical, High or Review
        // findings. Info-only results still get it, with a sentence pointing to the list below.
        if (r.Critical + r.High + r.Review == 0)
        {
            var stack = new StackPanel();
            var ok = Text("No threats found", "Belrivel.CardTitle");
            ok.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Safe");
            stack.Children.Add(ok);
            stack.Children.Add(Text(r.InfoCount > 0
                ? "A few things are listed below just so you know about them."
                : "Nothing suspicious in the places this scan looks.", "Belrivel.Muted"));
            var card = Card(stack);
            card.SetResourceReference(Border.BackgroundProperty, "Belrivel.SafeSoft");
            _root.Children.Add(card);
        }
        else
        {
            var counts = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            // A chip is added only for a count above zero, so a result with 2 High and 0 Critical
            // shows no Critical chip.
            if (r.Critical > 0) counts.Children.Add(CountChip($"{r.Critical} critical", Severity.Critical, false));
            if (r.High > 0) counts.Children.Add(CountChip($"{r.High} high risk", Severity.High, false));
            if (r.Review > 0) counts.Children.Add(CountChip($"{r.Review} to review", Severity.Review, false));
            if (r.InfoCount > 0) counts.Children.Add(CountChip($"{r.InfoCount} info", Severity.Info, false));
            _root.Children.Add(counts);
        }

        // AddGroup skips any group with no items, so only the severities that occur get a card.
        AddGroup("critical", "Critical threats", r.Items.Where(i => i.Severity == Severity.Critical).ToList());
        AddGroup("high", "High risk", r.Items.Where(i => i.Severity == Severity.High).ToList());
        // Warning, Review and the Medium and Low that ScanResult.Review counts share one group, and
        // the Info group takes every severity up to Info, which relies on the enum order. Each
        // finding should land in exactly one group, so a new Severity value must fit these ranges.
        AddGroup("review", "To review", r.Items.Where(i => i.Severity is Severity.Review or Severity.Warning or Severity.Medium or Severity.Low).ToList());
        AddGroup("info", "Good to know", r.Items.Where(i => i.Severity <= Severity.Info).ToList());

        // The advice panel follows the groups and appears only when at least one Critical or High
        // finding exists.
        if (r.Critical + r.High > 0) _root.Children.Add(AdvicePanel(r));
    }

    private void AddGroup(string key, string title, List<Finding> items)
    {
        // An empty group adds nothing to the page, not even a collapsed heading.
        if (items.Count == 0) return;
        // A key missing from _expanded reads as false, so that group starts collapsed.
        var open = _expanded.GetValueOrDefault(key);

        var stack = new StackPanel();
        var grid = new Grid { Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // The arrow glyph switches with the open state. It uses the icon style, so the character
        // is drawn from that style's font.
        var arrow = Text(open ? "\uE70D" : "\uE76C", "Belrivel.Icon");
        arrow.FontSize = 12;
        arrow.Margin = new Thickness(0, 0, 8, 0);
        arrow.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.TextMuted");
        grid.Children.Add(arrow);
        var heading = Text($"{title} · {items.Count}", "Belrivel.CardTitle");
        // The heading turns red if any item in the group is High or above. Like the filters in
        // RenderResults, this depends on the order of the Severity enum.
        if (items.Max(i => i.Severity) >= Severity.High) heading.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Danger");
        Grid.SetColumn(heading, 1);
        grid.Children.Add(heading);
        // The toggle is kept in _expanded for the life of this page instance and survives the full
        // Render that follows, so a group stays open across later redraws.
        grid.MouseLeftButtonUp += (_, _) => { _expanded[key] = !open; Render(); };
        stack.Children.Add(grid);

        // Items are drawn only for an open group, and each one is preceded by a divider.
        if (open)
            foreach (var f in items)
            {
                stack.Children.Add(Divider());
                stack.Children.Add(Row(f));
            }

        _root.Children.Add(Card(stack));
    }

    private FrameworkElement Row(Finding f)
    {
        var stack = new StackPanel();

        var badge = new WrapPanel();
        // The small chip variant has no outer margin, so it sits tightly against the category text
        // beside it.
        badge.Children.Add(CountChip(Core.Theme.ThemeManager.SeverityLabel(f.Severity), f.Severity, true));
        badge.Children.Add(WithMargin(Text(f.Category, "Belrivel.Muted"), 8, 0, 0, 0));
        ((FrameworkElement)badge.Children[1]).VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(badge);

        var title = Text(f.Title, "Belrivel.CardTitle");
        title.FontSize = 13.5;
        stack.Children.Add(WithMargin(title, 0, 4, 0, 0));

        // Empty Detail or Advice strings are skipped. The Length check requires both to be
        // non-null.
        if (f.Detail.Length > 0) stack.Children.Add(WithMargin(Text(f.Detail, "Belrivel.Muted"), 0, 2, 0, 0));
        if (f.Advice.Length > 0) stack.Children.Add(WithMargin(Text(f.Advice, "Belrivel.Body"), 0, 4, 0, 0));

        // The status line stays collapsed until an action fails and ApplyOutcome shows the error.
        var status = Text("", "Belrivel.Muted");
        status.Visibility = Visibility.Collapsed;

        var bar = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Disables every button in this row while an action runs, so a second click cannot start
        // the same change twice.
        void SetBusy(bool on)
        {
            foreach (var b in bar.Children.OfType<Button>()) b.IsEnabled = !on;
        }
        void ApplyOutcome(string msg, bool bad)
        {
            status.Text = msg;
            status.Visibility = Visibility.Visible;
            status.SetResourceReference(TextBlock.ForegroundProperty, bad ? "Belrivel.Danger" : "Belrivel.TextMuted");
        }

        // The Delete button appears only when the finding allows deletion and also has a path.
        if (f.Actions.HasFlag(FindingActions.Delete) && f.Path is not null)
            bar.Children.Add(SmallButton("Delete", "Belrivel.DangerButton", async () =>
            {
                if (!Confirm("Move this file to the Recycle Bin?", f.Path + "\n\nYou can get it back from the Recycle Bin if you need it.")) return;
                SetBusy(true);
                // The recycle-bin move runs on the thread pool so the UI stays responsive. The
                // continuation runs back on the UI thread.
                var result = await Task.Run(() => ScanActions.DeleteToRecycleBin(f.Path));
                SetBusy(false);
                // The recycle is journaled only when the message matches this exact text. Any
                // successful result still resolves the finding.
                if (result.Ok) { if (result.Message == "Moved to the Recycle Bin.") ScanActions.JournalRecycled(f.Path); ScanService.Resolve(f); }
                else ApplyOutcome(result.Message, true);
            }));

        if (f.Actions.HasFlag(FindingActions.Disable))
            bar.Children.Add(SmallButton("Disable", "Belrivel.SecondaryButton", async () =>
            {
                // ScanActions supplies the wording for the confirmation and whether administrator
                // approval will be needed.
                var (title, body, needsAdmin) = ScanActions.DescribeDisable(f);
                if (!ConfirmChange(title, body, needsAdmin)) return;
                SetBusy(true);
                var result = await ScanActions.DisableAsync(f);
                SetBusy(false);
                // After a successful disable, the finding is resolved and the disabled list is
                // announced as changed, which affects the "Disabled by Belrivel" card.
                if (result.Ok) { ScanService.Resolve(f); ScanService.NotifyDisabledChanged(); }
                else ApplyOutcome(result.Message, true);
            }));

        if (f.Actions.HasFlag(FindingActions.OpenAppsFeatures))
            bar.Children.Add(SmallButton("Open Apps & features", "Belrivel.SecondaryButton", ScanActions.OpenAppsFeatures));
        if (f.Actions.HasFlag(FindingActions.OpenWindowsSecurity))
            bar.Children.Add(SmallButton("Open Protection history", "Belrivel.SecondaryButton", ScanActions.OpenWindowsSecurity));
        if (f.Actions.HasFlag(FindingActions.OpenBrowserExtensions))
            bar.Children.Add(SmallButton("Open extensions", "Belrivel.SecondaryButton", () => ScanActions.OpenBrowserExtensions(f)));
        if (f.Actions.HasFlag(FindingActions.OpenNetworkSettings))
            bar.Children.Add(SmallButton("Network settings", "Belrivel.SecondaryButton", ScanActions.OpenNetworkSettings));
        if (f.Actions.HasFlag(FindingActions.OpenLocation) && f.Path is not null)
            bar.Children.Add(SmallButton("Open location", "Belrivel.SecondaryButton", () => ScanActions.OpenLocation(f.Path)));
        if (f.Actions.HasFlag(FindingActions.MarkSafe))
            bar.Children.Add(SmallButton("Mark safe", "Belrivel.SecondaryButton", () =>
            {
                // Only High or above asks for confirmation. Lower severities are marked safe on
                // the first click.
                if (f.Severity >= Severity.High && !Confirm("Mark this as safe?",
                    "Belrivel won't warn you about it again. Only do this if you are sure you know what it is.")) return;
                ScanService.MarkSafe(f);
            }));

        // A finding without any actions gets no button bar at all.
        if (bar.Children.Count > 0) 
            stack.Children.Add(bar);
        // The status line is always added, so a later failure message has a place to appear
        // without rebuilding the row.
        stack.Children.Add(WithMargin(status, 0, 4, 0, 0));

        stack.Margin = new Thickness(0, 8, 0, 2);
        return stack;
    }

    private Border AdvicePanel(ScanResult r)
    {
        var stack = new StackPanel();
        var title = Text("What to do now", "Belrivel.CardTitle");
        title.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Danger");
        stack.Children.Add(title);
        foreach (var a in new[]
        {
            "Deal with the Critical and High items above first: Delete files, Disable startup items, uninstall apps you didn't install.",
            "If someone on a phone call asked you to install an app, open a file or share a code, hang up — it is a scam.",
            "Until these are fixed, don't log in to your bank from this PC. Change important passwords from your phone.",
            "If threats come back after you remove them, run a Microsoft Defender full or offline scan from Windows Security.",
        }) stack.Children.Add(WithMargin(Text("•  " + a, "Belrivel.Body"), 0, 4, 0, 0));

        // The panel is built directly instead of with Card so it can take the danger background
        // and border colours.
        var border = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 10), Child = stack };
        border.SetResourceReference(Border.BackgroundProperty, "Belrivel.DangerSoft");
        border.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Danger");
        return border;
    }

    private void RenderDisabled()
    {
        // The disabled list is shown whether a scan is running or not, and whether results exist
        // or not.
        var disabled = ScanStore.DisabledEntries;
        if (disabled.Count == 0) return;
        _root.Children.Add(DisabledCard(disabled));
    }

    private Border DisabledCard(IReadOnlyList<DisabledEntry> disabled)
    {
        var list = new StackPanel();
        list.Children.Add(Text($"Disabled by Belrivel · {disabled.Count}", "Belrivel.CardTitle"));
        list.Children.Add(Text("Restore puts an item back exactly as it was.", "Belrivel.Muted"));
        // The newest entries are listed first.
        foreach (var e in disabled.OrderByDescending(x => x.At))
        {
            list.Children.Add(Divider());
            var row = new Grid { Margin = new Thickness(0, 6, 0, 2) };
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var text = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            text.Children.Add(Text(e.Title, "Belrivel.Body"));
            var when = Text($"Disabled {e.At:d MMM, HH:mm}", "Belrivel.Muted");
            text.Children.Add(when);
            row.Children.Add(text);

            // The variable is declared first so the click handler can refer to the button it
            // belongs to.
            Button? btn = null;
            btn = SmallButton("Restore", "Belrivel.SecondaryButton", async () =>
            {
                var (title, body, needsAdmin) = ScanActions.DescribeRestore(e);
                if (!ConfirmChange(title, body, needsAdmin)) return;
                btn!.IsEnabled = false;
                ScanActions.Outcome r;
                // The finally block turns the button back on even if RestoreAsync throws. The
                // exception then reaches the catch in SmallButton, which logs it.
                try { r = await ScanActions.RestoreAsync(e); }
                finally { btn.IsEnabled = true; }
                // A failure message replaces the "Disabled …" timestamp in that row and is shown
                // in the danger colour.
                if (r.Ok) ScanService.NotifyDisabledChanged();
                else { when.Text = r.Message; when.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Danger"); }
            });
            btn.VerticalAlignment = VerticalAlignment.Center;
            btn.Margin = new Thickness(0);
            Grid.SetColumn(btn, 1);
            row.Children.Add(btn);
            list.Children.Add(row);
        }
        return Card(list);
    }

    ////////////   helpers   ////////////

    private static TextBlock Text(string text, string style)
    {
        // The style is applied as a resource reference, so the named style does not need to exist
        // when this runs.
        var t = new TextBlock { Text = text };
        t.SetResourceReference(FrameworkElement.StyleProperty, style);
        return t;
    }

    private static T WithMargin<T>(T e, double l, double t, double r, double b) where T : FrameworkElement
    {
        e.Margin = new Thickness(l, t, r, b);
        return e;
    }

    private static Border Card(UIElement child)
    {
        var b = new Border { Child = child };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Card");
        return b;
    }

    private static Border Divider()
    {
        var d = new Border { Height = 1, Margin = new Thickness(0, 8, 0, 0) };
        d.SetResourceReference(Border.BackgroundProperty, "Belrivel.Border");
        return d;
    }

    /// <summary>
    /// Safe, Info and the warning-level severities each have their own colours. Critical, High and
    /// any other value fall through to the danger colours. The small variant drops the right and
    /// bottom margin that the count chips use.
    /// </summary>
    private static Border CountChip(string text, Severity s, bool small = false)
    {
        var t = new TextBlock { Text = text, FontSize = small ? 11 : 12.5, FontWeight = FontWeights.SemiBold };
        t.SetResourceReference(TextBlock.ForegroundProperty, s switch
        {
            Severity.Safe => "Belrivel.Safe",
            Severity.Info => "Belrivel.TextMuted",
            Severity.Warning or Severity.Review or Severity.Medium or Severity.Low => "Belrivel.Warning",
            _ => "Belrivel.Danger",
        });
        var b = new Border { Child = t, Margin = new Thickness(0, 0, small ? 0 : 8, small ? 0 : 4) };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Chip");
        b.SetResourceReference(Border.BackgroundProperty, s switch
        {
            Severity.Safe => "Belrivel.SafeSoft",
            Severity.Info => "Belrivel.SurfaceVariant",
            Severity.Warning or Severity.Review or Severity.Medium or Severity.Low => "Belrivel.WarningSoft",
            _ => "Belrivel.DangerSoft",
        });
        return b;
    }

    private static Button Button(string text, string style, Action onClick)
    {
        var b = new Button { Content = text };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Exceptions thrown by the action are logged under "scan.ui" and then caught, so a failing
    /// action never escapes the click handler.
    /// </summary>
    private static Button SmallButton(string text, string style, Func<Task> onClick)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 6, 8, 0), FontSize = 12.5 };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        b.Click += async (_, _) => { try { await onClick(); } catch (Exception ex) { Log.Error("scan.ui", ex); } };
        return b;
    }
    /// <summary>
    /// Wraps a synchronous action as a completed task, so it gets the same exception logging as the
    /// async overload.
    /// </summary>
    private static Button SmallButton(string text, string style, Action onClick) =>
        SmallButton(text, style, () => { onClick(); return Task.CompletedTask; });

    private static Button LinkButton(string text, Action onClick)
    {
        var label = new TextBlock { Text = text, TextDecorations = TextDecorations.Underline, FontSize = 12.5 };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Primary");
        // The replacement template contains only a ContentPresenter, so the button draws just its
        // underlined label with none of the normal button chrome.
        var b = new Button { Content = label, Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, Template = LinkTemplate() };
        b.Click += (_, _) => onClick();
        return b;
    }

    private static ControlTemplate LinkTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        t.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        return t;
    }

    private static CheckBox CheckBox(string text, bool value, Action<bool> onChange)
    {
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        label.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Muted");
        // IsChecked is set before the handlers are attached, so creating the checkbox does not
        // call onChange.
        var c = new CheckBox { Content = label, IsChecked = value, VerticalContentAlignment = VerticalAlignment.Center };
        c.Checked += (_, _) => onChange(true);
        c.Unchecked += (_, _) => onChange(false);
        return c;
    }

    /// <summary>A yes/no prompt that always names the change and stays honest about admin.</summary>
    private bool ConfirmChange(string title, string body, bool needsAdmin) =>
        Confirm(title, body.TrimEnd() + (needsAdmin ? "\n\nWindows will ask for administrator approval next." : "") + "\n\nContinue?");

    private bool Confirm(string title, string body)
    {
        // Falls back to the application's main window when the page is not currently inside a
        // window. The dialog defaults to No, and the method returns true only for Yes.
        var owner = Window.GetWindow(this) ?? Application.Current.MainWindow;
        return Core.Theme.BelrivelDialog.Show(owner, body, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }
}
