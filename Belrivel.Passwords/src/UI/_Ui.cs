/*
 * Builds the Passwords vault's WPF pieces in code. VUi makes styled controls whose styles and
 * brushes are set by resource reference, so they follow theme changes. It also formats times,
 * sizes and PIN messages, and offers EnsureUnlockedAsync, which walks the user through setup or
 * unlock before a vault action goes ahead. VaultWindow is the shared modal chrome: subclasses fill
 * Body, add buttons to Bar with AddButton and report problems through ShowStatus. While it is
 * open, the window keeps the vault session alive on input and can close itself once the session is
 * no longer unlocked. PassphraseDialog is one such subclass; it hands the accepted passphrase back
 * through Passphrase.
 */
using System.Runtime.InteropServices;
using Belrivel.Passwords.Vault;
using Belrivel.Core;
using Belrivel.Core.Theme;
using System.Windows.Automation;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WFontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Clipboard = System.Windows.Clipboard;

namespace Belrivel.Passwords.UI;

/// <summary>Small builders for the custom window chrome.</summary>
internal static class VUi
{
    /// <summary>
    /// Minimum width and height, in device-independent pixels, given to buttons, text boxes,
    /// password boxes and check boxes so each stays an easy click or touch target.
    /// </summary>
    public const double Target = 44.0;

    public static TextBlock Txt(string text, string style)
    {
        TextBlock t = new() { Text = text, TextWrapping = TextWrapping.Wrap };
        // SetResourceReference works like DynamicResource, so the style is looked up again when
        // the theme dictionaries change; a missing key leaves the default look rather than
        // throwing.
        t.SetResourceReference(FrameworkElement.StyleProperty, style);
        return t;
    }

    public static TextBlock Colored(TextBlock t, string brush)
    { t.SetResourceReference(TextBlock.ForegroundProperty, brush); return t; }

    public static Button Btn(string text, string style, Action onClick, string? name = null)
    {
        Button b = new()
        {
            Content = new TextBlock { Text = text },
            MinHeight = Target,
            MinWidth = Target,
            Padding = new Thickness(14, 6, 14, 6),
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        b.Click += (_, _) => onClick();
        // The automation name falls back to the visible text, so screen readers announce the
        // button even when no name is given.
        Name(b, name ?? text);
        return b;
    }

    public static Button IconBtn(string glyph, string text, string style, Action onClick, string? name = null)
    {
        StackPanel p = new() { Orientation = Orientation.Horizontal };
        TextBlock g = new() { Text = glyph, FontSize = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        g.SetResourceReference(TextBlock.FontFamilyProperty, "Belrivel.Icons");
        p.Children.Add(g);
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        // Built through Btn with empty text so it gets the same minimum size, padding, style and
        // click wiring; the name falls back to text so the automation name is not the empty
        // caption, and the icon row then replaces the content.
        Button b = Btn("", style, onClick, name ?? text);
        b.Content = p;
        return b;
    }

    public static TextBox Box(string name, bool multiline = false)
    {
        TextBox t = new()
        {
            VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
            MinHeight = Target,
        };
        t.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.TextBox");
        // A multiline box starts 72 high, grows with wrapped text up to 160 and then scrolls, so
        // long notes cannot push the dialog's buttons off screen.
        if (multiline)
        {
            t.AcceptsReturn = true;
            t.TextWrapping = TextWrapping.Wrap;
            t.MinHeight = 72;
            t.MaxHeight = 160;
            t.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        Name(t, name);
        return t;
    }

    public static PasswordBox Pw(string name, int max = 0)
    {
        PasswordBox p = new()
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = Target,
        };
        // Zero or a negative max leaves PasswordBox's own default length limit in place.
        if (max > 0) p.MaxLength = max;
        p.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.PasswordBox");
        Name(p, name);
        return p;
    }

    public static CheckBox Check(string text, bool on)
    {
        CheckBox c = new()
        {
            Content = text,
            IsChecked = on,
            MinHeight = Target,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        c.SetResourceReference(Control.ForegroundProperty, "Belrivel.Text");
        c.SetResourceReference(Control.FontFamilyProperty, "Belrivel.Font");
        // The check box's automation name is its own caption.
        Name(c, text);
        return c;
    }

    public static FrameworkElement Field(string label, FrameworkElement input, double top = 10)
    {
        StackPanel s = new() { Margin = new Thickness(0, top, 0, 0) };
        // The label comes first in the stack so it sits above the input.
        TextBlock l = Txt(label, "Belrivel.Muted");
        l.Margin = new Thickness(0, 0, 0, 4);
        s.Children.Add(l);
        s.Children.Add(input);
        AutomationProperties.SetLabeledBy(input, l); // assistive tech reads the field's label
        return s;
    }

    /// <summary>A main element with optional child elements anchored to the right.</summary>
    public static Grid Row(FrameworkElement main, params FrameworkElement[] right)
    {
        Grid g = new();
        // Column 0 is a star column, so main takes whatever width the auto-sized right-hand
        // columns leave over.
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.Children.Add(main);
        int col = 1;
        foreach (FrameworkElement r in right)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Any margin the caller set on a right-hand element is replaced, so the gap between
            // columns is always 8.
            r.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(r, col++);
            g.Children.Add(r);
        }
        return g;
    }

    public static WrapPanel Wrap(double top, params FrameworkElement[] items)
    {
        WrapPanel w = new() { Margin = new Thickness(0, top, 0, 0) };
        foreach (FrameworkElement e in items)
        {
            // Margins are overwritten with a right and bottom gap, so items spaced this way stay
            // apart when the panel wraps them onto a new line.
            e.Margin = new Thickness(0, 0, 8, 8);
            w.Children.Add(e);
        }
        return w;
    }

    public static TextBlock Mono(string text)
    {
        TextBlock t = Txt(text, "Belrivel.Body");
        // A comma-separated family list is a WPF fallback chain: Cascadia Mono when installed,
        // otherwise Consolas.
        t.FontFamily = new WFontFamily("Cascadia Mono, Consolas");
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    public static void Name(DependencyObject e, string name) => AutomationProperties.SetName(e, name);

    /// <summary>Shows a short, trusted confirmation in a button (never secret content) and restores it.</summary>
    public static void Flash(Button b, string text)
    {
        object? old = b.Content;
        // If the button already shows one of these confirmation strings, nothing is done, so a
        // second click does not start another timer that would later restore the confirmation text
        // instead of the original content.
        if (old is string s && s is "Copied" or "Copy failed") return;
        b.Content = text;
        // One timer per flash; it stops itself on its first tick and puts the saved content back.
        DispatcherTimer t = new() { Interval = TimeSpan.FromMilliseconds(1400) };
        t.Tick += (_, _) => { t.Stop(); b.Content = old; };
        t.Start();
    }

    /// <summary>A readable local time for this PC (never UTC, per the app's data rules).</summary>
    public static string When(long ms)
    {
        // Zero or negative timestamps mean "no time recorded" and are shown as "unknown" rather
        // than as the Unix epoch.
        if (ms <= 0) return "unknown";
        // The clamp keeps the value within the largest millisecond count FromUnixTimeMilliseconds
        // accepts, so a corrupt or huge stored value prints a far-future time instead of throwing.
        return DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(ms, 253402300799999L)).ToLocalTime()
            .ToString("d MMM yyyy, HH:mm");
    }

    public static MessageBoxResult Msg(DependencyObject? from, string text, string caption = "Vault",
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        => BelrivelDialog.Show(from is null ? null : Window.GetWindow(from), text, caption, buttons, icon);

    public static nint Hwnd(DependencyObject? from)
    {
        // Falls back to the application's main window when the element has no window, and returns
        // zero when there is neither.
        Window? w = (from is null ? null : Window.GetWindow(from)) ?? Application.Current?.MainWindow;
        return w is null ? nint.Zero : new WindowInteropHelper(w).Handle;
    }

    public static Border Separator(double top = 10, double bottom = 8)
    {
        Border b = new() { Height = 1, Margin = new Thickness(0, top, 0, bottom) };
        b.SetResourceReference(Border.BackgroundProperty, "Belrivel.Border");
        return b;
    }

    public static TextBlock Glyph(string glyph, double size = 16, string brush = "Belrivel.Primary")
    {
        TextBlock t = new() { Text = glyph, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.FontFamilyProperty, "Belrivel.Icons");
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    public static string Size(long bytes)
    {
        // Below 1024 the exact byte count is shown; above it the value is divided by 1024 until it
        // drops under 1024 or reaches TB, so 1536 gives "1.5 KB" and 150000 gives "146 KB" because
        // values of 100 and more drop the decimal.
        if (bytes < 1024) return bytes + " B";
        string[] u = { "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = -1;
        do { v /= 1024.0; i++; } while (v >= 1024 && i < u.Length - 1);
        return (v >= 100 ? v.ToString("0") : v.ToString("0.#")) + " " + u[i];
    }

    public static string Day(long ms)
    {
        // Same clamp and "unknown" rule as When, but with the date only.
        if (ms <= 0) return "unknown";
        return DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(ms, 253402300799999L)).ToLocalTime()
            .ToString("d MMM yyyy");
    }

    /// <summary>The user-facing line for a non-Ok PIN result, with the real "try again in …" time.</summary>
    public static string PinMessage(PinAttempt a) => a.Result switch
    {
        PinResult.Wrong => a.AttemptsLeft > 0
            ? $"Wrong PIN. {a.AttemptsLeft} {(a.AttemptsLeft == 1 ? "try" : "tries")} left before a wait."
            : "Wrong PIN.",
        PinResult.LockedOut => a.CounterFailed
            ? "Belrivel could not save its count of PIN tries (the Vault's key file or its copy in the registry cannot be "
              + "written), so it did not try this PIN. Check that the Belrivel data folder is not read-only, then try again "
              + "in " + Wait(a.RetryAtMs) + "."
            : "Too many wrong PINs. Try again in " + Wait(a.RetryAtMs) + ".",
        PinResult.BadFormat => "The PIN is 6 to 12 digits.",
        PinResult.NotSetUp => "The Vault is not set up yet.",
        _ => "",
    };

    /// <summary>"37 seconds" / "about 2 minutes" until a local-clock moment.</summary>
    internal static string Wait(long untilMs)
    {
        // Never below one second, so it never reads "0 seconds" while a wait is still on.
        int s = Math.Max(1, (int)Math.Ceiling((untilMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000.0));
        // From 60 seconds on, the count is rounded up to whole minutes: 61 s gives (61 + 59) / 60
        // = 2, so "2 minutes".
        return s < 60 ? s + " seconds" : (s + 59) / 60 + " minutes";
    }

    public static async Task<bool> EnsureUnlockedAsync(DependencyObject from, bool needWrite = false)
    {
        VaultSession s = VaultService.Session;
        Window owner = Window.GetWindow(from);

        try
        {
            // Only NotSetUp and Locked prompt the user; Unlocked just refreshes the idle timer,
            // and every other state drops through to the checks after the switch.
            switch (s.State)
            {
                default:
                    break;
                case VaultState.Unlocked:
                    s.Touch();
                    break;
                case VaultState.NotSetUp:
                    if (Msg(from, "The Vault is not set up on this PC yet. Set it up now? It opens with an Belrivel PIN you choose, on this PC only or with your phone too.", "Vault",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return false;
                    // Declining the question or leaving the setup dialog without finishing both
                    // return false without any further message.
                    if (!await SetUpAsync(owner)) return false;
                    break;
                case VaultState.Locked:
                    if (!Unlock(owner)) return false;
                    break;
            }
        }
        catch (VaultException ex)
        {
            Msg(from, VaultService.Describe(ex.Reason), "Vault", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Checked after the switch, so an Unreadable state that the default case let through, or
        // one reached during unlock or setup, is reported instead of being treated as a plain
        // refusal.
        if (s.State == VaultState.Unreadable)
        {
            Msg(from, VaultService.Describe(s.Error) + " Open the Vault page to see what you can do.", "Vault",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Read access is enough for most callers; only needWrite callers are stopped by a
        // read-only vault and pointed to the Vault page.
        if (needWrite && s.ReadOnly)
        {
            Msg(from, VaultService.Describe("read_only") + " Open the Vault page and choose \"Protect it now\".", "Vault",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // The final state decides, so true means the session really is unlocked after whatever
        // prompt ran.
        return s.State == VaultState.Unlocked;
    }

    public static bool Unlock(Window? owner)
    {
        VaultSession s = VaultService.Session;
        // A vault that is not enrolled uses the legacy unlock, an enrolled local-mode vault uses
        // the local one, and any other enrolled vault uses the regular unlock flow.
        Vault2fDialog.Flow f = !s.IsEnrolled ? Vault2fDialog.Flow.Legacy
            : s.IsLocalMode ? Vault2fDialog.Flow.LocalUnlock
            : Vault2fDialog.Flow.Unlock;
        // ShowDialog returns a nullable bool, so a dialog closed without a result counts as not
        // unlocked.
        return VaultWindow.ShowFor(owner, new Vault2fDialog(f)) == true;
    }

    // A locked vault asks for its PIN before the flow begins, so converting never arrives
    // as an empty decryption failure.
    public static Task<bool> SetUpAsync(Window? owner)
    {
        VaultSession s = VaultService.Session;
        Vault2fDialog.Flow f = s.IsLegacy ? Vault2fDialog.Flow.Upgrade : Vault2fDialog.Flow.SetUp;
        // A read-only legacy vault skips the PIN prompt and goes straight to the upgrade dialog.
        if (f == Vault2fDialog.Flow.Upgrade && !s.ReadOnly && !Unlock(owner)) return Task.FromResult(false);
        bool done = VaultWindow.ShowFor(owner, new Vault2fDialog(f)) == true;
        // The analytics event is sent only when the dialog finished, and records whether it was an
        // upgrade or a fresh setup.
        if (done) Analytics.Event("pw_vault_setup", new Dictionary<string, object> { ["upgrade"] = f == Vault2fDialog.Flow.Upgrade });
        // All work above runs synchronously, so the returned task is already complete.
        return Task.FromResult(done);
    }

    public static bool RunFlow(DependencyObject from, Vault2fDialog.Flow flow)
        => VaultWindow.ShowFor(Window.GetWindow(from), new Vault2fDialog(flow)) == true;

    public static bool ConfirmExport(DependencyObject from, string action, string what)
        => VaultWindow.ShowFor(Window.GetWindow(from), new Vault2fDialog(action, what)) == true;
}

/// <summary>Borderless chrome matching the rest of the Belrivel suite.</summary>
internal class VaultWindow : Window
{
    /// <summary>
    /// Subclasses add their content here; it is wrapped in the themed card.
    /// </summary>
    protected readonly StackPanel Body = new();
    /// <summary>
    /// Right-aligned row below the scrolling area, where AddButton places buttons in the order they
    /// are added.
    /// </summary>
    protected readonly WrapPanel Bar = new() { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
    /// <summary>
    /// Message line under the card; it stays collapsed until ShowStatus is given non-empty text.
    /// </summary>
    protected readonly TextBlock Status = VUi.Txt("", "Belrivel.Body");

    private readonly bool _closeOnLock;

    /// <summary>
    /// Lets a subclass stay open even when the session leaves the unlocked state; only consulted
    /// when the window was built with closeOnLock.
    /// </summary>
    protected virtual bool KeepOpenOnLock => false;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public VaultWindow(string title, bool closeOnLock, double width = 480)
    {
        _closeOnLock = closeOnLock;
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        // The cap is the work area less 40, but never under 420: a 1040-high work area gives 1000,
        // and a very small screen still gets 420.
        MaxHeight = Math.Max(420, SystemParameters.WorkArea.Height - 40);
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "Belrivel.Bg");
        SetResourceReference(FontFamilyProperty, "Belrivel.Font");

        // The shadow margin belongs to the Belrivel.Card style, which already keeps its distance from
        // whatever hosts it; having margin here on top of that put a second 16px ring around it.
        Border card = new() { Child = Body, Margin = new Thickness(0) };
        card.SetResourceReference(Border.StyleProperty, "Belrivel.Card");

        Status.Visibility = Visibility.Collapsed;
        Status.Margin = new Thickness(2, 10, 2, 0);

        StackPanel holder = new();
        holder.Children.Add(card);
        holder.Children.Add(Status);

        // The content loses its height when something inside collapses or a dropdown closes, so a
        // scroll viewer holds whatever it ended up as and the buttons stay where they were.
        ScrollViewer scroller = new()
        {
            Content = holder,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };

        // The star row holds the scroller and the auto row holds Bar, so when content is taller
        // than MaxHeight only the content scrolls and the buttons stay visible.
        Grid root = new() { Margin = new Thickness(16, 14, 16, 14) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(Bar, 1);
        root.Children.Add(scroller);
        root.Children.Add(Bar);
        Content = root;

        Loaded += (_, _) => BelrivelDialog.FitToWorkArea(this);
        // CaptureGuard is applied once, in the constructor, so every subclass gets it.
        CaptureGuard.Protect(this);

        // The window is a separate Win32 window, so showing it while the main window is active
        // takes focus away from Belrivel's idle watcher. Treat input in the vault window as activity,
        // so a user busy in a password prompt is not timed out from behind it.
        PreviewKeyDown += (_, _) => VaultService.Session.Touch();
        PreviewMouseDown += (_, _) => VaultService.Session.Touch();

        // The native window handle exists only from SourceInitialized, so the title bar colour
        // cannot be set any earlier.
        SourceInitialized += (_, _) => DarkTitleBar();

        if (closeOnLock)
        {
            // BeginInvoke runs the check later on the window's dispatcher instead of inside the
            // Changed raise, and the visibility and state are read again at that point.
            EventHandler h = (_, _) => Dispatcher.BeginInvoke(() =>
            {
                if (IsVisible && !KeepOpenOnLock && VaultService.Session.State != VaultState.Unlocked) Close();
            });
            // Subscribing on Loaded and removing the handler on Closed keeps the long-lived
            // session from holding closed windows alive through its event.
            Loaded += (_, _) => VaultService.Session.Changed += h;
            Closed += (_, _) => VaultService.Session.Changed -= h;
        }
    }

    /// <summary>
    /// Takes the dialog's content away so a caller that owns the window can show it inside a host
    /// of its own. A WPF element can only have one parent, so the dialog gives the content up first.
    /// </summary>
    internal FrameworkElement DetachContent()
    {
        // Throws if there is no content or it is not a FrameworkElement, so this can only be
        // called once per window; afterwards the window has no content.
        FrameworkElement c = (FrameworkElement)Content!;
        Content = null;
        return c;
    }

    // Centres on the window asking, so a dialog never opens on another display.
    public static bool? ShowFor(Window? owner, VaultWindow d)
    {
        // An owner that is hidden or null is ignored, and the dialog keeps the CenterScreen
        // placement set in the constructor.
        if (owner is not null && owner.IsVisible) { d.Owner = owner; d.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        return d.ShowDialog();
    }

    protected void ShowStatus(string text, string brush = "Belrivel.Danger")
    {
        Status.Text = text;
        Status.SetResourceReference(TextBlock.ForegroundProperty, brush);
        // Passing an empty string hides the line again and frees its space.
        Status.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    protected Button AddButton(string text, string style, Action onClick, bool primary = false, bool cancel = false)
    {
        Button b = VUi.Btn(text, style, onClick);
        b.MinWidth = 96;
        // IsDefault lets Enter trigger the primary button and IsCancel lets Escape trigger the
        // cancel one, wherever the focus is inside the dialog.
        b.IsDefault = primary;
        b.IsCancel = cancel;
        b.Margin = new Thickness(8, 0, 0, 0);
        Bar.Children.Add(b);
        return b;
    }

    private void DarkTitleBar()
    {
        try
        {
            nint hwnd = new WindowInteropHelper(this).Handle;
            int on = ThemeManager.IsDark ? 1 : 0;
            // The current dark or light theme is passed as 1 or 0; any failure of the native call
            // is swallowed, so the window still opens with the default title bar.
            DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int));
        }
        catch { }
    }
}

/// <summary>The passphrase an offline vault backup is sealed with, asked twice when making one.</summary>
internal sealed class PassphraseDialog : VaultWindow
{
    /// <summary>
    /// The empty names leave the automation name to the Field label that LabeledBy links to each
    /// box.
    /// </summary>
    private readonly PasswordBox _p1 = VUi.Pw("");
    /// <summary>
    /// Always created, but only placed on screen for an export.
    /// </summary>
    private readonly PasswordBox _p2 = VUi.Pw("");
    private readonly bool _export;

    public string? Passphrase { get; private set; }

    public PassphraseDialog(bool export, string? fileName = null)
        : base(export ? "Export passwords backup" : "Import passwords backup", true, 480)
    {
        _export = export;

        Body.Children.Add(VUi.Txt(export ? "Export passwords backup" : "Import passwords backup", "Belrivel.CardTitle"));
        TextBlock help = VUi.Txt(export
            ? "Choose a passphrase for this backup (at least 10 characters). The .aegixpw file opens in Belrivel on this PC or in Belrivel on your phone (Passwords → ⋮ → Restore backup). Without the passphrase nobody can open it — not even Belrivel."
            : "Type the passphrase that was chosen when " + (fileName is null ? "this backup" : "\"" + fileName + "\"") + " was made.",
            "Belrivel.Muted");
        help.Margin = new Thickness(0, 4, 0, 0);
        Body.Children.Add(help);

        Body.Children.Add(VUi.Field("Passphrase", _p1, 10));
        if (export) Body.Children.Add(VUi.Field("Repeat the passphrase", _p2, 10));

        AddButton(export ? "Choose where to save" : "Import", "Belrivel.PrimaryButton", OnOk, primary: true);
        // Setting DialogResult closes the modal dialog and leaves Passphrase null.
        AddButton("Cancel", "Belrivel.SecondaryButton", () => DialogResult = false, cancel: true);

        // Focus is moved on Loaded, once the box is in the visual tree, so the user can start
        // typing at once.
        Loaded += (_, _) => _p1.Focus();
    }

    /// <summary>
    /// Export needs at least 10 characters typed the same way twice; import only needs a non-empty
    /// passphrase. A failed check shows a status line and keeps the dialog open.
    /// </summary>
    private void OnOk()
    {
        string p = _p1.Password;
        if (_export)
        {
            if (p.Length < 10) { ShowStatus("Use at least 10 characters."); return; }
            if (p != _p2.Password) { ShowStatus("The two passphrases are different."); return; }
        }
        else if (p.Length == 0) { ShowStatus("Type the passphrase."); return; }
        // Passphrase is set only once validation passes, and setting DialogResult to true then
        // closes the dialog.
        Passphrase = p;
        DialogResult = true;
    }
}
