/*
 * Builds the Safe Pay home page as one scrolling column of four cards: a remote-access check,
 * filterable tiles of verified sites, the user's own hosts, and an explanation with an optional
 * desktop-shortcut button. The constructor lays out the cards, starts loading the threat feed,
 * renders the tiles and the custom list, and re-runs the remote-access check each time the page
 * becomes visible. The search box and the category buttons share `_search` and `_category`, and
 * every change re-renders the tiles from scratch. An address the user types passes through
 * `SafePayPolicy.Decide` with threat-feed lookups before its host is stored in `SafeSites.Custom`.
 * Both tiles and custom rows open their site through `SafePayFeature.Open`.
 */
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.Shield.SafePay;

/// <summary>Safe Pay's home screen: a pre-use check (Belrivel.Core.RemoteTools), the verified
/// banking sites, and the user's extra sites. The in-window protections live in SafeBrowserWindow.</summary>
internal sealed class SafePayPage : Grid
{
    /// <summary>
    /// Cap on user-added hosts. `AddCustom` checks it only after the policy checks, so a blocked or
    /// already-verified address gets that message even when the list is full.
    /// </summary>
    private const int MaxCustom = 50;

    /// <summary>
    /// Content of the check card. If `Ui.Card` puts it directly inside a `Border`, `Recolour` tints
    /// that border; otherwise the colours never change.
    /// </summary>
    private readonly StackPanel _check = new();
    private readonly WrapPanel _tiles = new();
    private readonly StackPanel _custom = new();

    private readonly TextBox _search = Ui.Input();
    private readonly TextBox _addBox = Ui.Input();
    private readonly TextBlock _addStatus = Ui.Status();
    private readonly TextBlock _shortcutStatus = Ui.Status();

    /// <summary>
    /// An empty string means "All". It is set by the filter buttons and read by `RenderTiles`, and
    /// it starts empty to match the initially bold "All" button.
    /// </summary>
    private string _category = "";

    public SafePayPage()
    {
        var col = new StackPanel();
        col.Children.Add(Ui.Title("Safe Pay"));
        col.Children.Add(Ui.Subtitle("Open your bank, UPI, card and tax sites in a sealed window: verified sites only, hidden from screen capture, no extensions, nothing kept after you close it."));

        // The check card starts empty and stays empty until the page is first shown and
        // `RefreshCheckAsync` fills it.
        col.Children.Add(Ui.Gap(Ui.Card(_check), bottom: 10));

        col.Children.Add(BuildSites());
        col.Children.Add(Ui.Gap(BuildCustom(), top: 10));
        col.Children.Add(Ui.Gap(BuildHow(), top: 10));

        Children.Add(Ui.ScrollPage(col));

        // Re-runs the check on every show, so a remote-access app started or closed while the page
        // was hidden is picked up when the user comes back.
        IsVisibleChanged += async (_, _) => { if (IsVisible) await RefreshCheckAsync(); };
        // Load the threat feed used when checking sites the user adds.
        _ = ThreatFeed.LoadAsync();
        // At construction the search text and category are both empty, so every verified site gets
        // a tile.
        RenderTiles();
        RenderCustom();
    }

    private async Task RefreshCheckAsync()
    {
        // The process scan runs on the thread pool so the window stays responsive. The await
        // resumes on the UI thread, where `_check` can be changed.
        IReadOnlyList<RemoteTool> running;
        // A failing process scan shows that nothing could be checked, never the clear state.
        try { running = await Task.Run(RemoteTools.RunningNow); }
        catch (Exception ex)
        {
            Log.Write("safepay", "remote-tool check failed: " + ex.Message);
            _check.Children.Clear();
            _check.Children.Add(Ui.Column(
                Ui.CardTitle("Could not check for remote-access apps"),
                Ui.Muted("Safe Pay could not see which apps are running. Close AnyDesk, TeamViewer, RustDesk or similar apps yourself before banking.")));
            // A failed scan uses the danger colours, the same as a detected app.
            Recolour(clearRoom: false);
            return;
        }

        _check.Children.Clear();
        // The room counts as clear only when the scan returned no tools at all.
        bool clearRoom = running.Count == 0;
        var icon = Ui.Icon(clearRoom ? "\uE930" : "\uE7BA", 22, clearRoom ? "Belrivel.Safe" : "Belrivel.Danger");
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;

        var text = clearRoom
            ? Ui.Column(
                Ui.CardTitle("Ready for safe banking"),
                Ui.Muted("No remote-access app (AnyDesk, TeamViewer, RustDesk …) is running. Safe Pay keeps checking while a session is open."))
            : Ui.Column(
                Ui.CardTitle(string.Join(", ", running.Select(t => t.Name)) + " is running"),
                Ui.Text("Someone may be able to see or control this PC. Close it before banking - Safe Pay pauses while it runs. If a caller asked you to install it, hang up"
                        + (Region.IsIndia ? " and call 1930." : "."), "Belrivel.Body"));

        var row = new DockPanel();
        // The icon is docked left, and the text, added last, fills the rest of the row.
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);
        _check.Children.Add(row);
        Recolour(clearRoom);
    }

    private void Recolour(bool clearRoom)
    {
        if (_check.Parent is Border border)
        {
            border.SetResourceReference(Border.BackgroundProperty, clearRoom ? "Belrivel.SafeSoft" : "Belrivel.DangerSoft");
            border.SetResourceReference(Border.BorderBrushProperty, clearRoom ? "Belrivel.Safe" : "Belrivel.Danger");
        }
    }

    private Border BuildSites()
    {
        var card = new StackPanel();
        card.Children.Add(Ui.CardTitle("Verified sites"));
        card.Children.Add(Ui.Gap(Ui.Muted("Pick a site to open it in Safe Pay. Only these sites, the card OTP and payment pages they use, and pages you allow open in the window."), top: 2, bottom: 10));

        _search.TextChanged += (_, _) => RenderTiles();
        var searchRow = Ui.WithPlaceholder(_search, "Search, e.g. SBI, HDFC, income tax");
        searchRow.Margin = new Thickness(0, 0, 0, 8);
        card.Children.Add(searchRow);

        var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        var buttons = new List<Button>();

        // Adds one category button. `b` is declared before it is assigned so the click handler can
        // bold its own button; a click can only happen after the assignment.
        void Filter(string key, string label)
        {
            Button? b = null;
            b = Ui.Small(label, (_, _) =>
            {
                _category = key;
                // Every button in the shared list is reset to normal weight, so only the clicked
                // one stays bold.
                foreach (var other in buttons) other.FontWeight = FontWeights.Normal;
                b!.FontWeight = FontWeights.SemiBold;
                RenderTiles();
            }, null);
            b.Margin = new Thickness(0, 0, 6, 6);
            // Only the "All" button, whose key is empty, starts bold.
            if (key.Length == 0) b.FontWeight = FontWeights.SemiBold;
            buttons.Add(b);
            filters.Children.Add(b);
        }

        Filter("", "All");
        // "All" comes first, then one button per `SafeSites.Categories` entry in that order.
        foreach (var (key, label) in SafeSites.Categories) Filter(key, label);

        card.Children.Add(filters);
        card.Children.Add(_tiles);
        return Ui.Card(card);
    }

    private void RenderTiles()
    {
        _tiles.Children.Clear();
        // A site is shown when it is in the chosen category (or "All") and the trimmed query is
        // empty or appears, ignoring case, in its name or in any of its domains. For example,
        // "tax" matches a site whose name or one of whose domains contains "Tax".
        string q = _search.Text.Trim();
        var shown = SafeSites.All.Where(s =>
                (_category.Length == 0 || s.Category == _category)
                && (q.Length == 0 || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                  || s.Domains.Any(d => d.Contains(q, StringComparison.OrdinalIgnoreCase))))
            .ToList();

        if (shown.Count == 0)
        {
            // The empty-result message depends on whether the user searched; with no query, the
            // chosen category simply has no sites.
            _tiles.Children.Add(Ui.Muted(q.Length > 0
                ? "No verified site matches \"" + q + "\". You can add your own below."
                : "No sites in this group."));
            return;
        }

        foreach (var site in shown) _tiles.Children.Add(Tile(site));
    }

    private static Button Tile(SafeSite s)
    {
        var name = Ui.Text(s.Name, "Belrivel.Body");
        name.FontWeight = FontWeights.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var host = Ui.Muted(s.Host);
        host.FontSize = 11.5;
        host.TextTrimming = TextTrimming.CharacterEllipsis;

        var b = Ui.Styled(new Button
        {
            Content = Ui.Column(name, host),
            Width = 210,
            Margin = new Thickness(0, 0, 8, 8),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 8, 12, 8),
        }, "Belrivel.SecondaryButton");
        b.ToolTip = "Open " + s.Name + " in Safe Pay\n" + s.StartUrl;
        // Passing the verified record tells the window this is a verified site, not a user-added
        // one.
        b.Click += (_, _) => SafePayFeature.Open(s, s.StartUrl);
        return b;
    }

    private Border BuildCustom()
    {
        var card = new StackPanel();
        card.Children.Add(Ui.CardTitle("Your sites"));
        card.Children.Add(Ui.Gap(Ui.Muted("Your bank or a payment site missing above? Add its exact web address (type it yourself - never copy it from a message). Look-alikes of banks and known scam sites are refused."), top: 2, bottom: 8));

        var add = Ui.Primary("Add", (_, _) => AddCustom());
        add.Margin = new Thickness(8, 0, 0, 0);
        var row = new DockPanel();
        DockPanel.SetDock(add, Dock.Right);
        row.Children.Add(add);
        row.Children.Add(Ui.WithPlaceholder(_addBox, "e.g. https://netbanking.mycoopbank.in"));
        // Enter adds the site the same way as the button. `Handled` stops the key from being
        // processed any further.
        _addBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; AddCustom(); } };
        card.Children.Add(row);
        card.Children.Add(_addStatus);

        card.Children.Add(Ui.Gap(_custom, top: 8));
        return Ui.Card(card);
    }

    private void AddCustom()
    {
        string raw = _addBox.Text.Trim();
        // Blank input is ignored, and the previous status message stays.
        if (raw.Length == 0) return;
        if (!raw.Contains("://", StringComparison.Ordinal)) raw = "https://" + raw;
        // Hosts without a dot, such as a single word, are rejected as not being a web address.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri)
            || uri.Host.Length == 0
            || !uri.Host.Contains('.'))
        {
            Ui.Show(_addStatus, "That is not a web address. Type it like https://netbanking.yourbank.in", "Belrivel.Danger");
            return;
        }

        // Same navigation policy as the browser window, with the threat feed's verdicts.
        var decision = SafePayPolicy.Decide(uri.AbsoluteUri, new HashSet<string>(),
            host => ThreatFeed.Current?.Lookup(host), Array.Empty<string>());
        // Only a Block verdict refuses the site; any other unverified verdict falls through to be
        // stored.
        if (decision.Verdict == NavVerdict.Block)
        {
            Ui.Show(_addStatus, "Not added. " + decision.Reason, "Belrivel.Danger");
            return;
        }
        // A verified site is not stored again, because it already has a tile.
        if (decision.Verified)
        {
            Ui.Show(_addStatus, decision.Host + " is already verified (" + decision.Reason + ").", "Belrivel.Safe");
            return;
        }

        if (SafeSites.Custom.Count >= MaxCustom)
        {
            Ui.Show(_addStatus, $"You can add up to {MaxCustom} sites. Remove one first.", "Belrivel.Warning");
            return;
        }

        // Only the host is stored; any path or query in the typed address is dropped, and the site
        // later opens at its root.
        SafeSites.AddCustom(decision.Host);
        Log.Write("safepay", "site added by the user: " + decision.Host);
        // The input box is cleared only on success, so a refused address stays in the box for
        // editing.
        _addBox.Clear();
        Ui.Show(_addStatus, "Added " + decision.Host + ". It opens in Safe Pay marked \"Added by you\".", "Belrivel.Safe");
        RenderCustom();
    }

    private void RenderCustom()
    {
        _custom.Children.Clear();
        foreach (string host in SafeSites.Custom)
        {
            string h = host;
            // A null site marks this as a user-added page, and it always opens over https at the
            // host root.
            var open = Ui.Small("Open", (_, _) => SafePayFeature.Open(null, "https://" + h + "/"));
            var remove = Ui.Small("Remove", (_, _) =>
            {
                // After a removal the whole list is rebuilt from `SafeSites.Custom`, not just the
                // removed row.
                SafeSites.RemoveCustom(h);
                RenderCustom();
            });
            open.Margin = remove.Margin = new Thickness(8, 0, 0, 0);

            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var buttons = Ui.Row(open, remove);
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            var label = Ui.Text(h, "Belrivel.Body");
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);
            _custom.Children.Add(row);
        }
    }

    private Border BuildHow()
    {
        var card = new StackPanel();
        card.Children.Add(Ui.CardTitle("What Safe Pay does"));
        Ui.Bullets(card, new[]
        {
            "Opens only HTTPS pages of verified banks and payment sites; look-alike and known scam sites are blocked, any other page asks you first.",
            "Hides the window from screenshots, screen recording and screen-sharing apps.",
            "Pauses while AnyDesk, TeamViewer or another remote-access app runs.",
            "Starts a fresh private session every time: no extensions, no saved passwords or form data, nothing shared with Chrome or Edge, everything deleted when you close it.",
            "Blocks camera, microphone, location and notification requests, and never lets you past a certificate warning.",
        }, "Belrivel.Body");
        card.Children.Add(Ui.Gap(Ui.Muted("Safe Pay protects the browser window. It cannot stop malware that already controls Windows - keep Windows and Microsoft Defender up to date and run Scan for Threats if something feels wrong."), top: 8, bottom: 10));

        string? exe = Environment.ProcessPath;
        // The shortcut button appears only when the process path is known and is not under a
        // WindowsApps folder, where packaged installs live.
        if (exe is not null && !exe.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase))
        {
            card.Children.Add(Ui.Secondary("Add Safe Pay to the desktop", (_, _) =>
            {
                // The same status line shows either success or failure, coloured to match.
                bool ok = DesktopShortcut.Create(exe);
                Ui.Show(_shortcutStatus,
                    ok ? "Added: the \"Safe Pay\" icon on your desktop opens this page."
                       : "Could not add the shortcut. The details were saved to the log.",
                    ok ? "Belrivel.Safe" : "Belrivel.Danger");
            }));
            card.Children.Add(_shortcutStatus);
        }
        return Ui.Card(card);
    }
}
