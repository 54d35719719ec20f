/*
 * Draws the Scam Radar inbox from the shared state in ScamRadar: a region picker, a notification
 * switch, severity and channel filter toggles, view tabs and one card per alert. The page itself
 * keeps only view state: the chosen tab, which cards are expanded, and the time of the previous
 * visit, which decides the "New" chip. Every user action writes to ScamRadar. The page redraws
 * when ScamRadar.Changed fires, which it listens to only while loaded, and also directly after a
 * tab switch, on being shown and after the feed loads. Render rebuilds filters, tabs and list from
 * scratch, so any handler may call it again.
 */
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.Shield.Radar;

/// <summary>The Scam Radar inbox: the alerts for the user's region after their filter, with read,
/// saved, share and the tray-notice switch. All state lives in ScamRadar.</summary>
internal sealed class ScamRadarPage : Grid
{
    /// <summary>
    /// Tab names that double as the values of _view. The switch in Render matches these exact
    /// strings, so a renamed tab falls through to the default Filtered branch.
    /// </summary>
    private static readonly string[] Views = { "Latest", "All", "Unread", "Saved" };

    private readonly ComboBox _region = new() { MinWidth = 220, Margin = new Thickness(0, 0, 12, 6) };
    private readonly CheckBox _notify = Ui.Check("Tell me when a high-risk scam starts spreading", ScamRadar.NotifyEnabled);
    private readonly WrapPanel _filters = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly WrapPanel _tabs = new() { Margin = new Thickness(0, 10, 0, 6) };
    private readonly StackPanel _list = new();
    /// <summary>
    /// Ids of the cards currently expanded. The set lives on the page, so it survives redraws but
    /// not a new page instance. Ordinal comparison matches ids exactly.
    /// </summary>
    private readonly HashSet<string> _open = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts at "Latest" for every new page and is never stored in ScamRadar.
    /// </summary>
    private string _view = "Latest";
    /// <summary>
    /// The time BeginVisit returned when the page was last shown. It stays MinValue until the first
    /// visit and is passed to IsNew for the "New" chip.
    /// </summary>
    private DateTime _previousVisit = DateTime.MinValue;

    public ScamRadarPage()
    {
        var col = new StackPanel();
        col.Children.Add(Ui.Title("Scam Radar"));
        col.Children.Add(Ui.Subtitle("New scams going around, how they work, the red flags and what to do. Warn your family before the message reaches them."));

        _region.Items.Add(new ComboBoxItem { Content = "Worldwide", Tag = ScamRadar.Worldwide });
        _region.Items.Add(new ComboBoxItem { Content = "All India", Tag = ScamRadar.Nationwide });
        foreach (var (code, name) in ScamRadar.States) _region.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        // If no item's Tag equals the stored region, FirstOrDefault yields null and nothing is
        // selected. This runs before SelectionChanged is hooked, so the initial selection is not
        // written back to Region.
        _region.SelectedItem = _region.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == ScamRadar.Region);
        // Only a real ComboBoxItem selection is written, so a cleared selection (null) leaves
        // Region unchanged.
        _region.SelectionChanged += (_, _) => { if (_region.SelectedItem is ComboBoxItem i) ScamRadar.Region = (string)i.Tag; };
        _notify.Checked += (_, _) => ScamRadar.NotifyEnabled = true;
        _notify.Unchecked += (_, _) => ScamRadar.NotifyEnabled = false;

        col.Children.Add(Ui.Card(Ui.Column(Ui.Wrap(Ui.Gap(Ui.Muted("Region"), 0, 4, 8, 6), _region, _notify), _filters)));
        col.Children.Add(_tabs);
        col.Children.Add(_list);
        Children.Add(Ui.ScrollPage(col));

        // BeginInvoke queues Render on this page's dispatcher, so the handler works whichever
        // thread raises Changed.
        EventHandler changed = (_, _) => Dispatcher.BeginInvoke(new Action(Render));
        // Subscribed only while the page is in the visual tree, so the event stops holding and
        // redrawing a page that has been unloaded.
        Loaded += (_, _) => ScamRadar.Changed += changed;
        Unloaded += (_, _) => ScamRadar.Changed -= changed;
        // Each opening of the page is one visit: what arrived since the previous one is marked new.
        IsVisibleChanged += async (_, _) =>
        {
            // Hiding the page also raises IsVisibleChanged; only becoming visible counts as a
            // visit.
            if (!IsVisible) return;
            // BeginVisit has to run before Render so the cards compare against the previous visit
            // time and not against the current one.
            _previousVisit = ScamRadar.BeginVisit();
            Render();
            // The first Render shows the cached feed or the loading card; the second shows the
            // feed after LoadAsync finishes. An extra redraw does no harm because Render rebuilds
            // everything.
            await ScamRadar.LoadAsync();
            Render();
        };
        Render();
    }

    private void Render()
    {
        // Filters are rebuilt on every render because whether "Show all" appears depends on
        // FilterActive.
        RenderFilters();
        _tabs.Children.Clear();
        _list.Children.Clear();
        var feed = ScamRadar.Current;
        // With no feed yet, the tabs and list stay empty apart from the loading card.
        if (feed is null)
        {
            _list.Children.Add(Ui.Card(Ui.Muted("Loading the latest scam alerts... If this stays empty, check your internet connection.")));
            return;
        }

        foreach (var v in Views)
        {
            // Each lambda captures its own v. A tab switch changes no ScamRadar state, so nothing
            // raises Changed and Render is called here directly.
            var b = Ui.Small(v, (_, _) => { _view = v; Render(); });
            b.FontWeight = v == _view ? FontWeights.SemiBold : FontWeights.Normal;
            b.Margin = new Thickness(0, 0, 6, 6);
            _tabs.Children.Add(b);
        }

        List<RadarAlert> items;
        bool fallback = false;
        switch (_view)
        {
            // Only the Latest view can report fallback, meaning the list holds older alerts
            // because none are recent, as the notice below says.
            case "Latest": (items, fallback) = ScamRadar.Latest(feed); break;
            case "Unread": items = ScamRadar.Unread(feed); break;
            case "Saved": items = ScamRadar.Saved(feed); break;
            default: items = ScamRadar.Filtered(feed); break;
        }
        // "Mark all read" marks just the items captured for this view, not the whole feed, and is
        // never offered on Saved.
        if (_view != "Saved" && items.Count > 0)
        {
            var markAll = Ui.Small("Mark all read", (_, _) => ScamRadar.MarkAllRead(items));
            markAll.Margin = new Thickness(12, 0, 6, 6);
            _tabs.Children.Add(markAll);
        }

        // The fallback note appears only when there is something to show; an empty list gets the
        // view-specific message instead.
        if (fallback && items.Count > 0)
            _list.Children.Add(Ui.Gap(Ui.Muted("No new scams in the last week - these are the most recent ones."), bottom: 8));
        if (items.Count == 0)
            _list.Children.Add(Ui.Card(Ui.Muted(_view switch
            {
                "Saved" => "No saved alerts. Press Save on an alert to keep it here.",
                "Unread" => "You have read every alert.",
                _ => ScamRadar.FilterActive ? "No alerts match your filter." : "No alerts for your region yet.",
            })));
        foreach (var a in items) _list.Children.Add(Ui.Gap(AlertCard(a), bottom: 8));
    }

    private void RenderFilters()
    {
        _filters.Children.Clear();
        _filters.Children.Add(Ui.Gap(Ui.Muted("Show"), 0, 4, 8, 6));
        // Each toggle writes directly to ScamRadar; the resulting redraw rebuilds these toggles
        // with their new state.
        foreach (var s in ScamRadar.Severities) _filters.Children.Add(Toggle(ScamRadar.SeverityLabel(s), ScamRadar.SevOn(s), on => ScamRadar.SetSevOn(s, on)));
        foreach (var c in ScamRadar.Channels) _filters.Children.Add(Toggle(ScamRadar.ChannelLabel(c), ScamRadar.ChanOn(c), on => ScamRadar.SetChanOn(c, on)));
        if (ScamRadar.FilterActive) _filters.Children.Add(Ui.Small("Show all", (_, _) => ScamRadar.ResetFilter()));
    }

    /// <summary>
    /// Checked and Unchecked fire only for changes made after these handlers are attached, and each
    /// one forwards the new state to set.
    /// </summary>
    private static CheckBox Toggle(string label, bool on, Action<bool> set)
    {
        var c = Ui.Check(label, on);
        c.Checked += (_, _) => set(true);
        c.Unchecked += (_, _) => set(false);
        return c;
    }

    private Border AlertCard(RadarAlert a)
    {
        // These three values are read once while the card is built. A change takes effect only
        // when Render rebuilds the card.
        bool read = ScamRadar.IsRead(a.Id), saved = ScamRadar.IsSaved(a.Id), open = _open.Contains(a.Id);
        // Severity strings "high" and "medium" select colour resource keys. Any other value gets
        // the muted colours.
        var (fg, bg) = a.Severity switch
        {
            "high" => ("Belrivel.Danger", "Belrivel.DangerSoft"),
            "medium" => ("Belrivel.Warning", "Belrivel.WarningSoft"),
            _ => ("Belrivel.TextMuted", "Belrivel.SurfaceVariant"),
        };
        var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        if (ScamRadar.IsNew(a, _previousVisit)) chips.Children.Add(Ui.Chip("New", "Belrivel.Primary", "Belrivel.SurfaceVariant"));
        chips.Children.Add(Ui.Chip(ScamRadar.SeverityLabel(a.Severity), fg, bg));
        chips.Children.Add(Ui.Chip(ScamRadar.ChannelLabel(a.Channel), "Belrivel.TextMuted", "Belrivel.SurfaceVariant"));
        chips.Children.Add(Ui.Chip(ScamRadar.ScopeLabel(a), "Belrivel.TextMuted", "Belrivel.SurfaceVariant"));
        // The "Since" chip appears only when the alert carries a non-empty Since value.
        if (a.Since.Length > 0) chips.Children.Add(Ui.Chip("Since " + a.Since, "Belrivel.TextMuted", "Belrivel.SurfaceVariant"));

        var title = Ui.CardTitle(a.Title);
        title.TextWrapping = TextWrapping.Wrap;
        // A semi-bold title marks an unread alert.
        title.FontWeight = read ? FontWeights.Normal : FontWeights.SemiBold;
        var panel = Ui.Column(chips, title);

        // An expanded card shows every non-empty section. A collapsed card shows only the teaser,
        // and nothing at all when Teaser returns null.
        if (open)
        {
            if (a.Summary.Length > 0) panel.Children.Add(Ui.Gap(Ui.Text(a.Summary), top: 4));
            if (a.HowItWorks.Length > 0) { panel.Children.Add(Ui.Section("HOW IT WORKS")); panel.Children.Add(Ui.Text(a.HowItWorks)); }
            if (a.RedFlags.Count > 0) { panel.Children.Add(Ui.Section("RED FLAGS")); Ui.Bullets(panel, a.RedFlags); }
            if (a.WhatToDo.Count > 0) { panel.Children.Add(Ui.Section("WHAT TO DO")); Ui.Bullets(panel, a.WhatToDo); }
        }
        else if (ScamRadar.Teaser(a.Summary) is { } teaser) panel.Children.Add(Ui.Muted(teaser));

        var status = Ui.Status();
        var actions = Ui.Wrap(
            Ui.Small(open ? "Less" : "Read more", (_, _) =>
            {
                // Remove returns false when the id was absent, so this line toggles the card:
                // collapse if it was open, expand if it was closed.
                if (!_open.Remove(a.Id)) _open.Add(a.Id);
                // MarkRead raises Changed, which redraws; without a change the card is redrawn here.
                if (!ScamRadar.MarkRead(a.Id)) Render();
            }),
            Ui.Small(saved ? "Saved" : "Save", (_, _) => ScamRadar.ToggleSaved(a.Id), saved ? "\uE735" : "\uE734"),
            Ui.Small("Copy warning for family", (_, _) =>
            {
                // The result appears in this card's own status line, not in a page-wide one.
                bool ok = Ui.Copy(ScamRadar.FamilyWarning(a));
                Ui.Show(status, ok ? "Copied - paste it into WhatsApp or SMS." : "Could not copy - another app is using the clipboard. Try again.");
            }, "\uE8C8"));
        // The Source button appears only on an expanded card whose Source is non-empty.
        if (open && a.Source is { Length: > 0 } src) actions.Children.Add(Ui.Small("Source", (_, _) => Ui.OpenUrl(src), "\uE774"));
        actions.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(actions);
        panel.Children.Add(status);

        var card = Ui.Card(panel);
        // Only unread high-severity cards get the danger border. Once the alert is read, the
        // rebuilt card loses it.
        if (a.Severity == "high" && !read) card.SetResourceReference(Border.BorderBrushProperty, fg);
        return card;
    }
}
