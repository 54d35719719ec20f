/*
 * Builds the settings card that pairs this PC with other devices and syncs saved passwords,
 * redrawing its body from a small mode machine plus the sync client and Vault session state.
 * Pairing flows move the card from Idle through Working, ShowQr or JoinCode and Confirm, and back
 * to Idle, each step through SetMode, which clears the draw key and calls Refresh. Refresh
 * rebuilds the body whenever the mode is not Idle, and in Idle only when a key built from the
 * mode, pairing, Vault state, notice and device list changes. Service change events and the
 * one-second timer are attached only between Loaded and Unloaded. The pairing handle and
 * cancellation source are shared fields that each new flow cancels and replaces.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Belrivel.Core;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault;

namespace Belrivel.Passwords.UI;

/// <summary>
/// Settings card: sync saved passwords with the user's other Belrivel device (a phone or another PC).
/// Pairing is a QR code or a typed code, and both devices check the same six-digit code before the
/// final confirmation.
/// </summary>
internal sealed class SyncCard : Border
{
    /// <summary>
    /// Chooses what Refresh draws: Idle shows the paired or not-paired content, JoinCode the code
    /// entry, ShowQr the QR code with its countdown, Confirm the six-digit check, and Working the
    /// text held in _working with a Cancel button.
    /// </summary>
    private enum Mode
    {
        Idle,
        JoinCode,
        ShowQr,
        Confirm,
        Working
    }

    /// <summary>
    /// Holds everything below the header. Refresh clears and refills it on each rebuild, while the
    /// header, subtitle and _status are built once in the constructor.
    /// </summary>
    private readonly StackPanel _body = new();
    private readonly TextBlock _chip = VUi.Txt("", "Belrivel.Muted");
    /// <summary>
    /// Result message shown below the body. It sits outside _body, so it survives rebuilds, and
    /// only ShowStatus changes it.
    /// </summary>
    private readonly TextBlock _status = VUi.Txt("", "Belrivel.Body");
    /// <summary>
    /// This field and the next three are created once and added again on each rebuild, so their
    /// text and typed input carry over between draws.
    /// </summary>
    private readonly TextBlock _countdown = VUi.Txt("", "Belrivel.Muted");
    private readonly TextBlock _statusLine = VUi.Txt("", "Belrivel.Body");
    private readonly TextBlock _autoLine = VUi.Txt("", "Belrivel.Muted");
    private readonly TextBox _codeBox = VUi.Box("Code from your other device", false);
    /// <summary>
    /// Drives the pairing countdown and the "synced X min ago" text. It runs only while the card is
    /// loaded.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tick =
        new() { Interval = TimeSpan.FromSeconds(1) };

    private Mode _mode = Mode.Idle;
    /// <summary>
    /// The pairing in progress. StartPairingAsync or JoinWithCodeAsync sets it, BuildQr and
    /// BuildConfirm require it, and CancelPairingAsync or the end of ConfirmAsync disposes and
    /// clears it.
    /// </summary>
    private SyncJoin? _join;
    /// <summary>
    /// Message shown in Working mode, set together with the mode by SetMode.
    /// </summary>
    private string _working = "";
    /// <summary>
    /// Cancels the running pairing flow. Each new flow cancels the previous source before making
    /// its own, CancelPairingAsync sets it to null, and ConfirmAsync reuses its token.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Keeps OnLoaded and OnUnloaded paired, so a repeated Loaded or Unloaded does not subscribe
    /// twice or unsubscribe twice.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Key of the last full draw. The key Refresh builds always contains separators, so setting
    /// this to "" forces the next Refresh to rebuild.
    /// </summary>
    private string _drawnKey = "";

    /// <summary>
    /// Builds the fixed parts once: a header with the icon, the title and the On/Off chip in an
    /// auto-width right column, then the subtitle, the body and the hidden status line. The final
    /// Refresh fills the body before any event subscription exists.
    /// </summary>
    public SyncCard()
    {
        SetResourceReference(StyleProperty, "Belrivel.Card");
        var stack = new StackPanel();

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new TextBlock { Text = "\uE895", Margin = new Thickness(0, 0, 10, 0) };   // Devices
        icon.SetResourceReference(StyleProperty, "Belrivel.Icon");
        left.Children.Add(icon);
        var title = VUi.Txt("Sync with your phone", "Belrivel.CardTitle");
        title.VerticalAlignment = VerticalAlignment.Center;
        left.Children.Add(title);
        header.Children.Add(left);
        _chip.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_chip, 1);
        header.Children.Add(_chip);
        stack.Children.Add(header);

        var sub = VUi.Txt(
            "Keep your saved passwords the same in Belrivel on your phone and on this PC. Every change is " +
            "encrypted on the device that made it; relay.example only passes it on and cannot read it, and " +
            "deletes it once your other device has it (30 days at most). Sync now is free; automatic sync " +
            "runs while Premium is active on either app. Photos, videos, files and notes are not synced: " +
            "move them with an encrypted Vault backup.", "Belrivel.Muted");
        sub.Margin = new Thickness(0, 2, 0, 8);
        stack.Children.Add(sub);

        stack.Children.Add(_body);
        _status.Visibility = Visibility.Collapsed;
        _status.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(_status);
        Child = stack;

        // The handler is attached once here. It only fires while OnLoaded has started the timer.
        _tick.Tick += (_, _) => OnTick();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        Refresh();
    }

    /// <summary>
    /// Read from SyncService on every use rather than stored in the card.
    /// </summary>
    private SyncClient Client => SyncService.Client;

    private void OnLoaded(object? s, RoutedEventArgs e)
    {
        // Loaded can be raised again for the same card, so the guard keeps the handlers from being
        // added twice.
        if (_open) return;
        _open = true;
        SyncService.Changed += OnChanged;
        VaultService.Session.Changed += OnChanged;
        _tick.Start();
        // Clearing the key makes the first Refresh after loading rebuild, even if nothing changed
        // while the card was away.
        _drawnKey = "";
        Refresh();
        // Not awaited. RefreshDevicesAsync redraws by itself when the list arrives.
        if (Client.IsPaired) _ = RefreshDevicesAsync();
    }

    private void OnUnloaded(object? s, RoutedEventArgs e)
    {
        if (!_open) return;
        _open = false;
        SyncService.Changed -= OnChanged;
        VaultService.Session.Changed -= OnChanged;
        _tick.Stop();
        // Only these two modes have a peer that may be waiting. silent keeps the unloaded card
        // from redrawing, but the mode still returns to Idle.
        if (_mode is Mode.ShowQr or Mode.Confirm)
            _ = CancelPairingAsync(silent: true);       // don't leave the phone waiting
    }

    /// <summary>
    /// BeginInvoke queues Refresh on the card's dispatcher, so the handler works whatever thread
    /// raises the event.
    /// </summary>
    private void OnChanged(object? s, EventArgs e) => Dispatcher.BeginInvoke(Refresh);

    /// <summary>
    /// Called every second and by BuildQr. Example: 4 min 5.7 s left gives TotalMinutes 4.09 cast
    /// to 4 and Seconds 5, so the text is "4:05". Once the time is up, the expired text shows.
    /// </summary>
    private void OnTick()
    {
        if (_mode == Mode.ShowQr && _join != null)
        {
            var left = _join.ExpiresAt - DateTimeOffset.UtcNow;
            _countdown.Text = left > TimeSpan.Zero
                ? $"This code works for {(int)left.TotalMinutes}:{left.Seconds:00} more."
                : "This code has expired.";
        }
        // In Idle the body is not rebuilt here, so only the two status lines refresh to keep the
        // relative time current.
        if (_mode == Mode.Idle && Client.IsPaired) UpdateStatusLines();   // "synced X min ago"
    }

    /// <summary>Redraw from the client state. Cheap; called after every sync happening.</summary>
    internal void Refresh()
    {
        // The chip below is updated on every call, even when the body rebuild is skipped.
        var state = VaultService.Session.State;
        var paired = Client.IsPaired;
        _chip.Text = paired ? (Client.Busy ? "Syncing…" : "On") : "Off";
        _chip.SetResourceReference(TextBlock.ForegroundProperty,
            paired ? "Belrivel.Safe" : "Belrivel.TextMuted");
        var vaultReadable = state != VaultState.Unreadable;

        // Cheap key of what this draw shows; redraw only when it changes.
        var key = $"{_mode}|{paired}|{vaultReadable}|{state}|{Client.Notice}|{Client.Devices.Count}|" +
                  string.Join(",", Client.Devices.Select(d => d.DevId + d.Name + d.Seen));
        if (key == _drawnKey && _mode == Mode.Idle) { UpdateStatusLines(); return; }
        _drawnKey = key;

        _body.Children.Clear();
        // Clearing _body removes only its direct children. _countdown sits in a nested panel of
        // the QR layout and _codeBox inside a row, and WPF will not add an element that still has
        // a logical parent.
        foreach (var e in new FrameworkElement[] { _codeBox, _countdown, _statusLine, _autoLine })
            Detach(e);      // they're reused below; a parent change must go through here

        switch (_mode)
        {
            case Mode.Working:
                _body.Children.Add(VUi.Txt(_working, "Belrivel.Body"));
                _body.Children.Add(VUi.Wrap(10,
                    VUi.Btn("Cancel", "Belrivel.SecondaryButton", () => CancelPairingAsync(), "Cancel pairing")));
                break;
            case Mode.ShowQr:
                BuildQr();
                break;
            case Mode.Confirm:
                BuildConfirm();
                break;
            case Mode.JoinCode:
                BuildJoinCode();
                break;
            default:
                // With an unreadable Vault, a paired PC still gets the turn-off-and-delete action,
                // but no sync or pairing buttons.
                if (!vaultReadable)
                {
                    _body.Children.Add(VUi.Txt("Sync needs your Vault, and it cannot be read right now (see above).", "Belrivel.Body"));
                    if (paired) BuildPairedActions();
                    break;
                }
                if (paired) BuildPaired(); else BuildNotPaired();
                break;
        }
    }

    private void BuildNotPaired()
    {
        // Shown when the client's notice is "removed", above the usual pairing instructions.
        if (Client.Notice == "removed")
            _body.Children.Add(VUi.Colored(VUi.Txt(
                "Sync was turned off for this PC from another device (or the PC was not used for 180 days). " +
                "Your saved passwords on this PC are kept. Pair again to keep syncing.", "Belrivel.Body"), "Belrivel.Warning"));
        _body.Children.Add(Spaced(VUi.Txt(
            "You need Belrivel on your phone (Passwords → ⋮ → Sync with your PC). This PC shows a QR code; " +
            "scan it with the phone, then check that both screens show the same 6-digit code. If your Vault " +
            "uses \"Use my phone too\", the paired phone is also its second key: the Vault then opens with your " +
            "Belrivel PIN and that phone. A \"This PC only\" Vault is not synced.", "Belrivel.Body"), 4));
        var go = VUi.IconBtn("\uED14", "Sync with your phone", "Belrivel.PrimaryButton",
            () => StartPairingAsync(), "Sync with your phone: show the pairing QR code");
        // Clears any earlier input before switching, because the text box is reused across draws.
        var code = VUi.Btn("I have a code", "Belrivel.SecondaryButton",
            () => { _codeBox.Text = ""; SetMode(Mode.JoinCode); },
            "Join with a code from another device");
        _body.Children.Add(VUi.Wrap(10, go, code));
    }

    /// <summary>
    /// Shows the code entry with Join and Back. Input is checked in JoinWithCodeAsync, not here.
    /// </summary>
    private void BuildJoinCode()
    {
        _body.Children.Add(VUi.Txt(
            "Type the 26-character code another Belrivel device shows under its QR code (for example a second PC).",
            "Belrivel.Body"));
        _codeBox.MaxLength = 400;          // room for pasting a full pairing link
        var row = VUi.Row(_codeBox, VUi.Btn("Join", "Belrivel.PrimaryButton", () => JoinWithCodeAsync(),
            "Join with this code"));
        _body.Children.Add(VUi.Field("Code from your other device", row, 10));
        _body.Children.Add(VUi.Wrap(10, VUi.Btn("Back", "Belrivel.SecondaryButton", () => SetMode(Mode.Idle), "Back")));
        // Drawing is deferred to after the section exists so focus can land in the box.
        Dispatcher.BeginInvoke(() => _codeBox.Focus());
    }

    /// <summary>
    /// Lays out the QR image on the left and, on the right, the typed-code fallback, the countdown
    /// and Cancel.
    /// </summary>
    private void BuildQr()
    {
        var join = _join!;                              // show mode always has a pairing
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var qr = QrImage(join.QrLink, 216);
        grid.Children.Add(qr);

        var side = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(side, 1);
        side.Children.Add(VUi.Txt("Scan this with your phone", "Belrivel.SectionLabel"));
        side.Children.Add(VUi.Txt("In Belrivel on your phone: Passwords → ⋮ → Sync with your PC → Scan QR code. " +
            "Keep this page open.", "Belrivel.Body"));
        var nocam = VUi.Txt("No camera? Type this code instead:", "Belrivel.Muted");
        nocam.Margin = new Thickness(0, 12, 0, 2);
        side.Children.Add(nocam);
        var typed = VUi.Mono(join.TypedCode);
        typed.FontSize = 16;
        // The code is joined with spaces so screen readers speak it one character at a time; for
        // example "AB1" becomes "A B 1".
        AutomationProperties.SetName(typed, "Pairing code " +
            string.Join(" ", join.TypedCode.ToCharArray()));
        side.Children.Add(typed);
        _countdown.Margin = new Thickness(0, 10, 0, 0);
        side.Children.Add(_countdown);
        side.Children.Add(VUi.Wrap(10, VUi.Btn("Cancel", "Belrivel.SecondaryButton",
            () => CancelPairingAsync(), "Cancel pairing")));
        grid.Children.Add(side);
        _body.Children.Add(grid);
        // Fills the countdown at once instead of up to a second later, on the next tick.
        OnTick();
    }

    /// <summary>
    /// Shows the shared confirmation code. "Matches" confirms, and "Doesn't match" aborts with the
    /// mismatch warning.
    /// </summary>
    private void BuildConfirm()
    {
        var join = _join!;                              // confirm mode always has a pairing
        // A blank peer name gives "your phone" for platform "android" and "the other device"
        // otherwise. A name that is not blank is shown in quotes.
        var name = string.IsNullOrWhiteSpace(join.PeerName)
            ? (join.PeerPlatform == "android" ? "your phone" : "the other device")
            : "\"" + join.PeerName + "\"";
        _body.Children.Add(VUi.Txt($"Check that {name} shows the same code:", "Belrivel.Body"));
        var digits = new TextBlock
        {
            Text = join.CodeDisplay, FontSize = 40, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 4)
        };
        digits.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.TextTitle");
        digits.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        // The spoken name uses Code, with null treated as empty, while the visible text uses
        // CodeDisplay.
        AutomationProperties.SetName(digits, "Confirmation code " +
            string.Join(" ", (join.Code ?? "").ToCharArray()));
        _body.Children.Add(digits);
        _body.Children.Add(VUi.Txt("If the codes are different, choose \"Doesn't match\": someone else may " +
            "have seen the QR code.", "Belrivel.Muted"));
        var yes = VUi.Btn("Matches", "Belrivel.PrimaryButton", () => ConfirmAsync(), "The codes match");
        var no = VUi.Btn("Doesn't match", "Belrivel.SecondaryButton", () => CancelPairingAsync(mismatch: true),
            "The codes do not match");
        _body.Children.Add(VUi.Wrap(10, yes, no));
    }

    /// <summary>
    /// Shows the status lines, the action buttons, the device rows and the delete action. In local
    /// mode the note explains why nothing syncs.
    /// </summary>
    private void BuildPaired()
    {
        if (VaultService.Session.IsLocalMode)
        {
            // This Vault keeps its passwords on one PC only.
            _body.Children.Add(Spaced(VUi.Txt(
                "Your Vault is kept on this PC only, so its passwords are not synced with your phone. " +
                "To sync them, choose \"Use my phone too…\" on the Vault card.", "Belrivel.Body"), 4));
        }
        _statusLine.FontWeight = FontWeights.SemiBold;
        _body.Children.Add(_statusLine);
        _autoLine.Margin = new Thickness(0, 2, 0, 0);
        _body.Children.Add(_autoLine);
        // Called after both lines are in the panel, so they have text on this draw.
        UpdateStatusLines();

        var now = VUi.IconBtn("\uE895", "Sync now", "Belrivel.PrimaryButton", () => SyncNowAsync(), "Sync now");
        var more = VUi.Btn("Pair another device", "Belrivel.SecondaryButton",
            () => StartPairingAsync(), "Pair another device");
        // Local mode hides "Sync now". SyncNowAsync also refuses in that mode.
        _body.Children.Add(VaultService.Session.IsLocalMode
            ? VUi.Wrap(10, more)
            : VUi.Wrap(10, now, more));

        var devicesLabel = VUi.Txt("Devices", "Belrivel.SectionLabel");
        devicesLabel.Margin = new Thickness(0, 6, 0, 4);
        _body.Children.Add(devicesLabel);
        var devices = Client.Devices;
        // An empty list is read as "not fetched yet". OnLoaded and the flows call
        // RefreshDevicesAsync to fill it.
        if (devices.Count == 0)
            _body.Children.Add(VUi.Txt("Loading the device list…", "Belrivel.Muted"));
        foreach (var d in devices) _body.Children.Add(DeviceRow(d));

        BuildPairedActions();
    }

    /// <summary>
    /// A separator line and the delete-everything button with its explanation. This is shared by
    /// the paired body and the unreadable-Vault body.
    /// </summary>
    private void BuildPairedActions()
    {
        var line = new Border { Height = 1, Margin = new Thickness(0, 10, 0, 8) };
        line.SetResourceReference(Border.BackgroundProperty, "Belrivel.Border");
        _body.Children.Add(line);
        _body.Children.Add(VUi.Wrap(0, VUi.IconBtn("\uE74D", "Turn off sync and delete my sync data",
            "Belrivel.DangerButton", () => DeleteAllAsync(), null)));
        _body.Children.Add(VUi.Txt(
            "Deletes your sync group and every waiting change from relay.example, on all your devices at once. " +
            "Your saved passwords stay on each device.", "Belrivel.Muted"));
    }

    /// <summary>
    /// One rounded row per device. The device running this PC gets a "(this PC)" suffix and has no
    /// Remove button and no last-seen text.
    /// </summary>
    private FrameworkElement DeviceRow(SyncPeer d)
    {
        var row = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6, 8, 6) };
        row.Margin = new Thickness(0, 0, 0, 6);
        row.SetResourceReference(Border.BackgroundProperty, "Belrivel.SurfaceVariant");
        var grid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = VUi.Txt(d.DisplayName + (d.Self ? " (this PC)" : ""), "Belrivel.Body");
        name.FontWeight = FontWeights.SemiBold;
        grid.Children.Add(name);
        // Any platform other than "android" or "windows" is labelled "Device".
        var platform = d.Platform == "android" ? "Android" : d.Platform == "windows" ? "Windows" : "Device";
        // Seen is multiplied by 1000, so it is taken as Unix seconds, while Ago expects
        // milliseconds.
        var seen = d.Self ? "" : " · last seen " + Ago(d.Seen * 1000L);
        var premium = d.Premium ? " · Premium" : "";
        grid.Children.Add(VUi.Txt(platform + seen + premium, "Belrivel.Muted"));
        FrameworkElement inner = grid;
        if (!d.Self)
        {
            var remove = VUi.Btn("Remove", "Belrivel.SecondaryButton", () => RemoveAsync(d),
                $"Remove {d.DisplayName} from sync");
            inner = VUi.Row(grid, remove);
        }
        row.Child = inner;
        AutomationProperties.SetName(row, d.DisplayName + (d.Self ? ", this PC" : ""));
        return row;
    }

    /// <summary>
    /// Fills the main status line and the automatic-sync line. It is called on every Refresh that
    /// skips the rebuild, on each Idle tick and from BuildPaired.
    /// </summary>
    private void UpdateStatusLines()
    {
        var c = Client;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var devices = c.Devices.Count;
        // For example, 0 devices gives "", 1 gives " · 1 device" and 3 gives " · 3 devices".
        var extra = devices > 0 ? $" · {devices} device{(devices == 1 ? "" : "s")}" : "";
        string text;
        var brush = "Belrivel.Text";
        // Precedence: busy first. Next comes an error, but only if the last attempt was at or
        // after the last success, so an old error hides once a later sync succeeds. Then the last
        // sync time, then "not synced yet".
        if (c.Busy)
            text = "Syncing…";
        else if (c.LastError.Length > 0 && c.LastAttemptAt >= c.LastSyncAt)
        {
            text = "Could not sync: " + Friendly(c.LastError) + ".";
            // The retry note appears only while RetryAt is still ahead. For example, 90,000 ms
            // away reads "Trying again in 2 min".
            if (c.RetryAt > now) text += " Trying again " + In(c.RetryAt - now) + ".";
            brush = "Belrivel.Warning";
        }
        else if (c.LastSyncAt > 0)
            text = "Synced " + Ago(c.LastSyncAt) + extra;
        else
            text = "Not synced yet" + extra;
        // Say why nothing moved when the Vault is the reason.
        var session = VaultService.Session;
        // Only one Vault reason is added, checked in this order: local mode, then not set up, then
        // locked or read-only. None is added while busy.
        if (!c.Busy && session.IsLocalMode)
            text += ". Your Vault is kept on this PC only, so its passwords are not synced.";
        else if (!c.Busy && session.State == VaultState.NotSetUp)
            text += ". Set up the Vault above to start syncing your passwords.";
        else if (!c.Busy && (session.State != VaultState.Unlocked || session.ReadOnly))
            text += ". Changes wait until you unlock the Vault (Belrivel cannot read it while it is locked).";
        _statusLine.Text = text;
        _statusLine.SetResourceReference(TextBlock.ForegroundProperty, brush);
        // Depends only on SyncService.AutoAllowed, not on this PC's pairing state.
        _autoLine.Text = SyncService.AutoAllowed
            ? "Automatic sync is on: every few minutes and after each change, while Belrivel is open."
            : "Sync paused: no Premium on either app. Sync now still works, any time.";
    }

    // --- flows ---

    private void SetMode(Mode m, string working = "")
    {
        // Clearing the key matters for Idle-to-Idle moves, such as after a flow ends, where an
        // unchanged key would otherwise skip the rebuild.
        _mode = m;
        _working = working;
        _drawnKey = "";
        Refresh();
    }

    /// <summary>
    /// Shows Working, gets a pairing handle, shows the QR code, then waits for a peer and moves to
    /// Confirm. A PC that is already paired must unlock the Vault first, and a false result from
    /// that check ends the flow quietly.
    /// </summary>
    private async Task StartPairingAsync()
    {
        ShowStatus("");
        if (Client.IsPaired && !await VUi.EnsureUnlockedAsync(this, false)) return;

        // Cancelling the previous source stops any earlier flow still awaiting, before this one
        // replaces the shared fields.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetMode(Mode.Working, "Preparing a pairing code…");
        try
        {
            // The previous handle is disposed before it is overwritten.
            _join?.Dispose();
            _join = await Client.BeginPairingAsync(ct);
            SetMode(Mode.ShowQr);
            Analytics.Event("pw_sync_pair_start");
            // false means the code expired or the other side cancelled. Cancellation from this PC
            // arrives as an exception instead.
            var joined = await _join.WaitForPeerAsync(ct);
            if (!joined)
            {
                SetMode(Mode.Idle);
                ShowStatus("The pairing code expired or was cancelled on the other device. Start again when you are ready.", "Belrivel.Warning");
                return;
            }
            SetMode(Mode.Confirm);
        }
        catch (OperationCanceledException) { /* cancelled or window closed */ }
        catch (SyncRelayException e)
        {
            SetMode(Mode.Idle);
            ShowStatus("Could not start pairing: " + Friendly(e.Code) + ".");
        }
    }

    /// <summary>
    /// Checks the typed code locally, then asks the client to join. Success goes to Confirm, and
    /// failures return to JoinCode with the typed text still in the box.
    /// </summary>
    private async Task JoinWithCodeAsync()
    {
        var text = _codeBox.Text;
        // Only whether parsing succeeds matters here. The same raw text is passed to the client
        // below, not a parsed form.
        if (SyncPairing.Parse(text, out _) == null)
        {
            ShowStatus("That is not a pairing code. It has 26 letters and digits, like 7K3QD-…");
            return;
        }
        ShowStatus("");
        if (Client.IsPaired && !await VUi.EnsureUnlockedAsync(this, false)) return;

        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetMode(Mode.Working, "Looking for the other device…");
        try
        {
            _join?.Dispose();
            _join = await Client.JoinWithCodeAsync(text, ct);
            // A null handle from the client is treated like unparseable input.
            if (_join == null) { SetMode(Mode.JoinCode); ShowStatus("That is not a pairing code."); return; }
            SetMode(Mode.Confirm);
        }
        catch (OperationCanceledException) { }
        catch (SyncRelayException e)
        {
            SetMode(Mode.JoinCode);
            // "pairing_not_found" gets its own message. Other codes go through Friendly.
            ShowStatus(e.Code == "pairing_not_found"
                ? "No device is waiting with that code. Check the code, or start again on the other device (codes work for 5 minutes)."
                : "Could not join: " + Friendly(e.Code) + ".");
        }
    }

    /// <summary>
    /// Confirms the shared code and shows an outcome for each result. The handle is copied to a
    /// local because CancelPairingAsync can clear _join while this awaits.
    /// </summary>
    private async Task ConfirmAsync()
    {
        var join = _join;
        if (join == null) return;
        // Reuses the current pairing flow's source, so Cancel and OnUnloaded can stop the
        // confirmation. With no source, the call cannot be cancelled.
        var ct = _cts?.Token ?? CancellationToken.None;
        SetMode(Mode.Working, "Pairing… keep Belrivel open on both devices.");
        try
        {
            var result = await join.ConfirmAsync(ct);
            switch (result)
            {
                // Granted is the role recorded as "grant": this side waits up to two minutes for
                // the other device to finish. A timeout still counts as paired, with a softer
                // message.
                case SyncJoinResult.Granted:
                    // Wait for the joining device to finish.
                    SetMode(Mode.Working, "Paired. Waiting for the other device to finish…");
                    var joined = await join.WaitForJoinAsync(TimeSpan.FromMinutes(2), ct);
                    SetMode(Mode.Idle);
                    ShowStatus(joined ? "Paired. Your saved passwords now sync with the other device."
                                      : "Paired. The other device will finish when it is next online.", "Belrivel.Safe");
                    Analytics.Event("pw_sync_paired", new Dictionary<string, object?> { ["role"] = "grant" });
                    break;
                case SyncJoinResult.Joined:
                    SetMode(Mode.Idle);
                    ShowStatus("Paired and synced.", "Belrivel.Safe");
                    Analytics.Event("pw_sync_paired", new Dictionary<string, object?> { ["role"] = "join" });
                    break;
                case SyncJoinResult.Aborted:
                    SetMode(Mode.Idle);
                    ShowStatus("Pairing was stopped on the other device.", "Belrivel.Warning");
                    break;
                default:   // the other device did not finish in time
                    SetMode(Mode.Idle);
                    ShowStatus("The other device did not finish in time. Start again.", "Belrivel.Warning");
                    break;
            }
            // The device list is refreshed after any result that did not throw, without awaiting.
            _ = RefreshDevicesAsync();
        }
        catch (OperationCanceledException) { }     // window closed
        catch (SyncRelayException e)
        {
            SetMode(Mode.Idle);
            ShowStatus("Pairing failed: " + Friendly(e.Code) + ".");
        }
        catch (SyncFormatException)
        {
            SetMode(Mode.Idle);
            ShowStatus("Pairing failed: the other device's answer could not be opened. Start again.");
        }
        catch (VaultException e)
        {
            SetMode(Mode.Idle);
            ShowStatus(VaultService.Describe(e.Reason));
        }
        finally
        {
            // Clears the field only if it still holds this handle, so a pairing started meanwhile
            // keeps its own.
            join.Dispose();
            if (ReferenceEquals(_join, join)) _join = null;
        }
    }

    /// <summary>
    /// Stop pairing on this device and tell the other waiting device to stop.
    /// </summary>
    private async Task CancelPairingAsync(bool mismatch = false, bool silent = false)
    {
        // Clears the shared fields and redraws before the slower abort call, so the card returns
        // to Idle at once. The captured handle is still used to tell the other device.
        var join = _join;
        _cts?.Cancel();
        _cts = null;
        _join = null;
        if (!silent) SetMode(Mode.Idle);
        else _mode = Mode.Idle;
        if (join != null)
        {
            // The abort request is given at most ten seconds.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await join.AbortAsync(wait.Token);
            join.Dispose();
        }
        // The mismatch warning is shown only after the abort has finished.
        if (mismatch)
            ShowStatus("Pairing stopped. Start again, and make sure only your own phone scans the QR code.", "Belrivel.Warning");
    }

    /// <summary>
    /// Runs one manual sync and reports counts or the reason it did not run. The device list is
    /// refreshed afterwards in every case except local mode.
    /// </summary>
    private async Task SyncNowAsync()
    {
        if (VaultService.Session.IsLocalMode)
        {
            // This Vault keeps its passwords on one PC only.
            ShowStatus(VaultService.Describe("local_only"), "Belrivel.Warning");
            return;
        }
        ShowStatus("");
        // Redraws with the cleared status before the wait.
        Refresh();
        var report = await SyncService.SyncNowAsync(CancellationToken.None);
        switch (report.Outcome)
        {
            case SyncOutcome.Done:
                var parts = new List<string>();
                // Only non-zero counts are listed. For example, Added 2, Updated 0 and Deleted 1
                // gives "Synced: 2 new, 1 deleted."
                if (report.Added > 0) parts.Add($"{report.Added} new");
                if (report.Updated > 0) parts.Add($"{report.Updated} changed");
                if (report.Deleted > 0) parts.Add($"{report.Deleted} deleted");
                ShowStatus(parts.Count > 0 ? "Synced: " + string.Join(", ", parts) + "." : "Synced. Everything is up to date.", "Belrivel.Safe");
                Analytics.Event("pw_sync_now");
                break;
            // Removed and NotPaired leave no status text; the body's own content covers those
            // states.
            case SyncOutcome.Removed:
                ShowStatus("");
                break;
            case SyncOutcome.Waiting:
                ShowStatus("The sync server asked Belrivel to slow down. Try again in a minute.", "Belrivel.Warning");
                break;
            case SyncOutcome.NotPaired:
                break;
            default:
                ShowStatus("Could not sync: " + Friendly(report.Error) + ".", "Belrivel.Warning");
                break;
        }
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Fetches the device list and forces a rebuild so the rows and key reflect it. Relay errors
    /// keep the previous list.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        try { await Client.RefreshDevicesAsync(CancellationToken.None); }
        catch (SyncRelayException) { /* the list is a nicety; keep the last one */ }
        _drawnKey = "";
        Refresh();
    }

    /// <summary>
    /// Proceeds only on Yes. The device list is refreshed whether the removal succeeded or failed.
    /// </summary>
    private async Task RemoveAsync(SyncPeer d)
    {
        if (VUi.Msg(this,
            "Remove \"" + d.DisplayName + "\" from sync?\n\n" +
            "It stops receiving changes and its waiting changes are deleted from relay.example. The passwords " +
            "already on it stay there; if the device was lost or stolen, change your important passwords.",
            "Remove device", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await Client.RemoveDeviceAsync(d.DevId, CancellationToken.None);
            ShowStatus("\"" + d.DisplayName + "\" was removed from sync.", "Belrivel.Safe");
            Analytics.Event("pw_sync_remove_device");
        }
        catch (SyncRelayException e) { ShowStatus("Could not remove it: " + Friendly(e.Code) + "."); }
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Proceeds only on Yes. The key is cleared and the card redrawn on success and on failure
    /// alike.
    /// </summary>
    private async Task DeleteAllAsync()
    {
        if (VUi.Msg(this,
            "Turn off sync and delete your sync data from relay.example?\n\n" +
            "Every device in your sync group stops syncing, and every change still waiting for a device is " +
            "deleted. Your saved passwords stay on this PC and on your phone. You can pair again later.",
            "Delete my sync data", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await Client.DeleteAllAsync(CancellationToken.None);
            ShowStatus("Sync is off and your sync data was deleted from relay.example.", "Belrivel.Safe");
            Analytics.Event("pw_sync_delete_all");
        }
        catch (SyncRelayException e)
            { ShowStatus("Could not delete it: " + Friendly(e.Code) + ". Nothing was changed; try again."); }
        _drawnKey = "";
        Refresh();
    }

    // --- QR rendering ---

    /// <summary>
    /// Render <paramref name="text"/> as a crisp black-on-white QR image (vector modules, so no
    /// blurring at any DPI).
    /// </summary>
    internal static FrameworkElement QrImage(string text, double size)
    {
        // Draws in module units. Example: a 29-module code gives n = 29 + 8 = 37 units, scaled
        // uniformly into 216 px, or about 5.8 px per module.
        var code = QrCode.EncodeText(text, QrCode.Ecc.Medium);
        const int quiet = 4;                                // spec minimum light border
        // n is the full side length: the code plus four light modules on each side.
        int n = code.Size + quiet * 2;
        // One pixel per module: the EdgeMode=Aliased below keeps them crisp at any display size.
        var geometry = new System.Windows.Media.StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Each set module becomes a closed unit square offset by the quiet zone. All squares
            // share one geometry, so the image is one black drawing over one white square.
            for (int y = 0; y < code.Size; y++)
                for (int x = 0; x < code.Size; x++)
                    if (code[x, y])
                    {
                        var p = new Point(x + quiet, y + quiet);
                        ctx.BeginFigure(p, isFilled: true, isClosed: true);
                        ctx.LineTo(new Point(p.X + 1, p.Y), false, false);
                        ctx.LineTo(new Point(p.X + 1, p.Y + 1), false, false);
                        ctx.LineTo(new Point(p.X, p.Y + 1), false, false);
                    }
        }
        // Freezing makes the geometry and the drawing group immutable, so WPF can use them without
        // change tracking.
        geometry.Freeze();
        var group = new System.Windows.Media.DrawingGroup();
        group.Children.Add(new System.Windows.Media.GeometryDrawing(
            System.Windows.Media.Brushes.White, null, new System.Windows.Media.RectangleGeometry(new Rect(0, 0, n, n))));
        group.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.Black, null, geometry));
        group.Freeze();

        var image = new Image
        {
            Source = new System.Windows.Media.DrawingImage(group),
            Width = size, Height = size, Stretch = System.Windows.Media.Stretch.Uniform
        };
        System.Windows.Media.RenderOptions.SetEdgeMode(image, System.Windows.Media.EdgeMode.Aliased);
        AutomationProperties.SetName(image,
            "QR code to pair your phone. If you cannot scan it, type the code shown next to it.");
        return new Border
        {
            Child = image,
            Background = System.Windows.Media.Brushes.White,   // quiet zone stays light even in dark mode
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Top
        };
    }

    // --- helpers ---

    internal static string Friendly(string code) => code switch
    {
        "offline" => "no internet connection, or relay.example cannot be reached",
        "rate_limited" => "too many requests just now (Belrivel waits a minute)",
        "inbox_full" => "your other device has too many changes waiting; open Belrivel on it",
        "quota_exceeded" => "today's sync limit was reached; it continues tomorrow",
        "group_full" => "this sync group already has 10 devices; remove one first",
        "bad_token" or "pairing_not_found" => "the pairing code expired; start again",
        "mbox_full" => "too many tries with this code; start again",
        "too_many" => "too many pairing codes are open; wait 10 minutes",
        "client_error" => "something went wrong on this PC; it tries again later",
        "not_paired" => "this PC is not paired with your phone",
        "lease_held" => "the Vault is open on another device",
        "local_only" => "your Vault is kept on this PC only, so it is not synced",
        "server_error" or "bad_response" or "db_unavailable" or "disabled" or "not_implemented"
            => "the sync server had a problem; it tries again later",
        _ when code.StartsWith("http_", StringComparison.Ordinal) => "the sync server is not available yet",
        _ when code.StartsWith("vault_", StringComparison.Ordinal) => VaultService.Describe(code[6..]).TrimEnd('.').ToLowerInvariant(),
        "" => "unknown error",
        _ => "error " + code
    };

    /// <summary>
    /// Formats a Unix-millisecond time. Zero or less gives "never", under a minute (including
    /// future times) gives "just now", and under an hour gives whole minutes, so 5 min 40 s reads
    /// "5 min ago". Otherwise it shows the local clock time if today, or the day and month if not.
    /// </summary>
    internal static string Ago(long ms)
    {
        if (ms <= 0) return "never";
        var d = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(ms);
        if (d < TimeSpan.FromMinutes(1)) return "just now";
        if (d < TimeSpan.FromHours(1)) return $"{(int)d.TotalMinutes} min ago";
        var local = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return local.Date == DateTime.Today ? "at " + local.ToString("HH:mm")
                                            : "on " + local.ToString("d MMM, HH:mm");
    }

    private static string In(long ms)
    {
        // Rounds up to whole minutes: 60,000 gives 1 and 90,000 gives (149,999 / 60,000) = 2.
        // Anything below 60,000 reads "in a minute".
        if (ms >= 60_000) return $"in {(ms + 59_999) / 60_000} min";
        return "in a minute";
    }

    /// <summary>
    /// Replaces the whole margin with a top-only one and returns the same element, so it can be
    /// used inline.
    /// </summary>
    private static T Spaced<T>(T e, double top) where T : FrameworkElement
    {
        e.Margin = new Thickness(0, top, 0, 0);
        return e;
    }

    /// <summary>Remove an element from whatever container it is in, so it can be re-parented.</summary>
    private static void Detach(FrameworkElement e)
    {
        // A null parent, or a parent of any other kind, matches no case and is left as it is.
        switch (e.Parent)
        {
            case Panel p: p.Children.Remove(e); break;
            case Decorator d: d.Child = null; break;
            case ContentControl c: c.Content = null; break;
        }
    }

    /// <summary>
    /// The default colour resource is the danger one. Empty text collapses the line, and the
    /// resource reference follows theme changes.
    /// </summary>
    private void ShowStatus(string text, string brush = "Belrivel.Danger")
    {
        _status.Text = text;
        _status.SetResourceReference(TextBlock.ForegroundProperty, brush);
        _status.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
