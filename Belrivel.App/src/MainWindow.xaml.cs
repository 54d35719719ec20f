/*
 * Shows the main window: a sidebar with a Home button, one button per feature, and Premium and
 * Settings buttons. Next to it is a content host that shows pages, each built on first visit and
 * cached by id, plus a bell popup that lists notifications. Navigate handles every page switch,
 * whether it comes from nav buttons, alert entries, Navigator requests or
 * BelrivelApp.ShowMainWindow. Closing either hides the window to the tray or hands off to ExitApp,
 * depending on a setting. The title bar colours follow the theme through DWM attributes, and are
 * reapplied whenever the theme setting or system preferences change.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Belrivel.App.Pages;
using Microsoft.Win32;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.App;

public partial class MainWindow : Window
{
    public const string HomeId = "home";
    public const string SettingsId = "settings";
    /// <summary>
    /// Has no nav button of its own; Navigate accepts it as a sub-page of Settings.
    /// </summary>
    public const string ChangesId = "changes";

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    private readonly BelrivelApp _app;
    /// <summary>
    /// Case-insensitive, so "Settings" and "settings" resolve to the same page and button.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Button> _nav = new(StringComparer.OrdinalIgnoreCase);
    private string _current = "";

    public MainWindow(BelrivelApp app)
    {
        _app = app;
        InitializeComponent();

        // The order of these calls sets the sidebar order, and each call registers its id in _nav,
        // which Navigate treats as the list of allowed destinations.
        AddNav(NavList, HomeId, "Home", "\uE80F");
        foreach (var f in app.Features) AddNav(NavList, f.Id, f.Title, f.Glyph);
        // The id stays "premium" either way; only the label and glyph depend on Premium.Enforce.
        AddNav(BottomNav, "premium",
            Premium.Enforce ? "Premium" : "Share",
            Premium.Enforce ? "\uE734" : "\uE72D");
        AddNav(BottomNav, SettingsId, "Settings", "\uE713");

        // Requests are marshalled to the UI thread, and a hidden window is shown before the page
        // changes.
        Navigator.NavigateRequested += (_, id) => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsVisible) _app.ShowMainWindow();
            Navigate(id);
        }));

        // The list is rebuilt only while the popup is open; otherwise Bell_Click builds it on
        // demand.
        app.Notifications.UnreadChanged += (_, _) =>
        {
            UpdateBell();
            if (AlertsPopup.IsOpen) BuildAlertsList();
        };
        Settings.Changed += (_, key) =>
        {
            if (key == "ui.theme") Dispatcher.BeginInvoke(new Action(ApplyTitleBarTheme));
        };
        // This static event is marshalled to the UI thread before the title bar is restyled.
        SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ApplyTitleBarTheme));

        // SourceInitialized is the first point where the HWND exists; ApplyTitleBarTheme returns
        // early before then.
        SourceInitialized += (_, _) => ApplyTitleBarTheme();
        Activated += (_, _) => _app.Protection.RefreshIfStale();
        Closing += OnClosing;

        // Runs after all nav buttons are registered, since Navigate rejects ids that are not in
        // _nav.
        Navigate(HomeId);
        UpdateBell();
    }

    // ---- navigation --------------------------------------------------------

    public void Navigate(string id)
    {
        // Unknown ids are logged and ignored, so pages are built only for registered destinations
        // plus ChangesId.
        if (!_nav.ContainsKey(id) && !string.Equals(id, ChangesId, StringComparison.OrdinalIgnoreCase))
        {
            Log.Write("nav", "unknown destination '" + id + "'");
            return;
        }
        // Each page is built once and reused, so it keeps its state between visits; a failed
        // page's placeholder is cached the same way.
        if (!_pages.TryGetValue(id, out var page))
        {
            page = CreatePage(id);
            _pages[id] = page;
        }
        Host.Content = page;
        _current = id;

        // Sub-pages highlight their parent's nav item.
        var hiliteId = string.Equals(id, ChangesId, StringComparison.OrdinalIgnoreCase) ? SettingsId : id;
        foreach (var (key, btn) in _nav)
            if (string.Equals(key, hiliteId, StringComparison.OrdinalIgnoreCase))
                btn.SetResourceReference(Control.BackgroundProperty, "Belrivel.NavSelected");
            else
                btn.Background = Brushes.Transparent;

        if (id == HomeId) _app.Protection.RefreshIfStale();
    }

    private FrameworkElement CreatePage(string id)
    {
        if (id == HomeId) return new HomePage(_app);
        if (id == SettingsId) return new SettingsPage(_app);
        if (string.Equals(id, ChangesId, StringComparison.OrdinalIgnoreCase)) return new SystemChangesPage();
        if (string.Equals(id, "premium", StringComparison.OrdinalIgnoreCase)) return new PremiumPage(_app);
        // Ids that reach this point belong to feature nav buttons, and the matching feature builds
        // its own page.
        var feature = _app.Features.First(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
        try
        {
            return feature.CreatePage();
        }
        catch (Exception ex)
        {
            Log.Error("page:" + id, ex);
            var fail = new Border
            {
                Style = (Style)FindResource("Belrivel.Card"),
                Margin = new Thickness(12),
                VerticalAlignment = VerticalAlignment.Top
            };
            fail.Child = new TextBlock
            {
                Style = (Style)FindResource("Belrivel.Body"),
                Text = feature.Title + " could not open. The problem was saved to the log; the rest of Belrivel keeps working."
            };
            return fail;
        }
    }

    private void AddNav(Panel parent, string id, string title, string glyph)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new TextBlock { Text = glyph, FontSize = 16, Width = 22 };
        icon.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Icon");
        icon.FontSize = 16;
        var label = new TextBlock
        {
            Text = title, FontSize = 13.5, Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Text");
        panel.Children.Add(icon);
        panel.Children.Add(label);

        var btn = new Button
        {
            Content = panel,
            Style = (Style)FindResource("NavButton"),
            ToolTip = title
        };
        // Gives the button an accessible name, since its content is an icon plus a text panel.
        AutomationProperties.SetName(btn, title);
        btn.Click += (_, _) => Navigate(id);
        parent.Children.Add(btn);
        _nav[id] = btn;
    }

    // ---- bell / alerts -----------------------------------------------------

    private void Bell_Click(object sender, RoutedEventArgs e)
    {
        // The list is built before the popup opens, and MarkSeen is called once it is shown.
        BuildAlertsList();
        AlertsPopup.IsOpen = true;
        _app.Notifications.MarkSeen();
    }

    private void ClearAlerts_Click(object sender, RoutedEventArgs e)
    {
        _app.Notifications.Clear();
        BuildAlertsList();
    }

    private void BuildAlertsList()
    {
        AlertsList.Children.Clear();
        var notes = _app.Notifications.Alerts;
        // The Clear button is hidden when there is nothing to clear.
        ClearAlerts.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (notes.Count == 0)
        {
            AlertsList.Children.Add(new TextBlock
            {
                Text = "No alerts yet. Belrivel lists what it finds or blocks here.",
                Style = (Style)FindResource("Belrivel.Muted")
            });
            return;
        }
        foreach (var note in notes)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var emoji = new TextBlock
            {
                Text = NotificationService.Emoji(note.Kind), FontSize = 15,
                Margin = new Thickness(0, 1, 10, 0),
                FontFamily = new FontFamily("Segoe UI Emoji")
            };
            var col = new StackPanel();
            Grid.SetColumn(col, 1);
            col.Children.Add(new TextBlock { Text = note.Title, Style = (Style)FindResource("Belrivel.Body"), FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrWhiteSpace(note.Body))
                col.Children.Add(new TextBlock { Text = note.Body, Style = (Style)FindResource("Belrivel.Muted") });
            col.Children.Add(new TextBlock { Text = Ago(note.At), Style = (Style)FindResource("Belrivel.Muted"), FontSize = 11 });
            grid.Children.Add(emoji);
            grid.Children.Add(col);

            var btn = new Button
            {
                Content = grid,
                Style = (Style)FindResource("NavButton"),
                Margin = new Thickness(-10, 0, -10, 0),
                IsEnabled = !string.IsNullOrEmpty(note.FeatureId)
            };
            btn.Click += (_, _) =>
            {
                AlertsPopup.IsOpen = false;
                if (note.FeatureId != null) Navigate(note.FeatureId);
            };
            AlertsList.Children.Add(btn);
        }
    }

    private void UpdateBell()
    {
        var unread = _app.Notifications.Unread;
        BellBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The badge caps its text: 12 unread shows "9+", 3 shows "3".
        BellCount.Text = unread > 9 ? "9+" : unread.ToString();
    }

    public static string Ago(DateTime t)
    {
        var d = DateTime.Now - t;
        if (d < TimeSpan.FromMinutes(1)) return "just now";
        // The cast truncates, so 119 seconds shows "1 min ago".
        if (d < TimeSpan.FromHours(1)) return $"{(int)d.TotalMinutes} min ago";
        // Older times from today show a clock time, yesterday's get a prefix, and anything earlier
        // shows day and month.
        if (t.Date == DateTime.Today) return "today " + t.ToString("HH:mm");
        if (t.Date == DateTime.Today.AddDays(-1)) return "yesterday " + t.ToString("HH:mm");
        return t.ToString("d MMM HH:mm");
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // During exit the close goes through, so ExitApp's Window.Close is not cancelled.
        if (_app.IsExiting) return;
        // Close-to-tray is on unless the setting is false; the tray hint is shown only the first
        // time.
        if (Settings.Get("app.close_to_tray", true))
        {
            e.Cancel = true;
            Hide();
            if (!Settings.Get("app.tray_hint_shown", false))
            {
                Settings.Set("app.tray_hint_shown", true);
                _app.Tray.ShowTrayHint();
            }
        }
        else
        {
            // The close is cancelled and ExitApp is queued, so it runs after Closing returns; its
            // own Close then passes the IsExiting check.
            e.Cancel = true;
            Dispatcher.BeginInvoke(new Action(_app.ExitApp));
        }
    }

    private void ApplyTitleBarTheme()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle, so there is nothing to style yet.
        if (hwnd == IntPtr.Zero) return;
        try
        {
            var dark = ThemeManager.IsDark ? 1 : 0;
            // Attribute 20 is set to 1 for a dark theme and 0 for a light one.
            DwmSetWindowAttribute(hwnd, 20 /*DWMWA_USE_IMMERSIVE_DARK_MODE*/, ref dark, sizeof(int));
            if (TryFindResource("Belrivel.Nav") is SolidColorBrush nav)
            {
                var c = nav.Color;
                // For example, R=0x20, G=0x30, B=0x40 packs to 0x00403020.
                int color = c.R | (c.G << 8) | (c.B << 16); // COLORREF is 0x00BBGGRR
                DwmSetWindowAttribute(hwnd, 35 /*DWMWA_CAPTION_COLOR*/, ref color, sizeof(int));
            }
        }
        catch (Exception ex) { Log.Write("ui", "title bar theme: " + ex.Message); }
    }
}
