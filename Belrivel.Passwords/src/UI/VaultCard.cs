/*
 * Shows the vault's current state on the home screen and lets the user act on it, driven entirely
 * by the shared vault session. Refresh reads the session's flags and folds them into a state key.
 * It rebuilds the body only when that key changes, using one of four builders: not set up, locked,
 * unreadable or unlocked. While unlocked, a tab strip, a tag filter bar and a content host show
 * either the Passwords section built here or one of three lazily created section objects, which
 * receive the selected tag and are told when they are left or shut down. The card listens to the
 * session's Changed event only between Loaded and Unloaded. Long-lived controls such as the search
 * box and list are detached and re-parented on every rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Belrivel.Core;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault;
using Microsoft.Win32;

namespace Belrivel.Passwords.UI;

/// <summary>
/// The Belrivel Vault card on the home screen: one Belrivel PIN and the key in
/// this PC's security chip open encrypted photos, videos, files, notes and
/// passwords. While it is unlocked the user can add or export any of it.
/// </summary>
internal sealed class VaultCard : Border
{
    /// <summary>The section shown. Static, so it stays the same when the card
    /// is drawn again.</summary>
    private enum Tab { Passwords, Media, Files, Notes }
    /// <summary>
    /// Because the field is static, every card instance in the process shares it, so a newly built
    /// card opens on the section chosen last.
    /// </summary>
    private static Tab _tab = Tab.Passwords;

    /// <summary>Most logins drawn at once; search to reach the rest.</summary>
    public const int MaxRows = 300;

    /// <summary>
    /// Holds the header, intro, body and status line in that order. Only _body is emptied on a
    /// redraw, so the header, intro and status line stay in place.
    /// </summary>
    private readonly StackPanel _root = new();
    /// <summary>
    /// The state label in the header's right-hand column. Refresh sets both its text and its colour
    /// on every call, whether or not the body is rebuilt.
    /// </summary>
    private readonly TextBlock _chip = VUi.Txt("", "Belrivel.Muted");
    private readonly TextBlock _intro = VUi.Txt("", "Belrivel.Muted");
    /// <summary>
    /// Emptied and refilled by Refresh whenever the state key differs from _drawnState; otherwise
    /// left untouched.
    /// </summary>
    private readonly StackPanel _body = new();

    // Passwords tab controls, kept across drawings and moved between parents
    // (see Detach).
    private readonly TextBox _search = VUi.Box("Search saved logins", false);
    /// <summary>
    /// Sits in the same grid cell as the search box, on top of it. It is visible only while the box
    /// is empty, checked both on each text change and when the Passwords panel is built.
    /// </summary>
    private readonly TextBlock _searchHint = VUi.Txt("Search by name, username, website or tag", "Belrivel.Muted");
    /// <summary>
    /// Filled by FillList with one row per matching login. DropTabs also empties it, so no login
    /// rows stay in the tree after the vault leaves the unlocked state.
    /// </summary>
    private readonly StackPanel _list = new();
    /// <summary>
    /// The summary line above the list, such as a total, a tag count or a match count, set by
    /// FillList.
    /// </summary>
    private readonly TextBlock _count = VUi.Txt("", "Belrivel.Muted");

    /// <summary>
    /// Used only by the legacy locked state, where it feeds UnlockLegacy. It is cleared after every
    /// attempt, each time that state is drawn, and on unload.
    /// </summary>
    private readonly PasswordBox _pin = VUi.Pw("Belrivel PIN", 12);

    // Tabs, built lazily. Only Passwords is in this file; the
    // photos/videos, files and notes tabs each own their data and state.
    private StackPanel? _pwPanel;
    /// <summary>
    /// Created on the first visit to its section and kept across tab switches. DropTabs calls
    /// Shutdown on it and nulls it once the vault is no longer unlocked.
    /// </summary>
    private VaultMediaTab? _media;
    private VaultFilesTab? _files;
    private VaultNotesTab? _notes;
    /// <summary>
    /// Rebuilt in full by DrawTabStrip after every tab change so the selected styling follows _tab.
    /// </summary>
    private readonly StackPanel _tabStrip = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Its Content is the panel of the section on screen. Refresh sets it to null before rebuilding
    /// so the old section panel loses its parent.
    /// </summary>
    private readonly ContentControl _tabHost = new() { Focusable = false };
    /// <summary>
    /// Its Selected tag narrows the Passwords list in FillList and is handed to the other sections'
    /// Filter in RefreshActive. DropTabs clears it.
    /// </summary>
    private readonly TagFilterBar _filterBar = new();

    /// <summary>
    /// The single message line under the body, written only through ShowStatus.
    /// </summary>
    private readonly TextBlock _status = VUi.Txt("", "Belrivel.Body");

    // Only the open (visible) window listens to the shared session, so a
    // Changed event can never rebuild a page that is not on screen.
    private bool _open;

    // The shape of the drawn body; a change that keeps it leaves the body
    // as it is.
    private string? _drawnState;

    // The section object on screen, or null for Passwords.
    private VaultTab? ActiveTab => _tab == Tab.Media ? _media : _tab == Tab.Files ? _files : _tab == Tab.Notes ? _notes : null;

    /// <summary>
    /// Builds the fixed parts once, wires the handlers and draws a first body. OnLoaded later
    /// forces a full redraw, because the session may have moved on by then.
    /// </summary>
    public VaultCard()
    {
        SetResourceReference(StyleProperty, "Belrivel.Card");
        Child = _root;

        // Two columns: the icon and title take the remaining width, and the state label sits in an
        // auto-sized column on the right.
        Grid head = new();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel title = new() { Orientation = Orientation.Horizontal };
        TextBlock icon = new() { Text = "\uE72E", Margin = new Thickness(0, 0, 10, 0) };
        icon.SetResourceReference(StyleProperty, "Belrivel.Icon");
        title.Children.Add(icon);
        TextBlock headText = VUi.Txt("Vault", "Belrivel.CardTitle");
        headText.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(headText);
        head.Children.Add(title);
        _chip.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_chip, 1);
        head.Children.Add(_chip);
        _root.Children.Add(head);

        _intro.Text = "Your passwords, photos, videos, files and notes, kept on this PC and encrypted (AES-256). Its key opens with your Belrivel PIN on this PC only, or, if you choose, with your PIN and Belrivel on your phone. The Vault locks again after 5 minutes without use.";
        _intro.Margin = new Thickness(0, 2, 0, 8);
        _root.Children.Add(_intro);

        _root.Children.Add(_body);

        _status.Visibility = Visibility.Collapsed;
        _status.Margin = new Thickness(0, 6, 0, 0);
        _root.Children.Add(_status);

        // Every keystroke re-runs the whole filter and redraws the list; the hint is shown only
        // while the box is empty.
        _search.TextChanged += (_, _) =>
        {
            _searchHint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            FillList();
        };
        // Enter in the PIN box runs the same legacy unlock as the Unlock button. Marking the key
        // handled stops it from travelling further.
        _pin.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; OnPin(); }
        };
        _filterBar.SelectionChanged += OnFilterChanged;
        // Preview events reach the card before its children, so any key press or mouse press
        // anywhere inside the card calls Touch on the shared session, even when a child then
        // handles the input.
        PreviewKeyDown += (_, _) => VaultService.Session.Touch();
        PreviewMouseDown += (_, _) => VaultService.Session.Touch();
        // Loaded and Unloaded can each fire more than once for the same element; both handlers are
        // guarded by _open.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        Refresh();
    }

    /// <summary>
    /// The _open check stops a second Loaded without an Unloaded in between from subscribing to
    /// Changed twice.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_open) return;
        _open = true;
        VaultService.Session.Changed += OnChanged;
        // Redraw after this turn: the session may have changed while the
        // card was not loaded.
        await System.Threading.Tasks.Task.Yield();
        // Clearing the remembered shape makes the following Refresh rebuild the body even when the
        // state key equals the one drawn before the card was unloaded.
        _drawnState = null;
        Refresh();
    }

    /// <summary>
    /// Mirrors OnLoaded. After this runs, an off-screen card no longer reacts to session changes,
    /// keeps no typed PIN, and has told the section on screen that it is being left.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_open) return;
        _open = false;
        VaultService.Session.Changed -= OnChanged;
        _pin.Clear();
        ActiveTab?.Leaving();
    }

    /// <summary>
    /// BeginInvoke queues Refresh on this card's dispatcher instead of running it inside the
    /// session's event call, so the redraw runs on the UI thread after the raiser returns.
    /// </summary>
    private void OnChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(Refresh));

    // ----------------------------------------------------------------- states

    internal void Refresh()
    {
        // Reads the shared session once; all the flags below come from this one object.
        VaultSession s = VaultService.Session;
        VaultState st = s.State;
        // Any state other than the three named ones, including NotSetUp, shows "Not set up".
        _chip.Text = st switch
        {
            VaultState.Unlocked => "Unlocked",
            VaultState.Locked => "Locked",
            VaultState.Unreadable => "Needs attention",
            _ => "Not set up"
        };
        // Unlocked uses the safe brush, Unreadable the warning brush, and every other state the
        // muted text brush.
        _chip.SetResourceReference(TextBlock.ForegroundProperty, st == VaultState.Unlocked ? "Belrivel.Safe" : st == VaultState.Unreadable ? "Belrivel.Warning" : "Belrivel.TextMuted");

        // Only while unlocked are there decrypted previews and open viewer
        // windows; locking or changing state closes what can be reopened.
        if (st != VaultState.Unlocked) DropTabs();

        // A body shape already on screen is never rebuilt with the same shape
        // (the page would revert); everything else spells the shape out.
        string key = $"{st}|{s.ReadOnly}|{s.PhonePending}|{s.IsEnrolled}|{s.RekeyDue}|{st == VaultState.Locked && s.PhoneRemoved}|{(st == VaultState.Unlocked ? s.LocalOpen : st == VaultState.Locked && s.IsLocalMode)}|{s.Mode}|{st == VaultState.Unlocked && s.RecoveryCodeUnconfirmed}|{s.LocalHardwareBound}";
        if (key != _drawnState)
        {
            // Removing the body's children does not free the long-lived controls nested inside
            // rows and panels. Each is detached from its own parent here, because WPF throws
            // InvalidOperationException when an element that still has a parent is added to
            // another.
            _drawnState = key;
            _body.Children.Clear();
            foreach (FrameworkElement t in new FrameworkElement[] { _search, _searchHint, _count, _list, _pin, _tabStrip, _tabHost, _filterBar }) Detach(t);
            _tabHost.Content = null;
            // The search controls were just taken out of the Passwords panel, so it is built again.
            _pwPanel = null;
            // A rebuilt body starts with no status message.
            ShowStatus("");
            // The intro paragraph appears in every state except Unlocked.
            _intro.Visibility = st == VaultState.Unlocked ? Visibility.Collapsed : Visibility.Visible;
            // The default branch covers Unlocked and any state value not listed here.
            switch (st)
            {
                case VaultState.NotSetUp: BuildNotSetUp(); break;
                case VaultState.Locked: BuildLocked(s); break;
                case VaultState.Unreadable: BuildUnreadable(s); break;
                default: BuildUnlocked(s); break;
            }
        }
        // Runs on every Refresh while unlocked, even when the body was kept, so changes to stored
        // data still reach the filter tags and the section on screen.
        if (st == VaultState.Unlocked)
        {
            _filterBar.Refresh();
            RefreshActive();
        }
    }

    /// <summary>Redraws the section on screen.</summary>
    private void RefreshActive()
    {
        // When a non-Passwords tab is selected but its object has not been created yet, ActiveTab
        // is null and nothing is redrawn.
        if (_tab == Tab.Passwords) FillList();
        else if (ActiveTab is { } tab)
        {
            // The filter is set before Refresh so the section draws with the tag currently
            // selected.
            tab.Filter = _filterBar.Selected;
            tab.Refresh();
        }
    }

    /// <summary>
    /// Filter changes while the vault is not unlocked are ignored. Otherwise the active section
    /// gets the same Leaving call it gets on a tab switch, and is then redrawn with the new tag.
    /// </summary>
    private void OnFilterChanged()
    {
        if (VaultService.Session.State != VaultState.Unlocked) return;
        ActiveTab?.Leaving();
        RefreshActive();
    }

    /// <summary>Shuts down and closes every section's decrypted preview and
    /// open viewer windows (locking, or the Vault stops being open).</summary>
    private void DropTabs()
    {
        // Every created section is shut down and then dropped, so the next unlock builds fresh
        // section objects.
        foreach (VaultTab? t in new VaultTab?[] { _media, _files, _notes })
            t?.Shutdown();
        _media = null;
        _files = null;
        _notes = null;
        // Nulling the Passwords panel and emptying the list leaves no login rows behind; the panel
        // is rebuilt on the next unlocked draw.
        _pwPanel = null;
        _list.Children.Clear();
        _filterBar.Clear();
        // Viewer windows live outside this card, so they are closed separately from the sections.
        VaultViewerWindow.CloseAll();
    }

    private void BuildNotSetUp()
    {
        // Explains the two ways the vault can open and offers a single button that starts setup.
        _body.Children.Add(VUi.Txt(
            "Set it up once and choose how it opens: \"This PC only\" (recommended) — your own Belrivel PIN, with its key locked to this PC and your Windows account, not synced, no phone needed — or \"Use my phone too\" — your PIN and Belrivel on your phone, synced with your phone (pair it first: \"Sync with your phone\", below). Then add photos, videos, files and notes, keep the logins you send from your phone with Belrivel Link, or bring everything over from Belrivel on your phone with its encrypted backup (.aegixvault).",
            "Belrivel.Body"));
        // Setup runs asynchronously with this card's window as owner.
        Button setUp = VUi.IconBtn("\uE72E", "Set up the Vault", "Belrivel.PrimaryButton",
            async () => await VUi.SetUpAsync(Window.GetWindow(this)));
        _body.Children.Add(VUi.Wrap(10, setUp));
    }

    private void BuildLocked(VaultSession session)
    {
        // Any lock reason from the service is shown as a warning above whichever branch follows.
        string? reason = VaultService.TakeLockReason();
        if (reason != null) _body.Children.Add(VUi.Colored(VUi.Txt(VaultService.Describe(reason), "Belrivel.Body"), "Belrivel.Warning"));

        // A vault created before the 2FA has no key in the chip: it opens
        // read-only with the PIN alone until the user protects it.
        if (session.IsLegacy)
        {
            // The legacy branch is the only one with the PIN box inline. It unlocks through OnPin
            // and UnlockLegacy; every other branch opens the unlock dialog through VUi.Unlock.
            _body.Children.Add(VUi.Txt("Locked. This Vault was made before Belrivel Mobile protection: your Belrivel PIN opens it read-only. Then protect it with your phone to add or change things again.", "Belrivel.Body"));
            _pin.Clear();
            Button unlock = VUi.Btn("Unlock", "Belrivel.PrimaryButton", OnPin, "Unlock read-only with your Belrivel PIN");
            Grid pinRow = VUi.Row(_pin, unlock);
            // The fixed width and left alignment keep the PIN row from stretching across the whole
            // card.
            pinRow.Width = 420;
            pinRow.HorizontalAlignment = HorizontalAlignment.Left;
            _body.Children.Add(VUi.Field("Belrivel PIN", pinRow, 10));
            _body.Children.Add(VUi.Wrap(10,
                VUi.Btn("Forgot PIN?", "Belrivel.SecondaryButton", () => VUi.RunFlow(this, Vault2fDialog.Flow.Legacy))));
            return;
        }

        // Checked after the legacy case and before the Local and phone cases, so a key this PC
        // cannot use never gets an Unlock button, only an explanation.
        if (session.Mode == VaultKeyMode.Unknown)
        {
            // The key exists but this PC cannot use it. Never offer to erase
            // it: the files stay untouched.
            TextBlock warning = VUi.Colored(VUi.Txt(VaultService.Describe("key2_unreadable"), "Belrivel.Body"), "Belrivel.Warning");
            warning.FontWeight = FontWeights.SemiBold;
            _body.Children.Add(warning);
            _body.Children.Add(VUi.Txt("Belrivel never changes or deletes a file it cannot read. Open Belrivel with the Windows account that set up the Vault, or restart the PC and try again.", "Belrivel.Muted"));
            return;
        }
        // This PC only mode offers Unlock and Forgot PIN, but no lost-phone flow.
        if (session.Mode == VaultKeyMode.Local)
        {
            // This PC only: the PIN alone opens it.
            _body.Children.Add(VUi.Txt("Locked. Your Belrivel PIN opens it on this PC.", "Belrivel.Body"));
            Button unlock = VUi.IconBtn("\uE785", "Unlock", "Belrivel.PrimaryButton", () => VUi.Unlock(Window.GetWindow(this)), "Unlock the Vault with your Belrivel PIN");
            Button forgotLocal = VUi.Btn("Forgot PIN?", "Belrivel.SecondaryButton", () => VUi.RunFlow(this, Vault2fDialog.Flow.LocalForgotPin));
            _body.Children.Add(VUi.Wrap(10, unlock, forgotLocal));
            return;
        }

        // Reached only for a phone-mode vault, since Local and Unknown returned above. It offers
        // Unlock alone, with no Forgot PIN or Lost phone buttons.
        if (session.PhoneRemoved)
        {
            _body.Children.Add(VUi.Txt("Locked. Your lost phone was removed from this Vault. Until you protect it with your new phone, it opens with your Belrivel PIN and your recovery code.", "Belrivel.Body"));
            Button open = VUi.IconBtn("\uE785", "Unlock", "Belrivel.PrimaryButton", () => VUi.Unlock(Window.GetWindow(this)), "Unlock the Vault with your PIN and your recovery code");
            _body.Children.Add(VUi.Wrap(10, open));
            return;
        }
        // Uses the enrolled phone's name when it is non-empty. A missing enrolment, a null name or
        // an empty name all fall back to "your phone".
        string device = session.Enrolment is { } e && e.PhoneName is { Length: > 0 } n ? n : "your phone";
        _body.Children.Add(VUi.Txt($"Locked. To open it you need your Belrivel PIN and {device}.", "Belrivel.Body"));
        Button unlockBtn = VUi.IconBtn("\uE785", "Unlock", "Belrivel.PrimaryButton", () => VUi.Unlock(Window.GetWindow(this)), "Unlock the Vault with your PIN and your phone");
        Button forgot = VUi.Btn("Forgot PIN?", "Belrivel.SecondaryButton", () => VUi.RunFlow(this, Vault2fDialog.Flow.ForgotPin));
        Button lost = VUi.Btn("Lost your phone?", "Belrivel.SecondaryButton", () => VUi.RunFlow(this, Vault2fDialog.Flow.LostPhone));
        _body.Children.Add(VUi.Wrap(10, unlockBtn, forgot, lost));
    }

    private void BuildUnreadable(VaultSession session)
    {
        // The session's error reason, turned into text by the service, is the bold warning
        // heading.
        TextBlock h = VUi.Colored(VUi.Txt(VaultService.Describe(session.Error), "Belrivel.Body"), "Belrivel.Warning");
        h.FontWeight = FontWeights.SemiBold;
        _body.Children.Add(h);
        TextBlock note = VUi.Txt("Belrivel never overwrites a file it cannot read. You can keep it as it is (for example, open Belrivel with the Windows account that saved it), or move it aside and start a new, empty vault; the old file stays in the same folder and is not deleted. If you have a backup (.aegixvault or .aegixpw), import it into the new vault.", "Belrivel.Muted");
        note.Margin = new Thickness(0, 4, 0, 0);
        _body.Children.Add(note);
        // Built as a list because the first action depends on ReadOnly, while Lock is always added
        // last.
        List<FrameworkElement> actions = new();
        if (session.ReadOnly)
        {
            // The read-only case replaces the note text and offers protection instead of starting
            // a new vault.
            note.Text = "Belrivel never overwrites a file it cannot read. This Vault was made before the current protection: protect it first (on this PC only, or with your phone too), then you can move the unreadable file aside and start a new, empty vault.";
            actions.Add(VUi.Btn("Protect it now", "Belrivel.PrimaryButton", async () => await VUi.SetUpAsync(Window.GetWindow(this)), "Protect your Vault now"));
        }
        else
        {
            actions.Add(VUi.Btn("Start a new vault", "Belrivel.SecondaryButton", () =>
            {
                // Any answer but Yes, including closing the box, cancels without touching the
                // file.
                if (VUi.Msg(this, "Move the unreadable file aside and start a new, empty vault? The old file is kept in the Belrivel folder.", "Vault",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                try
                {
                    // Returns the path the unreadable file now has, which is shown to the user. A
                    // VaultException shows the service's text for its reason, and IO or access
                    // errors are reported as the file being in use; other exceptions are not
                    // caught here.
                    string aside = VaultService.Session.MoveUnreadableAside();
                    Log.Write("vault", "unreadable vault moved aside");
                    VUi.Msg(this, "A new vault is ready. The old file is kept as:\n" + aside, "Vault");
                }
                catch (VaultException vex) { VUi.Msg(this, VaultService.Describe(vex.Reason), "Vault", MessageBoxButton.OK, MessageBoxImage.Warning); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { VUi.Msg(this, "Could not move the file: it is in use. Try again in a moment.", "Vault", MessageBoxButton.OK, MessageBoxImage.Warning); }
            }));
        }
        // Locking is passed as a method group, so the button calls the service directly.
        actions.Add(VUi.Btn("Lock", "Belrivel.SecondaryButton", VaultService.LockNow, "Lock the Vault"));
        _body.Children.Add(VUi.Wrap(10, actions.ToArray()));
    }

    /// <summary>A warning-text block with one action, for states that need the
    /// user's attention on the otherwise normal Vault page (this PC holds the
    /// only copy of their recovery code; the phone's key needs renewing).</summary>
    private Border Banner(string title, string text, string button, Action onClick, string name)
    {
        // A heading, a body text and one primary button inside a wrap panel. The PhonePending
        // branch of BuildUnlocked relies on the wrap panel being the last child so it can add a
        // second button.
        StackPanel panel = new();
        TextBlock head = VUi.Txt(title, "Belrivel.SectionLabel");
        panel.Children.Add(head);
        panel.Children.Add(VUi.Txt(text, "Belrivel.Body"));
        panel.Children.Add(VUi.Wrap(8, VUi.IconBtn("\uE72E", button, "Belrivel.PrimaryButton", onClick, name)));
        Border border = new()
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 4),
            Margin = new Thickness(0, 0, 0, 12),
            BorderThickness = new Thickness(1)
        };
        border.SetResourceReference(Border.BackgroundProperty, "Belrivel.SurfaceVariant");
        border.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Warning");
        // The banner's accessible name is its heading, so assistive tools announce it by title.
        AutomationProperties.SetName(border, title);
        border.Child = panel;
        return border;
    }

    /// <summary>
    /// At most one banner is shown, chosen in this order: read-only, phone pending, unconfirmed
    /// recovery code, then key renewal due. The section tabs and the backup block follow. PIN and
    /// protection actions come last, and only for a vault that is neither read-only nor waiting for
    /// its new phone.
    /// </summary>
    private void BuildUnlocked(VaultSession session)
    {
        if (session.ReadOnly)
        {
            _body.Children.Add(Banner("Protect your Vault",
                "This Vault was made before the current protection, so it is open read-only: you can see, copy and export what is in it. Protect it to add or change things again: on this PC only with your Belrivel PIN (recommended), or with your PIN and your phone.",
                "Protect it now", async () => await VUi.SetUpAsync(Window.GetWindow(this)), "Protect your Vault now"));
        }
        else if (session.PhonePending)
        {
            // The PC already has a working key (PIN + recovery code); this
            // banner only offers to also protect it with the new phone now.
            Border banner = Banner("Finish protecting your Vault",
                "You opened the Vault with your PIN and recovery code. Protect it with your new phone now, or keep it on this PC only: until then, it needs the recovery code again next time.",
                "Protect with my new phone", () => VUi.RunFlow(this, Vault2fDialog.Flow.NewPhone), "Protect your Vault with your new phone");
            // The extra button is added only if the banner's content and last child still have
            // these types; if Banner's layout changed, the banner would quietly show just its
            // first button.
            if (banner.Child is StackPanel content &&
                content.Children[^1] is WrapPanel actions)
                actions.Children.Add(VUi.Btn("Use on this PC only", "Belrivel.SecondaryButton",
                    () =>
                    {
                        // A status message is shown only when the flow reports success; a
                        // cancelled or failed flow leaves the status as it was.
                        if (VUi.RunFlow(this, Vault2fDialog.Flow.MakeLocal))
                            ShowStatus("Your Vault is now kept on this PC only, and you have a new recovery code.", "Belrivel.Safe");
                    }, "Keep the Vault on this PC only instead"));
            _body.Children.Add(banner);
        }
        else if (session.RecoveryCodeUnconfirmed)
        {
            _body.Children.Add(Banner("Make a new recovery code",
                "Belrivel could not confirm that you kept your last recovery code (the window closed before you checked your copy). Make a new one now and keep it safe; the old one stops working.",
                "Make a new recovery code",
                () =>
                {
                    if (VUi.RunFlow(this, Vault2fDialog.Flow.NewCode)) ShowStatus("You have a new recovery code. The old one no longer works.", "Belrivel.Safe");
                }, "Make a new recovery code"));
        }
        else if (session.RekeyDue is { } rekey)
        {
            // The service's text for the renewal problem comes first; the fixed sentence after it
            // tells the user the current key still works.
            _body.Children.Add(Banner("Your Vault key was not renewed", VaultService.RekeyProblem(rekey, session)
                + " Your Vault still works with its current key, but it should get a new one: renew it now.", "Renew the key now",
                () =>
                {
                    if (VUi.RunFlow(this, Vault2fDialog.Flow.RenewKey)) ShowStatus("Your Vault has a new key, and you have a new recovery code.", "Belrivel.Safe");
                }, "Renew the Vault key now"));
        }
        Button lockBtn = VUi.IconBtn("\uE72E", "Lock now", "Belrivel.SecondaryButton", VaultService.LockNow, "Lock the Vault now");
        lockBtn.VerticalAlignment = VerticalAlignment.Center;
        // The tab strip and the Lock button share one row, with the button on the right.
        Grid tabBar = VUi.Row(_tabStrip, lockBtn);
        tabBar.Margin = new Thickness(0, 0, 0, 12);
        _body.Children.Add(tabBar);
        // Order matters: the filter bar is refreshed before ShowTab, because ShowTab ends in
        // RefreshActive, which reads the filter's selected tag.
        DrawTabStrip();
        _filterBar.Refresh();
        _body.Children.Add(_filterBar);
        _body.Children.Add(_tabHost);
        ShowTab(_tab);

        // The whole-vault backup, visible from any tab.
        _body.Children.Add(VUi.Separator(12, 4));
        _body.Children.Add(VUi.Txt("Encrypted backup", "Belrivel.SectionLabel"));
        _body.Children.Add(VUi.Txt("Everything in your Vault in one .aegixvault file, locked with a passphrase you choose. Use it to keep a copy, and to move photos, videos, files, notes and passwords between Belrivel on your phone and this PC (both ways).", "Belrivel.Muted"));
        Button exportBtn = VUi.IconBtn("\uE72E", "Export encrypted backup (.aegixvault)", "Belrivel.SecondaryButton",
            OnExportVault, "Export an encrypted backup of the whole Vault");
        Button importBtn = VUi.IconBtn("\uE8B5", "Import a backup from your phone or PC", "Belrivel.SecondaryButton",
            () => VaultBackupDialog.Run(this, false), "Import a .aegixvault backup");
        // A read-only Vault cannot take an import.
        importBtn.IsEnabled = !session.ReadOnly;
        // Export stays enabled for a read-only vault; only import is disabled.
        _body.Children.Add(VUi.Wrap(8, exportBtn, importBtn));

        // A read-only Vault, or one still waiting for its new phone, gets no
        // PIN, code or protection actions.
        if (session.ReadOnly || session.PhonePending) return;
        // True when the vault was opened on this PC alone rather than with the phone.
        bool onPc = session.LocalOpen;
        // The first two actions are always offered. A third is added only when the way the vault
        // was opened matches its mode. For example, opened locally with mode Local adds "Use my
        // phone too…", and opened with the phone with mode Phone adds "Use on this PC only…". A
        // mismatch, such as opened locally while the mode is Phone, adds neither.
        List<FrameworkElement> actionList = new()
        {
            VUi.Btn("Change PIN", "Belrivel.SecondaryButton",
                () =>
                {
                    if (VUi.RunFlow(this, Vault2fDialog.Flow.ChangePin)) ShowStatus("Your Belrivel PIN was changed and you have a new recovery code.", "Belrivel.Safe");
                }, "Change Belrivel PIN"),
            VUi.Btn("New recovery code", "Belrivel.SecondaryButton",
                () =>
                {
                    if (VUi.RunFlow(this, Vault2fDialog.Flow.NewCode)) ShowStatus("You have a new recovery code. The old one no longer works.", "Belrivel.Safe");
                }, "Make a new recovery code"),
        };
        // When the Vault is open in its own mode, offer the other protection.
        if (session.Mode == (onPc ? VaultKeyMode.Local : VaultKeyMode.Phone))
            actionList.Add(onPc
                ? VUi.Btn("Use my phone too…", "Belrivel.SecondaryButton",
                    () => { if (VUi.RunFlow(this, Vault2fDialog.Flow.UsePhone)) ShowStatus("Your Vault now opens with your Belrivel PIN and your phone, and you have a new recovery code.", "Belrivel.Safe"); }, "Protect the Vault with your phone too")
                : VUi.Btn("Use on this PC only…", "Belrivel.SecondaryButton",
                    () => { if (VUi.RunFlow(this, Vault2fDialog.Flow.MakeLocal)) ShowStatus("Your Vault is now kept on this PC only (not synced), and you have a new recovery code.", "Belrivel.Safe"); }, "Keep the Vault on this PC only, without the phone"));
        string device = session.Enrolment is { } e && e.PhoneName is { Length: > 0 } n ? n : "your phone";
        _body.Children.Add(VUi.Separator(2, 8));
        // The no-hardware warning appears only when LocalHardwareBound is exactly false; a null
        // value adds nothing.
        _body.Children.Add(VUi.Txt(
            onPc ? "Protected by your Belrivel PIN and this PC (this PC only, not synced with your phone)." +
                (session.LocalHardwareBound == false ? " This PC has no security chip (TPM) that Belrivel can use, so your PIN is not tied to hardware: use a long PIN (10 or more digits)." : "")
                : $"Protected by your Belrivel PIN and {device}.", "Belrivel.Muted"));
        _body.Children.Add(VUi.Wrap(6, actionList.ToArray()));
    }

    // ------------------------------------------------------- inside the Vault
    private void DrawTabStrip()
    {
        // All four buttons are recreated each time so that only the one matching _tab is drawn as
        // selected.
        _tabStrip.Children.Clear();
        AddTabButton(Tab.Passwords, "\uE192", "Passwords");
        AddTabButton(Tab.Media, "\uE91B", "Photos & videos");
        AddTabButton(Tab.Files, "\uE8B7", "Files");
        AddTabButton(Tab.Notes, "\uE70B", "Notes");
    }

    /// <summary>One section button: icon and label; the selected one also has
    /// a coloured icon and a bold, coloured label, so it does not rely on the
    /// background alone.</summary>
    private void AddTabButton(Tab t, string glyph, string label)
    {
        // The selected button gets the primary colour on both its icon and its label, plus a bold
        // label and the selected background.
        bool selected = t == _tab;
        StackPanel content = new() { Orientation = Orientation.Horizontal };
        TextBlock icon = VUi.Glyph(glyph, 15, selected ? "Belrivel.Primary" : "Belrivel.TextMuted");
        icon.Margin = new Thickness(0, 0, 8, 0);
        content.Children.Add(icon);
        TextBlock text = VUi.Txt(label, "Belrivel.Body");
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        if (selected)
        {
            text.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Primary");
            text.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            text.FontWeight = FontWeights.Normal;
        }
        content.Children.Add(text);
        // The minimum height comes from the shared target size so the buttons meet the same
        // hit-area height as other controls.
        Button button = new() { Content = content, MinHeight = VUi.Target, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 4, 0), BorderThickness = new Thickness(0) };
        button.SetResourceReference(StyleProperty, "Belrivel.ButtonBase");
        button.SetResourceReference(Border.BackgroundProperty, selected ? "Belrivel.NavSelected" : "Belrivel.Nav");
        // The accessible name says which tab is selected, since colour alone would not tell
        // assistive tools.
        VUi.Name(button, label + (selected ? ", selected tab" : " tab"));
        // A click on the current tab does nothing. Otherwise the old section is told it is being
        // left, the status is cleared, the static _tab is updated, the strip is redrawn and the
        // new section is shown.
        button.Click += (_, _) =>
        {
            if (_tab == t) return;
            ActiveTab?.Leaving();
            ShowStatus("");
            _tab = t;
            DrawTabStrip();
            ShowTab(t);
        };
        _tabStrip.Children.Add(button);
    }

    /// <summary>
    /// Each section is created on first use with ??= and reused after that, so it keeps its state
    /// across tab switches until DropTabs discards it.
    /// </summary>
    private void ShowTab(Tab t)
    {
        switch (t)
        {
            case Tab.Media: _tabHost.Content = _media ??= new VaultMediaTab(); break;
            case Tab.Files: _tabHost.Content = _files ??= new VaultFilesTab(); break;
            case Tab.Notes: _tabHost.Content = _notes ??= new VaultNotesTab(); break;
            default: _tabHost.Content = _pwPanel ??= BuildPasswordsTab(); break;
        }
        // Whichever section is placed in the host is drawn right away with the current filter.
        RefreshActive();
    }

    private StackPanel BuildPasswordsTab()
    {
        StackPanel panel = new();
        // The search controls outlive this panel; take them from any earlier
        // parent first.
        foreach (FrameworkElement e in new FrameworkElement[] { _search, _searchHint, _count, _list }) Detach(e);
        // The search box and its hint share one grid cell, so the hint lies over the empty box.
        Grid searchRow = new();
        searchRow.Children.Add(_search);
        // Hit testing is off so clicks on the hint text reach the search box underneath.
        _searchHint.IsHitTestVisible = false;
        _searchHint.VerticalAlignment = VerticalAlignment.Center;
        _searchHint.Margin = new Thickness(11, 0, 0, 0);
        // The search text survives rebuilds, so the hint's visibility is worked out again here
        // rather than assumed.
        _searchHint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        searchRow.Children.Add(_searchHint);
        // A null item opens the dialog for a new login.
        Button add = VUi.IconBtn("\uE710", "Add", "Belrivel.PrimaryButton", () => OpenItem(null), "Add a login");
        panel.Children.Add(VUi.Row(searchRow, add));
        Button import = VUi.IconBtn("\uE8B5", "Import passwords backup", "Belrivel.SecondaryButton",
            () => _ = ImportAsync(), "Import a .aegixpw passwords backup");
        // A read-only Vault refuses the writes that Add and Import need.
        import.IsEnabled = !VaultService.Session.ReadOnly;
        add.IsEnabled = !VaultService.Session.ReadOnly;
        // Export is left enabled even for a read-only vault, because it only reads.
        Button export = VUi.IconBtn("\uEDE1", "Export passwords backup", "Belrivel.SecondaryButton",
            () => _ = ExportAsync(), "Export an encrypted .aegixpw passwords backup");
        panel.Children.Add(VUi.Wrap(10, import, export));
        _count.Margin = new Thickness(0, 0, 0, 6);
        panel.Children.Add(_count);
        panel.Children.Add(_list);
        return panel;
    }

    /// <summary>
    /// Rebuilds the rows from the live items on every call, applying the tag filter first and then
    /// the search text.
    /// </summary>
    private void FillList()
    {
        VaultStore? store = VaultService.Session.Store;
        _list.Children.Clear();
        // Search typing can happen while the vault is locked or before the Passwords panel exists;
        // in that case the list stays empty.
        if (store == null || _pwPanel == null) return;
        IReadOnlyList<VaultItem> items = store.Live;
        string query = _search.Text;
        string? tag = _filterBar.Selected;
        // With no tag selected, all live items pass. Otherwise only items holding that tag do.
        IReadOnlyList<VaultItem> tagged = tag == null ? items : items.Where(i => VTags.Has(i.Tags, tag)).ToList();
        // An item matches when either the store's field match or the tag match accepts the query.
        List<VaultItem> matches = tagged.Where(i => VaultStore.Matches(i, query) || VTags.Matches(i.Tags, query)).ToList();
        // An empty vault is checked first, so its message wins even when a tag is selected.
        if (items.Count == 0)
        {
            _count.Text = "No saved logins yet.";
            _list.Children.Add(VUi.Txt("Add one, save a login you send from your phone (Belrivel Link, below), or import the encrypted backup from Belrivel on your phone (Passwords → ⋮ → Export encrypted backup).", "Belrivel.Muted"));
            return;
        }
        // A selected tag that no login carries leaves only the count line, with no rows or hint
        // below it.
        if (tagged.Count == 0)
        {
            _count.Text = $"Nothing tagged \"{tag}\" here.";
            return;
        }
        // For example, with 120 logins, 15 tagged "work" and the search "git" matching 3 of them,
        // the count reads: 3 of 15 tagged "work" match "git".
        string scope = tag == null ? $"{items.Count}" : $"{tagged.Count} tagged \"{tag}\"";
        _count.Text = query.Trim().Length > 0 ? $"{matches.Count} of {scope} match \"{query.Trim()}\""
            : tag != null ? $"{tagged.Count} saved login{(tagged.Count == 1 ? "" : "s")} tagged \"{tag}\""
            : $"{items.Count} saved login{(items.Count == 1 ? "" : "s")}";
        // At most MaxRows rows are drawn. With 450 matches, 300 rows appear followed by "Showing
        // 300 of 450".
        foreach (VaultItem it in matches.Take(MaxRows)) _list.Children.Add(ItemRow(it));
        if (matches.Count > MaxRows)
            _list.Children.Add(VUi.Txt($"Showing {MaxRows} of {matches.Count}. Search to find the others.", "Belrivel.Muted"));
        if (matches.Count == 0) _list.Children.Add(VUi.Txt("Nothing matches. Try part of the name, username, website or a tag.", "Belrivel.Muted"));
    }

    /// <summary>
    /// Builds one login row: a title, an optional line with the username and site, optional tag
    /// chips, and four action buttons, with a double click opening the item.
    /// </summary>
    private FrameworkElement ItemRow(VaultItem it)
    {
        Border row = new()
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 6)
        };
        row.SetResourceReference(Border.BackgroundProperty, "Belrivel.SurfaceVariant");
        StackPanel head = new() { VerticalAlignment = VerticalAlignment.Center };
        TextBlock titleText = VUi.Txt(it.DisplayTitle, "Belrivel.Body");
        titleText.FontWeight = FontWeights.SemiBold;
        titleText.TextWrapping = TextWrapping.Wrap;
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        head.Children.Add(titleText);
        // The site shown is the first domain, else the first package, else nothing.
        string site = it.Domains.Count > 0 ? it.Domains[0] : it.Packages.Count > 0 ? it.Packages[0] : "";
        // Empty parts are dropped before joining, so a login with a site but no username shows
        // just the site, with no separator.
        string userLine = string.Join(" · ", new[] { it.Username, site }.Where(x => x.Length > 0));
        if (userLine.Length > 0)
        {
            TextBlock userText = VUi.Txt(userLine, "Belrivel.Muted");
            userText.TextWrapping = TextWrapping.Wrap;
            userText.TextTrimming = TextTrimming.CharacterEllipsis;
            head.Children.Add(userText);
        }
        // Tags sit between the site line and the buttons; a login with none
        // gets no chips (Chips returns null).
        WrapPanel? chips = VTags.Chips(it.Tags, false, 6);
        if (chips != null) head.Children.Add(chips);
        string label = it.DisplayTitle;
        // The button is built with an empty action, and the real Click handler is added below,
        // because a lambda inside the initializer cannot use copyUser before it is assigned.
        Button copyUser = VUi.Btn("Copy user", "Belrivel.SecondaryButton", () => { }, "Copy username for " + label);
        copyUser.IsEnabled = it.Username.Length > 0;
        // The flash text depends on whether the secure clipboard copy reported success.
        copyUser.Click += (_, _) => VUi.Flash(copyUser, SecureClipboard.Copy(it.Username) ? "Copied" : "Copy failed");
        Button copy = VUi.Btn("Copy password", "Belrivel.PrimaryButton", () => { }, "Copy password for " + label);
        copy.IsEnabled = it.Password.Length > 0;
        copy.Click += (_, _) =>
        {
            VUi.Flash(copy, SecureClipboard.Copy(it.Password) ? "Copied" : "Copy failed");
            // Only password copies raise an analytics event; username copies do not.
            Analytics.Event("pw_vault_copy");
        };
        Button tags = VUi.Btn("Tags…", "Belrivel.SecondaryButton", () => EditTags(it), "Tags of " + label);
        Button open = VUi.Btn("Open", "Belrivel.SecondaryButton", () => OpenItem(it), "Open " + label);
        row.Child = VUi.Row(head, copyUser, copy, tags, open);
        row.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) OpenItem(it); };
        // The row's accessible name is the title followed by the username when there is one.
        AutomationProperties.SetName(row, label + (it.Username.Length > 0 ? ", " + it.Username : ""));
        return row;
    }

    /// <summary>
    /// The row's item may be out of date, so the current version is looked up by Id. If it is
    /// missing or marked deleted, the list is redrawn and no dialog opens. A new login starts with
    /// the selected filter tag as its only tag.
    /// </summary>
    private void OpenItem(VaultItem? it)
    {
        // Null for a new login, since there is nothing to look up.
        VaultItem? current = it != null ? VaultService.Session.Store?.Items.GetValueOrDefault(it.Id) : null;
        if (it != null && (current == null || current.Deleted)) { Refresh(); return; }
        ItemDialog d = new(current, it == null && _filterBar.Selected != null ? new[] { _filterBar.Selected } : null);
        // The status is set only when the dialog reports true, and it distinguishes a deletion, a
        // new login and an edit.
        if (VaultWindow.ShowFor(Window.GetWindow(this), d) == true)
            ShowStatus(d.DeletedIt ? "Deleted \"" + current!.DisplayTitle + "\"." : it == null ? "Saved." : "Changes saved.", "Belrivel.Safe");
    }

    /// <summary>Changes only the tags of a login, saved as one update.</summary>
    private void EditTags(VaultItem it)
    {
        // Re-reads the login by Id for the same reason as OpenItem, so the tag edit applies to the
        // current version.
        VaultItem? current = VaultService.Session.Store?.Items.GetValueOrDefault(it.Id);
        if (current == null || current.Deleted) { Refresh(); return; }
        IReadOnlyList<string>? tags = VTags.Edit(this, current.DisplayTitle, current.Tags);
        // A null result means the tag editor was cancelled; nothing is written.
        if (tags == null) return;
        try
        {
            // The record is copied with only Tags replaced, and the copy is written through one
            // session Write.
            VaultService.Session.Write(s =>
                s.Update(current with { Tags = tags }));
        }
        catch (VaultException vex)
        {
            ShowStatus(VaultService.Describe(vex.Reason));
        }
        catch (Belrivel.Passwords.Sync.SyncFormatException)
        {
            // A sync format error from this write is reported as the tags being too long.
            ShowStatus("These tags are too long to save.");
        }
    }

    // ---------------------------------------------------------------- actions
    private void OnPin()
    {
        try
        {
            // The PIN box is cleared after every answer. On a failed attempt the message comes
            // from the attempt result and focus returns to the box for another try.
            PinAttempt r = VaultService.Session.UnlockLegacy(_pin.Password);
            _pin.Clear();
            if (r.Result != PinResult.Ok)
            {
                ShowStatus(VUi.PinMessage(r));
                _pin.Focus();
            }
        }
        catch (VaultException vex) { ShowStatus(VaultService.Describe(vex.Reason)); }
    }

    /// <summary>Whole-vault backup for the phone: photos, videos, files,
    /// notes and passwords in one password-encrypted file, both ways.</summary>
    private void OnExportVault()
    {
        // The active section is told it is being left before the backup dialog opens.
        ActiveTab?.Leaving();
        VaultBackupDialog.Run(this, true);
    }

    /// <summary>
    /// Picks a file, asks for its passphrase, decrypts and parses it on the thread pool, then
    /// writes the items through the session after the await, back on the UI thread.
    /// </summary>
    private async Task ImportAsync()
    {
        OpenFileDialog pick = new()
        {
            Title = "Import an Belrivel passwords backup",
            Filter = "Belrivel password backup (*.aegixpw)|*.aegixpw|All files (*.*)|*.*",
            CheckFileExists = true
        };
        // Cancelling either the file picker or the passphrase dialog ends the import silently.
        if (pick.ShowDialog(Window.GetWindow(this)) != true) return;
        string path = pick.FileName;
        PassphraseDialog ask = new(false, System.IO.Path.GetFileName(path));
        if (VaultWindow.ShowFor(Window.GetWindow(this), ask) != true || ask.Passphrase == null) return;
        string pass = ask.Passphrase;
        // Uses the muted brush so the progress text does not look like an error.
        ShowStatus("Decrypting…", "Belrivel.TextMuted");
        try
        {
            List<VaultItem> items = await Task.Run(() =>
            {
                // Cheap size guard before reading a possibly large file in full.
                FileInfo info = new(path);
                // 20 × 1024 × 1024 is 20,971,520 bytes; anything larger is refused before the file
                // is read into memory.
                if (info.Length > 20 * 1024 * 1024) throw new BackupException("too_large");
                // The decrypted buffer is zeroed in the finally block, even when parsing throws.
                byte[] plain = PwBackup.Open(File.ReadAllBytes(path), pass);
                try { return PwBackup.ParseExport(plain); }
                finally { Array.Clear(plain); }
            });
            // Runs after the await on the UI thread's context; the result counts drive both the
            // analytics event and the summary.
            VaultImportResult r = VaultService.Session.Write(s => s.Import(items));
            Analytics.Event("pw_vault_import", new Dictionary<string, object?> { ["added"] = r.Added, ["updated"] = r.Updated });
            ShowStatus("");
            List<string> counts = new()
            {
                $"{r.Added} new",
                $"{r.Updated} updated",
                $"{r.Unchanged} already here"
            };
            // The optional counts appear only when non-zero. For example, 3 added, 1 updated and
            // 10 unchanged read "Backup imported: 3 new, 1 updated, 10 already here." plus the
            // password-history sentence, since the updated count is above zero.
            if (r.SkippedDeleted > 0) counts.Add($"{r.SkippedDeleted} you deleted on this PC later (left deleted)");
            if (r.Invalid > 0) counts.Add($"{r.Invalid} empty or damaged (skipped)");
            VUi.Msg(this, "Backup imported: " + string.Join(", ", counts) + "." +
                (r.Updated > 0 ? " Replaced passwords are kept in each login's password history." : ""),
                "Import passwords backup");
        }
        catch (BackupException bex)
        {
            // Any reason other than the three listed is reported as the file not being a passwords
            // backup.
            string msg = bex.Reason == "wrong_passphrase" ? "Wrong passphrase, or the file is damaged."
                : bex.Reason == "too_large" ? "That file is too large to be an Belrivel backup."
                : bex.Reason == "version" ? "This backup was made by a newer version of Belrivel. Update Belrivel and try again."
                : "This isn't an Belrivel passwords backup (.aegixpw). For a .aegixvault file use \"Import a backup from your phone or PC\" below.";
            ShowStatus(msg);
        }
        catch (VaultException vex) { ShowStatus(VaultService.Describe(vex.Reason)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowStatus("Could not read the file."); }
    }

    /// <summary>
    /// Runs in a fixed order: a store check, an empty check, the passphrase, the target file and a
    /// confirmation. Only then does encryption start on the thread pool.
    /// </summary>
    private async Task ExportAsync()
    {
        VaultStore? store = VaultService.Session.Store;
        if (store == null) return;
        // An empty store is refused before any dialog opens.
        if (store.LiveCount == 0) { ShowStatus("Nothing to export yet.", "Belrivel.Warning"); return; }
        PassphraseDialog ask = new(true, null);
        if (VaultWindow.ShowFor(Window.GetWindow(this), ask) != true || ask.Passphrase == null) return;
        SaveFileDialog save = new()
        {
            Title = "Save the encrypted passwords backup",
            Filter = "Belrivel password backup (*.aegixpw)|*.aegixpw",
            FileName = $"belrivel-passwords-{DateTime.Now:yyyy-MM-dd}.aegixpw",
            AddExtension = true,
            DefaultExt = ".aegixpw"
        };
        if (save.ShowDialog(Window.GetWindow(this)) != true) return;
        string path = save.FileName;
        string pass = ask.Passphrase;
        // The export confirmation is the last step before anything is written; declining it ends
        // the export.
        if (!VUi.ConfirmExport(this, "passwords_backup", "exporting your passwords")) return;
        // The session is read on the UI thread before handing it to the background task.
        VaultSession session = VaultService.Session;
        ShowStatus("Encrypting your backup…", "Belrivel.TextMuted");
        try
        {
            // The export returns how many logins it wrote, which drives both the analytics event
            // and the message.
            int count = await Task.Run(() => session.ExportPasswordsBackup(path, pass));
            Analytics.Event("pw_vault_export", new Dictionary<string, object?> { ["count"] = count });
            ShowStatus("");
            VUi.Msg(this,
                $"Your {count} login{(count == 1 ? " is" : "s are")} in an encrypted .aegixpw file. Keep it somewhere safe (a USB stick, your own cloud drive) and remember the passphrase: without it the file cannot be opened. Belrivel on your phone can restore it too (Passwords → ⋮ → Restore backup). To back up photos, files and notes as well, use \"Export encrypted backup (.aegixvault)\" below.",
                "Backup saved");
        }
        catch (VaultException vex) when (vex.Reason == "write") { ShowStatus("Could not write the file. Choose another folder."); }
        catch (VaultException vex) { ShowStatus(VaultService.Describe(vex.Reason)); }
    }

    /// <summary>
    /// Detaches an element from a Panel, Decorator or ContentControl parent. An element with no
    /// parent, or with a parent of another kind, is left as it is.
    /// </summary>
    private static void Detach(FrameworkElement e)
    {
        switch (e.Parent)
        {
            case Panel p: p.Children.Remove(e); break;
            case Decorator d: d.Child = null; break;
            case ContentControl cc: cc.Content = null; break;
        }
    }

    /// <summary>
    /// The default brush is the danger brush, so calls that pass only text show errors. Empty text
    /// hides the line entirely.
    /// </summary>
    private void ShowStatus(string text, string brush = "Belrivel.Danger")
    {
        _status.Text = text;
        _status.SetResourceReference(TextBlock.ForegroundProperty, brush);
        _status.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
