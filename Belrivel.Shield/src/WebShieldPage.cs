/*
 * Shows and changes Web Shield's settings through the shared WebShield and ThreatFeed state. The
 * page has four cards: the hosts-file block with on/off and refresh, the blocked and allowed sites
 * with the ads switch, Safe DNS, and the hosts-file backup. Buttons await a WebShield operation,
 * show the returned message in a status line, then call Render. Switches and allow-list edits
 * instead call Recheck, which re-reads the hosts file in the background and relies on Changed to
 * redraw. Render reads all state fresh from WebShield each time and rebuilds the site rows.
 */
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.Shield;

/// <summary>Web Shield's page: the hosts-file block on/off and its update, the sites you allowed and the
/// ads switch, Safe DNS, and putting back the saved hosts file. Every change goes through WebShield.</summary>
internal sealed class WebShieldPage : Grid
{
    /// <summary>
    /// The most site rows drawn at once. Any rows beyond this are summarised in a single line.
    /// </summary>
    private const int MaxRows = 100;

    private readonly TextBlock _state = Ui.CardTitle("");
    private readonly TextBlock _detail = Ui.Muted("");
    private readonly Button _toggle;
    private readonly Button _update;
    private readonly TextBlock _status = Ui.Status();

    private readonly CheckBox _ads = Ui.Check("Also block ads & trackers", WebShield.BlockAds);
    private readonly TextBox _search = Ui.Input();
    private readonly TextBox _allowBox = Ui.Input();
    private readonly StackPanel _rows = new();

    private readonly TextBlock _dnsState = Ui.Muted("");
    /// <summary>
    /// Not readonly because BuildDns assigns it. The constructor calls BuildDns before Render,
    /// which reads it.
    /// </summary>
    private Button _dnsToggle;
    private readonly TextBlock _dnsStatus = Ui.Status();

    private readonly TextBlock _backup = Ui.Muted("");
    /// <summary>
    /// Assigned in BuildBackup. It has to exist before the constructor's final Render, which
    /// enables or disables it.
    /// </summary>
    private Button _restore;
    private readonly TextBlock _restoreStatus = Ui.Status();

    public WebShieldPage()
    {
        var col = new StackPanel();
        col.Children.Add(Ui.Title("Web Shield"));
        col.Children.Add(Ui.Subtitle("Blocks known scam, phishing and malware sites for every browser and app on this PC, through the Windows hosts file. Changes need your OK once (the Windows admin prompt)."));

        // The toggle reads State.Present when clicked, so it always does the opposite of the
        // current state. Refresh applies "on" again to rewrite the file with the newest list.
        _toggle = Ui.Primary("Turn on", async (_, _) => await ApplyAsync(!WebShield.State.Present));
        _update = Ui.Secondary("Refresh list", async (_, _) => await ApplyAsync(true), "\uE72C");
        col.Children.Add(Ui.Card(Ui.Column(_state, _detail, Ui.Gap(Ui.Wrap(_toggle, _update), top: 10), _status)));

        // BuildDns and BuildBackup must run before Render, because Render sets _dnsToggle and
        // _restore.
        col.Children.Add(Ui.Gap(BuildSites(), top: 10));
        col.Children.Add(Ui.Gap(BuildDns(), top: 10));
        col.Children.Add(Ui.Gap(BuildBackup(), top: 10));
        Children.Add(Ui.ScrollPage(col));

        EventHandler changed = (_, _) => Dispatcher.BeginInvoke(new Action(Render));
        // ThreatFeed.Loaded also triggers a redraw, because the feed supplies the version text and
        // the site kind labels.
        Loaded += (_, _) => { WebShield.Changed += changed; ThreatFeed.Loaded += changed; };
        Unloaded += (_, _) => { WebShield.Changed -= changed; ThreatFeed.Loaded -= changed; };
        // The hosts file is read again each time the page is shown; RefreshState raises Changed.
        IsVisibleChanged += async (_, _) => { if (IsVisible) await Task.Run(WebShield.RefreshState); };
        // The feed load starts without being awaited. When it finishes, ThreatFeed.Loaded redraws
        // the page if the page is loaded at that time.
        _ = ThreatFeed.LoadAsync();
        Render();
    }

    private Border BuildSites()
    {
        var card = new StackPanel();
        card.Children.Add(Ui.CardTitle("Blocked and allowed sites"));
        card.Children.Add(Ui.Gap(Ui.Muted("Allow a site you trust and it is left out of the block at the next update. Sites Windows, Belrivel and your bank need are never blocked."), top: 2, bottom: 8));

        // Changing BlockAds does not touch the hosts file. Recheck compares the file with the
        // list, so the "Refresh list" hint can appear.
        _ads.Checked += (_, _) => { WebShield.BlockAds = true; Recheck(); };
        _ads.Unchecked += (_, _) => { WebShield.BlockAds = false; Recheck(); };
        card.Children.Add(_ads);

        var add = Ui.Secondary("Allow", (_, _) => AllowTyped());
        add.Margin = new Thickness(8, 0, 0, 0);
        var addRow = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
        DockPanel.SetDock(add, Dock.Right);
        addRow.Children.Add(add);
        addRow.Children.Add(Ui.WithPlaceholder(_allowBox, "Allow a site, e.g. example.com"));
        // Enter does the same as the Allow button. Handled stops further processing of the key.
        _allowBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; AllowTyped(); } };
        card.Children.Add(addRow);

        // The search only filters rows that are already known; it does not re-read the hosts file.
        _search.TextChanged += (_, _) => RenderRows();
        card.Children.Add(Ui.WithPlaceholder(_search, "Search the blocked sites"));
        card.Children.Add(Ui.Gap(_rows, top: 8));
        return Ui.Card(card);
    }

    private Border BuildDns()
    {
        // The button asks for the opposite of SafeDnsWanted and stays disabled until the call
        // returns, so a second click cannot send a second request.
        _dnsToggle = Ui.Secondary("Turn on Safe DNS", async (_, _) =>
        {
            _dnsToggle.IsEnabled = false;
            var (ok, message) = await WebShield.SetSafeDnsAsync(!WebShield.SafeDnsWanted);
            Ui.Show(_dnsStatus, message, ok ? "Belrivel.Safe" : "Belrivel.Warning");
            _dnsToggle.IsEnabled = true;
            Render();
        });
        return Ui.Card(Ui.Column(
            Ui.CardTitle("Safe DNS"),
            Ui.Gap(Ui.Muted("Uses Cloudflare's malware-blocking DNS (1.1.1.2) on your Wi-Fi or Ethernet, so dangerous sites are refused by name. VPNs and company networks are left alone."), top: 2, bottom: 6),
            _dnsState,
            Ui.Gap(Ui.Wrap(_dnsToggle), top: 8),
            _dnsStatus));
    }

    private Border BuildBackup()
    {
        _restore = Ui.Secondary("Restore hosts file", async (_, _) =>
        {
            // The backup can vanish between Render and the click. If it has, the page redraws so
            // the button turns disabled.
            if (WebShield.HostsBackup() is not { } info) { Render(); return; }
            // The dialog's default answer is No, so pressing Enter or closing it changes nothing.
            var answer = BelrivelDialog.Show(Window.GetWindow(this),
                $"Put back the hosts file as it was on {info.WrittenUtc.ToLocalTime():d MMM yyyy, HH:mm}, right before Belrivel's last change? "
                + "Edits made to the file since then are replaced. You can undo this in System changes.",
                "Web Shield", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
            _restore.IsEnabled = false;
            // The button stays disabled while the restore runs. It is re-enabled afterwards
            // whatever the result.
            var (ok, message) = await WebShield.RestoreHostsBackupAsync();
            Ui.Show(_restoreStatus, message, ok ? "Belrivel.Safe" : "Belrivel.Warning");
            _restore.IsEnabled = true;
            Render();
        });
        return Ui.Card(Ui.Column(Ui.CardTitle("Hosts file backup"), Ui.Gap(_backup, top: 2, bottom: 8), Ui.Wrap(_restore), _restoreStatus));
    }

    private async Task ApplyAsync(bool on)
    {
        // Both buttons are disabled during an apply, so "Turn off" and "Refresh list" cannot
        // overlap.
        _toggle.IsEnabled = _update.IsEnabled = false;
        Ui.Show(_status, on ? "Getting the latest list..." : "Removing the block...");
        var (ok, message) = await WebShield.ApplyAsync(on);
        Ui.Show(_status, message, ok ? "Belrivel.Safe" : "Belrivel.Warning");
        _toggle.IsEnabled = _update.IsEnabled = true;
        Render();
    }

    private void AllowTyped()
    {
        // Normalise returns null for input it rejects. The warning goes to the top card's status
        // line, not near the box.
        var d = HostName.Normalise(_allowBox.Text, lenient: true);
        if (d is null) { Ui.Show(_status, "That is not a site name. Type it like example.com", "Belrivel.Warning"); return; }
        // The allowed site takes effect in the file only at the next update. Recheck lets the page
        // show that an update is ready.
        WebShield.SetAllowed(d, true);
        _allowBox.Clear();
        Recheck();
    }

    /// <summary>Compares the file with the list again after a switch changed, so "Refresh list" is offered.</summary>
    private static void Recheck() => _ = Task.Run(WebShield.RefreshState);

    private void Render()
    {
        var s = WebShield.State;
        // N0 groups digits in the current culture, for example 12345 becomes "12,345" in English.
        _state.Text = s.Present ? $"Web Shield is on - {s.Domains.Count:N0} dangerous sites blocked" : "Web Shield is off";
        // The first matching case wins: off; update ready; list stale, with the day count when
        // FeedAgeDays > 0 and "not checked yet" otherwise; the feed version; and an empty line
        // when there is no feed.
        _detail.Text = !s.Present ? "Known scam, phishing and malware websites can open in any browser on this PC."
            : WebShield.UpdateReady ? "A newer list (or your changes to allowed sites and ads) is ready - press Refresh list to apply it."
            : WebShield.IsStale ? (WebShield.FeedAgeDays > 0 ? $"Belrivel has not been able to check for a newer list for {WebShield.FeedAgeDays} days." : "Belrivel has not checked for a newer list yet.")
            : ThreatFeed.Current is { } f ? $"List version {f.Version}, updated {f.Updated}." : "";
        _toggle.Content = s.Present ? "Turn off" : "Turn on";
        _update.Visibility = s.Present ? Visibility.Visible : Visibility.Collapsed;

        bool dns = WebShield.SafeDnsWanted;
        _dnsState.Text = dns ? "Safe DNS is on." : "Safe DNS is off - your network's own DNS is used.";
        _dnsToggle.Content = dns ? "Back to automatic" : "Turn on Safe DNS";

        // Read fresh each time, so a backup written by any change shows here at the next redraw.
        var info = WebShield.HostsBackup();
        _backup.Text = info is null
            ? "No saved copy yet: Belrivel saves the hosts file before each change it makes."
            : $"Belrivel saved the hosts file on {info.WrittenUtc.ToLocalTime():d MMM yyyy, HH:mm}, right before its last change ({info.Length:N0} bytes).";
        // Restore is enabled only when a saved copy exists.
        _restore.IsEnabled = info is not null;
        RenderRows();
    }

    private void RenderRows()
    {
        _rows.Children.Clear();
        // The trimmed search text is compared without regard to case against each domain in the
        // rows built below.
        string q = _search.Text.Trim();
        var kinds = ThreatFeed.Current?.Kinds;
        // Snapshot of the allow list used for the allowed rows and for removing those domains, and
        // whatever MatchesAny ties to them, from the blocked part.
        var allow = WebShield.AllowList.ToHashSet(StringComparer.Ordinal);
        // A site allowed since the last update is still in the file; it shows once, as allowed.
        var rows = allow.Select(d => new BlockedRow(d, Kind(d), true))
            .Concat(WebShield.State.Domains.Where(d => !HostName.MatchesAny(d, allow)).Select(d => new BlockedRow(d, Kind(d), false)))
            .Where(r => q.Length == 0 || r.Domain.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Allowed rows come first, so they stay visible even when the blocked list runs past
        // MaxRows.
        foreach (var r in rows.Take(MaxRows))
        {
            // The button flips the row's allowed state, and Recheck redraws once the file has been
            // compared again.
            var action = Ui.Small(r.ActionLabel, (_, _) => { WebShield.SetAllowed(r.Domain, !r.Allowed); Recheck(); });
            action.Margin = new Thickness(8, 0, 0, 0);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
            row.Children.Add(Ui.Column(Ui.Text(r.Domain), Ui.Muted(r.KindLabel)));
            _rows.Children.Add(row);
        }
        // For example, 250 matching rows show 100 rows plus "150 more - search to find a site."
        if (rows.Count > MaxRows) _rows.Children.Add(Ui.Muted($"{rows.Count - MaxRows:N0} more - search to find a site."));
        else if (rows.Count == 0) _rows.Children.Add(Ui.Muted(q.Length > 0 ? "No blocked or allowed site matches." : "Nothing blocked yet."));

        // Without a loaded feed, or for a domain the feed has no kind for, the label is empty.
        string Kind(string d) => kinds is not null && kinds.TryGetValue(d, out var k) ? k : "";
    }
}
