/*
 * Runs one Safe Pay browsing session in a WPF window around a WebView2 control. Startup has a
 * fixed order: a first remote-access check, then the 3-second recheck timer, then a new profile
 * folder, the WebView2 environment and settings, the event handlers, and last the navigation to
 * the start URL. SafePayPolicy.Decide judges each top-level navigation. A blocked or doubtful page
 * shows a bar instead, and a page the user agrees to open adds its host to a set that lasts only
 * for this window. Closing stops the timer, disposes the browser and passes the profile folder to
 * SafePaySession for deletion.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Belrivel.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Belrivel.Shield.SafePay;

/// <summary>
/// Safe Pay's sealed browser: HTTPS pages the policy allows (SafePayPolicy), hidden from screen
/// capture, paused while a remote-access app runs, in a fresh WebView2 profile that is deleted when
/// the window closes. Permission requests are refused and certificate errors are never passed.
/// </summary>
internal sealed class SafeBrowserWindow : Window
{
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    private readonly string _url;
    /// <summary>
    /// Hosts the user opened with "Open it for this session", stored lowercase in IDN form without
    /// a trailing dot. Decide receives this set on every navigation, and it disappears with the
    /// window.
    /// </summary>
    private readonly HashSet<string> _sessionAllowed = new(StringComparer.Ordinal);
    private readonly WebView2 _web = new();
    private readonly TextBlock _where = Ui.Muted("");
    private readonly TextBlock _barText = Ui.Text("");
    private readonly Button _allow;
    private readonly Border _bar;
    private readonly Border _paused;
    private readonly TextBlock _pausedText = Ui.Text("");
    /// <summary>
    /// Once StartAsync starts the timer, CheckRemoteAsync runs every 3 seconds.
    /// </summary>
    private readonly DispatcherTimer _remoteCheck = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// The profile folder. It stays null until StartAsync creates it, so Closed deletes a folder
    /// only if one was made.
    /// </summary>
    private string? _dir;
    /// <summary>
    /// The URL the bar offers to open, or null when the bar offers nothing.
    /// </summary>
    private string? _pending;
    /// <summary>
    /// Set while a check runs, so a timer tick cannot start a second check alongside the startup
    /// check or a slow earlier one.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Set in Closed so that StartAsync, resuming after its await, does not start the timer or
    /// create a profile.
    /// </summary>
    private bool _closed;

    public SafeBrowserWindow(SafeSite? site, string url)
    {
        _url = url;
        // The title uses the site's name, then the URL's host, then the raw URL text.
        Title = "Safe Pay - " + (site?.Name ?? (Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url));
        Width = 1100;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        this.Brush(BackgroundProperty, "Belrivel.Bg");

        // Back does nothing until CoreWebView2 exists and has history.
        var back = Ui.Small("Back", (_, _) => { if (_web.CoreWebView2?.CanGoBack == true) _web.CoreWebView2.GoBack(); }, "\uE72B");
        back.Margin = new Thickness(0, 0, 10, 0);
        var lockIcon = Ui.Icon("\uE72E", 14, "Belrivel.Safe");
        lockIcon.Margin = new Thickness(0, 0, 6, 0);
        lockIcon.VerticalAlignment = _where.VerticalAlignment = VerticalAlignment.Center;
        var top = new Border { Padding = new Thickness(10, 6, 10, 6), Child = Ui.Row(back, lockIcon, _where) }
            .Brush(Border.BackgroundProperty, "Belrivel.Surface");

        _allow = Ui.Small("Open it for this session", (_, _) => AllowPending());
        _allow.Margin = new Thickness(10, 0, 0, 0);
        var close = Ui.Small("Close", (_, _) => _bar.Visibility = Visibility.Collapsed);
        close.Margin = new Thickness(6, 0, 0, 0);
        _barText.TextWrapping = TextWrapping.Wrap;
        _barText.VerticalAlignment = VerticalAlignment.Center;
        var barRow = new DockPanel();
        var barButtons = Ui.Row(_allow, close);
        DockPanel.SetDock(barButtons, Dock.Right);
        barRow.Children.Add(barButtons);
        barRow.Children.Add(_barText);
        _bar = new Border { Padding = new Thickness(12, 8, 12, 8), Child = barRow, Visibility = Visibility.Collapsed };

        _pausedText.TextWrapping = TextWrapping.Wrap;
        _paused = Ui.Card(Ui.Column(Ui.CardTitle("Safe Pay is paused"), _pausedText));
        _paused.Margin = new Thickness(40);
        _paused.VerticalAlignment = VerticalAlignment.Top;
        _paused.Visibility = Visibility.Collapsed;

        // The web view and the pause card share one grid cell. CheckRemoteAsync shows exactly one
        // of them at a time.
        var body = new Grid();
        body.Children.Add(_web);
        body.Children.Add(_paused);
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_bar, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(_bar);
        root.Children.Add(body);
        Content = root;

        // SourceInitialized is the first point at which the window has a handle, and
        // SetWindowDisplayAffinity needs one. A failure is only logged and the window still opens.
        SourceInitialized += (_, _) =>
        {
            // Screenshots, recordings and screen-sharing apps see nothing where this window is.
            if (!SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WDA_EXCLUDEFROMCAPTURE))
                Log.Write("safepay", "could not hide the window from capture: error " + Marshal.GetLastWin32Error());
        };
        _remoteCheck.Tick += async (_, _) => await CheckRemoteAsync();
        Loaded += async (_, _) => await StartAsync();
        // The timer is stopped before disposal so no later tick reaches a disposed web view.
        Closed += (_, _) =>
        {
            _closed = true;
            _remoteCheck.Stop();
            _web.Dispose();
            if (_dir is not null) SafePaySession.DeleteLater(_dir);
        };
    }

    /// <summary>
    /// Returns null when no threat feed is loaded. SafePayPolicy receives it as the lookup for
    /// known bad hosts.
    /// </summary>
    private static string? Threat(string host) => ThreatFeed.Current?.Lookup(host);

    private async Task StartAsync()
    {
        // The first check runs before anything loads, so if a remote-access tool is already
        // running the page is hidden before the first navigation.
        await CheckRemoteAsync();
        // Closed while the first check ran: no timer or profile folder for a window that is gone.
        if (_closed) return;
        _remoteCheck.Start();
        try
        {
            // A profile folder of its own: nothing from other browsers or earlier sessions.
            _dir = SafePaySession.NewSessionDir();
            // A null browser folder means the installed WebView2 Runtime is used. _dir becomes the
            // user data folder.
            var env = await CoreWebView2Environment.CreateAsync(null, _dir,
                new CoreWebView2EnvironmentOptions { AreBrowserExtensionsEnabled = false });
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Top-level navigations go to OnNavigationStarting. Frames are checked separately on
            // the next line and blocked silently, with no bar.
            core.NavigationStarting += OnNavigationStarting;
            core.FrameNavigationStarting += (_, e) => { if (SafePayPolicy.BlockFrame(e.Uri, Threat)) e.Cancel = true; };
            // Pop-ups open in this window, under the same rules.
            core.NewWindowRequested += (_, e) => { e.Handled = true; core.Navigate(e.Uri); };
            // Every permission request (camera, location and so on) is denied without asking the
            // user.
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.ServerCertificateErrorDetected += (_, e) =>
            {
                // Cancel stops the page from loading. The bar is shown with no URL, so it has no
                // button to open the page anyway.
                e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                ShowBar("This site's security certificate is not valid, so Safe Pay did not open it. Someone may be intercepting the connection.", null);
            };
            // The start URL also goes through OnNavigationStarting, so it is judged like any other
            // page.
            core.Navigate(_url);
        }
        catch (Exception ex)
        {
            // Any failure while creating the profile, environment or settings ends here. The timer
            // has already started by this point.
            Log.Error("safepay.browser", ex);
            ShowBar("Safe Pay could not start its browser. Install or repair the Microsoft Edge WebView2 Runtime and try again.", null);
        }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var d = SafePayPolicy.Decide(e.Uri, _sessionAllowed, Threat);
        if (d.Verdict == NavVerdict.Allow)
        {
            _bar.Visibility = Visibility.Collapsed;
            // For example "bank.example  ·  Verified: <reason>"; an empty host clears the address
            // line.
            _where.Text = d.Host.Length == 0 ? "" : d.Host + "  ·  " + (d.Verified ? "Verified: " + d.Reason : d.Reason);
            return;
        }
        // An Ask verdict passes the URL so the bar can offer to open it. Any other refusal gets a
        // bar with no button.
        e.Cancel = true;
        ShowBar(d.Reason, d.Verdict == NavVerdict.Ask ? e.Uri : null);
    }

    /// <summary>Shows why a page did not open; <paramref name="askUrl"/> offers to open it for this session.</summary>
    private void ShowBar(string text, string? askUrl)
    {
        // Every bar overwrites the previous pending URL, so "Open it for this session" always
        // refers to the latest refusal.
        _pending = askUrl;
        _barText.Text = text;
        _allow.Visibility = askUrl is null ? Visibility.Collapsed : Visibility.Visible;
        // Red when nothing can be allowed, amber when the user may choose to open the page.
        _bar.Brush(Border.BackgroundProperty, askUrl is null ? "Belrivel.DangerSoft" : "Belrivel.WarningSoft");
        _bar.Visibility = Visibility.Visible;
    }

    private void AllowPending()
    {
        // Returns without doing anything if nothing is pending or the pending text does not parse
        // as an absolute URI.
        if (_pending is null || !Uri.TryCreate(_pending, UriKind.Absolute, out var uri)) return;
        // The host is normalised the same way every time, so "Bank.Example." and "bank.example"
        // add one entry.
        _sessionAllowed.Add(uri.IdnHost.TrimEnd('.').ToLowerInvariant());
        // Navigating again sends the URL back through Decide, this time with the host in the
        // allowed set.
        _web.CoreWebView2?.Navigate(_pending);
    }

    /// <summary>While a remote-access app runs the page is hidden, so nobody watching or controlling the PC sees it.</summary>
    private async Task CheckRemoteAsync()
    {
        // A tick that arrives while a check is still running is dropped, not queued.
        if (_checking) return;
        _checking = true;
        try
        {
            IReadOnlyList<RemoteTool> running;
            // RunningNow runs off the UI thread. If it throws, the result counts as no tools
            // running, so an error does not pause browsing.
            try { running = await Task.Run(RemoteTools.RunningNow); }
            catch { running = Array.Empty<RemoteTool>(); }
            bool pause = running.Count > 0;
            _pausedText.Text = pause
                ? string.Join(", ", running.Select(t => t.Name)) + " is running, so someone may be able to see or control this PC. Close it and Safe Pay carries on."
                  + (Region.IsIndia ? " If a caller asked you to install it, hang up and call 1930." : "")
                : "";
            // The pause card and the web view swap visibility together, so exactly one of them
            // shows.
            _paused.Visibility = pause ? Visibility.Visible : Visibility.Collapsed;
            // The browser draws above WPF content, so it is hidden rather than covered.
            _web.Visibility = pause ? Visibility.Hidden : Visibility.Visible;
        }
        finally { _checking = false; }
    }
}
