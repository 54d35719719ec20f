using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Belrivel.Core;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Tools;
using Belrivel.Passwords.Vault;

namespace Belrivel.Passwords.UI;

/// <summary>
/// The Vault page: the Vault card, sync with the phone, Belrivel Link (pairing, paired phones and the
/// logins a phone sends) and the breach check. Link polls only while this page is open, unless the user
/// turned on background receiving.
/// </summary>
internal sealed class PasswordsPage : UserControl
{
    /// <summary>
    /// This panel is emptied and rebuilt on every draw whose key changed. The chip and the status
    /// line sit outside it and are only updated.
    /// </summary>
    private readonly StackPanel _link = new();
    private readonly TextBlock _linkChip = VUi.Txt("", "Belrivel.Muted");
    private readonly TextBlock _linkStatus = VUi.Txt("", "Belrivel.Body");
    /// <summary>
    /// One TextBlock reused across pairing layouts, so the timer can keep updating it without a
    /// redraw.
    /// </summary>
    private readonly TextBlock _countdown = VUi.Txt("", "Belrivel.Muted");
    /// <summary>
    /// Each tick only rewrites the countdown text; it never redraws the Link panel.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Guards against Loaded or Unloaded arriving twice, so each PageOpened is matched by exactly
    /// one PageClosed.
    /// </summary>
    private bool _open;
    // Key of the last Link draw; the service raises Changed on every poll, and an unchanged key
    // leaves the buttons (and focus) where they are.
    private string _drawnKey = "";
    // The service keeps its last notice; it is shown during one visit of the page, not on every one after.
    private static DateTime _noticeSeen;

    private readonly TextBox _email = VUi.Box("E-mail address to check");
    private readonly PasswordBox _password = VUi.Pw("Password to check");
    private readonly TextBlock _breachResult = VUi.Txt("", "Belrivel.Body");

    public PasswordsPage()
    {
        StackPanel root = new() { Margin = new Thickness(24) };
        // The scroll viewer itself takes no focus, so Tab goes straight to the controls inside it.
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        root.Children.Add(VUi.Txt("Vault", "Belrivel.PageTitle"));
        root.Children.Add(VUi.Txt("Your passwords, photos, videos, files and notes, encrypted on this PC. Sync them with your phone, or receive logins your phone sends.", "Belrivel.PageSubtitle"));
        root.Children.Add(new VaultCard());
        root.Children.Add(new SyncCard());
        root.Children.Add(LinkCard());
        root.Children.Add(BreachCard());

        _tick.Tick += (_, _) => UpdateCountdown();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can come again without an Unloaded between; the page counts as opened once.
        if (_open) return;
        _open = true;
        // Subscribing before PageOpened means a change raised by opening the page is not missed.
        LinkService.Changed += OnLinkChanged;
        LinkService.PageOpened();
        _tick.Start();
        // The key is cleared so the first draw of a visit always rebuilds. _noticeSeen, which was
        // updated at the last Unloaded, is not part of the key.
        _drawnKey = "";
        DrawLink();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_open) return;
        _open = false;
        LinkService.Changed -= OnLinkChanged;
        LinkService.PageClosed();
        _tick.Stop();
        // The password typed for a breach check does not outlive the visit.
        _password.Clear();
        // Remembering the notice's time hides it on later visits; a newer notice has a different
        // At and shows again.
        if (LinkService.Notice is { } seen) _noticeSeen = seen.At;
    }

    /// <summary>Raised on a background thread.</summary>
    private void OnLinkChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(DrawLink));

    // ------------------------------------------------------------------ Belrivel Link

    private Border LinkCard()
    {
        Border card = new();
        card.SetResourceReference(StyleProperty, "Belrivel.Card");
        StackPanel stack = new();
        Grid head = new();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel title = new() { Orientation = Orientation.Horizontal };
        TextBlock icon = new() { Text = "\uE8EA", Margin = new Thickness(0, 0, 10, 0) };
        icon.SetResourceReference(StyleProperty, "Belrivel.Icon");
        title.Children.Add(icon);
        TextBlock headText = VUi.Txt("Belrivel Link", "Belrivel.CardTitle");
        headText.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(headText);
        head.Children.Add(title);
        _linkChip.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_linkChip, 1);
        head.Children.Add(_linkChip);
        stack.Children.Add(head);
        TextBlock sub = VUi.Txt("Send a login from Belrivel on your phone to this PC, end-to-end encrypted. It shows here for a minute: copy it, or save it in your Vault.", "Belrivel.Muted");
        sub.Margin = new Thickness(0, 2, 0, 8);
        stack.Children.Add(sub);
        stack.Children.Add(_link);
        _linkStatus.Visibility = Visibility.Collapsed;
        _linkStatus.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(_linkStatus);
        card.Child = stack;
        return card;
    }

    private void DrawLink()
    {
        // A draw queued from a background Changed can arrive after the page was unloaded.
        if (!_open) return;
        IReadOnlyList<PairedPhone> pairs = LinkService.Pairs;
        IReadOnlyList<ReceivedLogin> logins = LinkService.Logins;
        // The key holds everything the panel shows. A value outside it, such as ShownAt or the
        // time left, never causes a redraw on its own. Logins are compared by Id only.
        string key = $"{LinkService.State}|{LinkService.StatusText}|{LinkService.Notice}|{LinkService.PairCode}|{LinkService.PairClaimedBy}|{LinkService.PairedWith}|{LinkService.HasStoredIdentity}|"
            + string.Join(",", pairs.Select(p => p.PhoneId + p.PhoneName + LinkService.TrustOf(p.PhoneId))) + "|" + string.Join(",", logins.Select(l => l.Id));
        if (key == _drawnKey) return;
        _drawnKey = key;
        // The countdown still sits in the side panel of the previous pairing layout. Clearing
        // _link does not detach it, and WPF will not add an element that still has a parent.
        if (_countdown.Parent is Panel old) old.Children.Remove(_countdown);
        _link.Children.Clear();

        // For example: 0 gives "No phone paired", 1 gives "1 phone" and 3 gives "3 phones".
        _linkChip.Text = pairs.Count == 0 ? "No phone paired" : pairs.Count == 1 ? "1 phone" : pairs.Count + " phones";
        TextBlock state = VUi.Txt(LinkService.StatusText, "Belrivel.Body");
        state.SetResourceReference(TextBlock.ForegroundProperty, LinkService.State switch
        {
            LinkState.Error => "Belrivel.Danger",
            LinkState.Warning => "Belrivel.Warning",
            _ => "Belrivel.TextMuted",
        });
        _link.Children.Add(state);
        // A notice whose time equals the one recorded at the last Unloaded was already shown
        // during an earlier visit.
        if (LinkService.Notice is { } notice && notice.At != _noticeSeen)
            _link.Children.Add(VUi.Colored(VUi.Txt(notice.Text, "Belrivel.Body"), "Belrivel.Warning"));

        if (logins.Count > 0)
        {
            TextBlock label = VUi.Txt("Received from your phone", "Belrivel.SectionLabel");
            label.Margin = new Thickness(0, 10, 0, 4);
            _link.Children.Add(label);
            foreach (ReceivedLogin l in logins) _link.Children.Add(LoginRow(l));
            _link.Children.Add(VUi.Txt($"Each login is removed from this PC {LinkService.LoginShowSeconds} seconds after it is first shown.", "Belrivel.Muted"));
        }

        // The pairing layout needs both the code and the QR image; with either one missing, the
        // pair button is shown instead.
        if (LinkService.PairCode != null && LinkService.PairQr != null) DrawPairing();
        else
        {
            if (LinkService.PairedWith is { } with)
                _link.Children.Add(VUi.Colored(VUi.Txt($"Paired with \"{with}\". It can now send logins to this PC.", "Belrivel.Body"), "Belrivel.Safe"));
            // The task is discarded; StartPairingAsync catches LinkApiException itself and shows
            // it in the status line.
            _link.Children.Add(VUi.Wrap(10, VUi.IconBtn("\uED14", pairs.Count == 0 ? "Pair your phone" : "Pair another phone", "Belrivel.PrimaryButton",
                () => _ = StartPairingAsync(), "Pair a phone with Belrivel Link: show the pairing QR code")));
        }

        if (pairs.Count > 0)
        {
            TextBlock label = VUi.Txt("Paired phones", "Belrivel.SectionLabel");
            label.Margin = new Thickness(0, 6, 0, 4);
            _link.Children.Add(label);
            foreach (PairedPhone p in pairs) _link.Children.Add(PhoneRow(p));
        }

        _link.Children.Add(VUi.Separator());
        CheckBox background = VUi.Check("Keep receiving logins while this page is closed", LinkService.BackgroundEnabled);
        // Click fires only on a user action, so setting the initial state does not write the
        // setting back. A null IsChecked counts as off.
        background.Click += (_, _) => LinkService.BackgroundEnabled = background.IsChecked == true;
        _link.Children.Add(background);
        // Reset is offered only once this PC has a stored Link identity.
        if (LinkService.HasStoredIdentity)
            _link.Children.Add(VUi.Wrap(6, VUi.Btn("Reset this PC", "Belrivel.SecondaryButton", () => _ = ResetAsync(), "Reset Belrivel Link on this PC")));
    }

    private void DrawPairing()
    {
        Grid grid = new() { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(SyncCard.QrImage(LinkService.PairQr!, 216));
        StackPanel side = new() { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(side, 1);
        side.Children.Add(VUi.Txt("Scan this with your phone", "Belrivel.SectionLabel"));
        side.Children.Add(VUi.Txt("Scan it with Belrivel Link in Belrivel on your phone. Keep this page open until your phone says it is paired.", "Belrivel.Body"));
        if (LinkService.PairTyped is { } typed)
        {
            TextBlock nocam = VUi.Txt("No camera? Type this code instead:", "Belrivel.Muted");
            nocam.Margin = new Thickness(0, 12, 0, 2);
            side.Children.Add(nocam);
            TextBlock code = VUi.Mono(typed);
            code.FontSize = 16;
            // The code is named one character at a time so a screen reader spells it out. For
            // example, "AB12" is read as "A B 1 2".
            AutomationProperties.SetName(code, "Pairing code " + string.Join(" ", typed.ToCharArray()));
            side.Children.Add(code);
        }
        if (LinkService.PairClaimedBy is { } claimed)
            side.Children.Add(VUi.Txt($"\"{claimed}\" used this code. Waiting for it to confirm…", "Belrivel.Body"));
        _countdown.Margin = new Thickness(0, 10, 0, 0);
        side.Children.Add(_countdown);
        side.Children.Add(VUi.Wrap(10, VUi.Btn("Cancel", "Belrivel.SecondaryButton", LinkService.CancelPairing, "Cancel pairing")));
        grid.Children.Add(side);
        _link.Children.Add(grid);
        // Runs at once, so the text is right before the first one-second tick.
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        // Without a pairing code the last text is left as it was; the panel no longer shows it
        // after the next draw.
        if (LinkService.PairCode == null) return;
        TimeSpan left = LinkService.PairExpiresUtc - DateTime.UtcNow;
        // Minutes are truncated and seconds padded. For example, 125 seconds left reads "2:05".
        // Zero or less gives the expired text.
        _countdown.Text = left > TimeSpan.Zero
            ? $"This code works for {(int)left.TotalMinutes}:{left.Seconds:00} more."
            : "This code has expired. Cancel, then pair again.";
    }

    private FrameworkElement PhoneRow(PairedPhone p)
    {
        Border row = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6, 8, 6), Margin = new Thickness(0, 0, 0, 6) };
        row.SetResourceReference(Border.BackgroundProperty, "Belrivel.SurfaceVariant");
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        TextBlock name = VUi.Txt(p.PhoneName, "Belrivel.Body");
        name.FontWeight = FontWeights.SemiBold;
        text.Children.Add(name);
        // VUi.Day takes Unix milliseconds, so the pairing time is converted first.
        text.Children.Add(VUi.Txt("Paired " + VUi.Day(p.At.ToUnixTimeMilliseconds()), "Belrivel.Muted"));
        // Only Legacy and Unconfirmed phones get a warning; every other trust value shows none.
        string? trust = LinkService.TrustOf(p.PhoneId) switch
        {
            PhoneTrust.Legacy => "Paired with an earlier version of Belrivel. Unpair it and pair again with the QR code to verify it.",
            PhoneTrust.Unconfirmed => "This pairing was never confirmed on this PC, so its logins are ignored. Unpair it and pair again with the QR code.",
            _ => null,
        };
        if (trust != null) text.Children.Add(VUi.Colored(VUi.Txt(trust, "Belrivel.Body"), "Belrivel.Warning"));
        row.Child = VUi.Row(text, VUi.Btn("Unpair", "Belrivel.SecondaryButton", () => _ = UnpairAsync(p), "Unpair " + p.PhoneName));
        AutomationProperties.SetName(row, p.PhoneName);
        return row;
    }

    private FrameworkElement LoginRow(ReceivedLogin l)
    {
        // The 60 seconds on screen start with the first draw.
        l.ShownAt ??= DateTime.UtcNow;
        Border row = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6, 8, 6), Margin = new Thickness(0, 0, 0, 6) };
        row.SetResourceReference(Border.BackgroundProperty, "Belrivel.SurfaceVariant");
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        TextBlock title = VUi.Txt(l.DisplayTitle, "Belrivel.Body");
        title.FontWeight = FontWeights.SemiBold;
        text.Children.Add(title);
        // Empty parts are dropped. For example, a login without a username shows "site · from
        // phone".
        text.Children.Add(VUi.Txt(string.Join(" · ", new[] { l.Username, l.Website, "from " + l.PhoneName }.Where(x => x.Length > 0)), "Belrivel.Muted"));
        Button copyUser = VUi.Btn("Copy user", "Belrivel.SecondaryButton", () => { }, "Copy username for " + l.DisplayTitle);
        // Nothing to copy disables the button rather than putting an empty string on the
        // clipboard.
        copyUser.IsEnabled = l.Username.Length > 0;
        copyUser.Click += (_, _) => VUi.Flash(copyUser, SecureClipboard.Copy(l.Username) ? "Copied" : "Copy failed");
        Button copy = VUi.Btn("Copy password", "Belrivel.PrimaryButton", () => { }, "Copy password for " + l.DisplayTitle);
        copy.IsEnabled = l.Password.Length > 0;
        copy.Click += (_, _) => VUi.Flash(copy, SecureClipboard.Copy(l.Password) ? "Copied" : "Copy failed");
        Button save = VUi.Btn("Save in Vault", "Belrivel.SecondaryButton", () => _ = SaveLoginAsync(l), "Save " + l.DisplayTitle + " in the Vault");
        Button remove = VUi.Btn("Remove", "Belrivel.SecondaryButton", () => LinkService.RemoveLogin(l), "Remove " + l.DisplayTitle + " from this PC");
        row.Child = VUi.Row(text, copyUser, copy, save, remove);
        AutomationProperties.SetName(row, l.DisplayTitle + ", from " + l.PhoneName);
        return row;
    }

    /// <summary>
    /// Saves a received login through LinkImport: the same website and username update the saved login
    /// (its old password goes to the history), anything else is added. Then it leaves the list.
    /// </summary>
    private async Task SaveLoginAsync(ReceivedLogin l)
    {
        // Writing needs an unlocked Vault. If unlocking is refused, the login stays in the list
        // untouched.
        if (!await VUi.EnsureUnlockedAsync(this, needWrite: true)) return;
        try
        {
            (VaultItem item, bool changed, bool updated) = VaultService.Session.Write(s =>
            {
                // LinkImport finds the login it matches and merges into it; the store then saves it
                // the ordinary way (its item cap and checks included).
                (VaultItem merged, bool duplicate) = LinkImport.Save(new Dictionary<string, VaultItem>(s.Items, StringComparer.Ordinal),
                    LinkImport.ToItem(l), s.DeviceId, s.Clock);
                // The merged item's Id decides whether this is an Update of a stored login or a
                // new Add.
                bool existed = s.Items.TryGetValue(merged.Id, out VaultItem? old);
                // An unchanged resend comes back as the stored item itself: nothing to write.
                if (existed && ReferenceEquals(old, merged)) return (merged, false, false);
                // The third value is LinkImport's duplicate flag; it selects the "Updated"
                // message.
                return (existed ? s.Update(merged) : s.Add(merged), true, duplicate);
            });
            // Removed only after Write has returned, including when nothing changed. When Write
            // throws, the login stays in the list so the user can try again.
            LinkService.RemoveLogin(l);
            ShowLinkStatus(!changed ? $"\"{item.DisplayTitle}\" is already in your Vault."
                : updated ? $"Updated \"{item.DisplayTitle}\" in your Vault. Its old password is kept in its password history."
                : $"Saved \"{item.DisplayTitle}\" in your Vault.", "Belrivel.Safe");
        }
        catch (VaultException e) { ShowLinkStatus(VaultService.Describe(e.Reason)); }
        catch (SyncFormatException) { ShowLinkStatus("Something in this login is too long to save."); }
    }

    private async Task StartPairingAsync()
    {
        // Clears the result of an earlier action, so an old error does not sit next to the new QR
        // code.
        ShowLinkStatus("");
        // Nothing here cancels the call; leaving the page does not stop it.
        try { await LinkService.StartPairingAsync(CancellationToken.None); }
        catch (LinkApiException e) { ShowLinkStatus("Could not start pairing: " + Friendly(e.Code) + "."); }
    }

    private async Task UnpairAsync(PairedPhone p)
    {
        if (VUi.Msg(this, $"Unpair \"{p.PhoneName}\"? It can no longer send logins to this PC until you pair it again.", "Belrivel Link",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await LinkService.UnpairAsync(p.PhoneId, CancellationToken.None);
            ShowLinkStatus($"\"{p.PhoneName}\" was unpaired.", "Belrivel.Safe");
        }
        catch (LinkApiException e) { ShowLinkStatus("Could not unpair it: " + Friendly(e.Code) + "."); }
    }

    private async Task ResetAsync()
    {
        if (VUi.Msg(this, "Reset Belrivel Link on this PC? Every phone is unpaired and this PC gets a new Link identity. Pair your phone again afterwards.", "Belrivel Link",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await LinkService.ResetAsync(CancellationToken.None);
            ShowLinkStatus("Belrivel Link was reset on this PC. Pair your phone again.", "Belrivel.Safe");
        }
        catch (Exception e) when (e is LinkApiException or IOException or UnauthorizedAccessException)
        {
            // Only the exception type goes to the log.
            Log.Write("link", "reset failed: " + e.GetType().Name);
            ShowLinkStatus("Could not reset Belrivel Link. Try again in a moment.");
        }
    }

    /// <summary>
    /// An unknown code is shown as it stands, in parentheses. For example, "x" gives "the Link
    /// service had a problem (x)".
    /// </summary>
    private static string Friendly(string code) => code switch
    {
        "network" => "no internet connection, or the Link service cannot be reached",
        "rate_limited" => "too many requests just now; try again in a minute",
        "no_identity" => "this PC's Link key is not ready; try again in a moment",
        _ => "the Link service had a problem (" + code + ")",
    };

    private void ShowLinkStatus(string text, string brush = "Belrivel.Danger")
    {
        _linkStatus.Text = text;
        _linkStatus.SetResourceReference(TextBlock.ForegroundProperty, brush);
        // Empty text hides the line, which removes its margin too.
        _linkStatus.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------------ breach check

    private Border BreachCard()
    {
        Border card = new();
        card.SetResourceReference(StyleProperty, "Belrivel.Card");
        StackPanel stack = new();
        stack.Children.Add(VUi.Txt("Breach check", "Belrivel.CardTitle"));
        TextBlock sub = VUi.Txt("Find out whether an e-mail address or a password turned up in a known data breach. A password never leaves this PC: only the first 5 characters of its SHA-1 hash are sent.", "Belrivel.Muted");
        sub.Margin = new Thickness(0, 2, 0, 0);
        stack.Children.Add(sub);
        stack.Children.Add(VUi.Field("E-mail address", VUi.Row(_email, VUi.Btn("Check", "Belrivel.SecondaryButton", () => _ = CheckEmailAsync(), "Check this e-mail address"))));
        stack.Children.Add(VUi.Field("Password", VUi.Row(_password, VUi.Btn("Check", "Belrivel.SecondaryButton", () => _ = CheckPasswordAsync(), "Check this password"))));
        _breachResult.Margin = new Thickness(0, 10, 0, 0);
        _breachResult.Visibility = Visibility.Collapsed;
        stack.Children.Add(_breachResult);
        card.Child = stack;
        return card;
    }

    private async Task CheckEmailAsync()
    {
        string email = _email.Text.Trim();
        if (email.Length == 0) { ShowBreach("Type an e-mail address.", "Belrivel.Danger"); return; }
        ShowBreach("Checking…", "Belrivel.TextMuted");
        try
        {
            IReadOnlyList<BreachCheck.Breach> found = await BreachCheck.EmailBreachesAsync(email, CancellationToken.None);
            // The wording follows the count: 1 gives "1 known breach", 3 gives "3 known breaches".
            // Date and exposed data are added only when not empty.
            ShowBreach(found.Count == 0
                ? "This address is not in any breach the index knows. That does not prove it is safe: no index is complete."
                : $"This address is in {found.Count} known breach{(found.Count == 1 ? "" : "es")}. Change the passwords of those sites, and anywhere you used the same one:\n"
                  + string.Join("\n", found.Select(b => "• " + b.Name + (b.Date.Length > 0 ? " (" + b.Date + ")" : "") + (b.ExposedData.Length > 0 ? ": " + b.ExposedData : ""))),
                found.Count == 0 ? "Belrivel.Safe" : "Belrivel.Warning");
        }
        catch (InvalidOperationException e) { ShowBreach(e.Message, "Belrivel.Danger"); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Log.Write("breach", "e-mail check failed: " + e.GetType().Name);
            ShowBreach("Could not reach the breach index. Check the internet connection and try again.", "Belrivel.Danger");
        }
    }

    private async Task CheckPasswordAsync()
    {
        string password = _password.Password;
        // The box is cleared before anything else, so the password leaves it even when it is empty
        // or the check fails.
        _password.Clear();
        if (password.Length == 0) { ShowBreach("Type a password.", "Belrivel.Danger"); return; }
        ShowBreach("Checking…", "Belrivel.TextMuted");
        try
        {
            long seen = await BreachCheck.PasswordCountAsync(password, CancellationToken.None);
            // N0 groups the digits by the current culture. For example, 12345 shows as "12,345" on
            // an English system.
            ShowBreach(seen == 0
                ? "This password is not in any known breach."
                : $"This password turned up {seen:N0} time{(seen == 1 ? "" : "s")} in known breaches. Do not use it anywhere; change it where you do.",
                seen == 0 ? "Belrivel.Safe" : "Belrivel.Danger");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Log.Write("breach", "password check failed: " + e.GetType().Name);
            ShowBreach("Could not reach the breach index. Check the internet connection and try again.", "Belrivel.Danger");
        }
    }

    private void ShowBreach(string text, string brush)
    {
        _breachResult.Text = text;
        _breachResult.SetResourceReference(TextBlock.ForegroundProperty, brush);
        // Every call shows the line, so a result always replaces "Checking…".
        _breachResult.Visibility = Visibility.Visible;
    }
}
