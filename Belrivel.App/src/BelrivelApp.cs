/*
 * Runs the security app's lifetime: it starts its services and features, then keeps the process
 * alive until ExitApp is called. OnStartup hooks the crash handlers first, then StartCore builds
 * the services and window in a fixed order and starts each feature on the thread pool. It also
 * starts two background threads that wait on named events, one to reactivate the window for a
 * second launch and one for installer exit requests. One cancellation source links everything:
 * ExitApp cancels it, which releases those waits and signals features through Lifetime. A timer
 * confirms the start after a delay; a startup failure, or a terminating crash before confirmation,
 * marks the start as failed instead.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Belrivel.App.Direct;
using Belrivel.App.Pages;
using Microsoft.Win32;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.App;

public sealed class BelrivelApp : Application
{
    public static BelrivelApp Current => (BelrivelApp)Application.Current;

    public ProtectionService Protection { get; private set; } = null!;
    public NotificationService Notifications { get; private set; } = null!;
    public TrayService Tray { get; private set; } = null!;
    public MainWindow Window { get; private set; } = null!;
    public bool IsExiting { get; private set; }
    public CancellationToken Lifetime => _life.Token;

    private readonly CancellationTokenSource _life = new();
    private readonly bool _startHidden;
    private readonly EventWaitHandle _activate;
    private readonly string? _openPage;
    private volatile bool _startConfirmed;
    private DateTime _lastCrashDialog = DateTime.MinValue;

    public IReadOnlyList<IFeature> Features { get; private set; } = Array.Empty<IFeature>();

    public BelrivelApp(bool startHidden, EventWaitHandle activate, string? openPage = null)
    {
        _startHidden = startHidden;
        _activate = activate;
        _openPage = openPage;
        // Closing or hiding the main window never ends the process; only the Shutdown call in
        // ExitApp does, which is what lets close-to-tray work.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hooked before StartCore so the terminating-crash handler can still see _startConfirmed
        // as false and report the start as failed.
        HookCrashHandlers();
        try
        {
            StartCore();
            ConfirmStartLater();
        }
        catch (Exception ex)
        {
            Log.Error("startup", ex);
            // The failure is recorded before the message box, so it is kept even if the dialog
            // itself cannot be shown.
            DirectInstall.MarkStartFailed();
            try
            {
                MessageBox.Show(
                    "Belrivel could not start. The details were saved to the log in " + AppPaths.Logs + ".",
                    "Belrivel PC Security", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
            // ExitApp uses null-conditional calls, so it can tidy up whichever services were built
            // before the failure.
            ExitApp();
        }
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        // base.OnSessionEnding raises SessionEnding, whose handlers may cancel the session end;
        // the app exits only if none did.
        if (!e.Cancel) ExitApp();
    }

    private void StartCore()
    {
        ThemeManager.Init();
        Features = FeatureModules.CreateAll();
        Log.Write("app", "features: " + string.Join(", ", Features.Select(f => f.Id)));

        // These must exist before MainWindow, whose constructor reads app.Features,
        // app.Notifications and app.Protection.
        Notifications = new NotificationService(Dispatcher);
        Protection = new ProtectionService(Features, Dispatcher);
        Tray = new TrayService(this);
        Window = new MainWindow(this);

        if (!_startHidden) Window.Show();
        // A requested page shows the window even when the app was started hidden.
        if (!string.IsNullOrEmpty(_openPage)) ShowMainWindow(_openPage);

        // Each feature starts independently and is not awaited; cancellation is ignored and other
        // errors are logged per feature, so one failing feature neither stops the others nor
        // reaches the unobserved-task handler.
        foreach (var feature in Features)
            _ = Task.Run(async () =>
            {
                try { await feature.StartAsync(_life.Token); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Log.Error("start:" + feature.Id, ex); }
            });

        Premium.Start(_life.Token);
        Protection.Start();

        // Update checks need a window handle; register once the window exists.
        var helper = new System.Windows.Interop.WindowInteropHelper(Window);
        // EnsureHandle creates the Win32 handle even while the window is still hidden.
        UpdateService.Start(helper.EnsureHandle(), _life.Token);
        if (DirectInstall.IsInstalledCopy) StartupRegistration.RepairPath();

        // An installer or the updater may ask this copy to step aside.
        ListenForExitRequest();
        DailyOpenEvent();

        ListenForSecondLaunch();
    }

    /// <summary>One analytics day = one open of the app, not one counter per windowed session.</summary>
    private static void DailyOpenEvent()
    {
        // The check compares local calendar dates as text, so a second launch on the same day
        // finds an equal string and sends no event.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (Settings.Get("analytics.app_open_day", "") == today) return;
        Settings.Set("analytics.app_open_day", today);
        Analytics.Event("app_open");
    }

    public void ShowMainWindow(string? featureId = null)
    {
        if (Window == null) return;
        if (!Window.IsVisible) Window.Show();
        if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
        Window.Activate();
        // WPF's Activate on a tray-restored window does not always reach the
        // foreground; briefly raising Topmost brings it forward.
        Window.Topmost = true;
        Window.Topmost = false;
        Window.Focus();
        if (!string.IsNullOrEmpty(featureId)) Window.Navigate(featureId);
    }

    public void ExitApp()
    {
        // ExitApp can be reached from startup failure, session end, an installer request and
        // window close; the flag makes repeat calls no-ops and lets MainWindow.OnClosing allow the
        // close.
        if (IsExiting) return;
        IsExiting = true;
        Log.Write("app", "exit");
        // Cancelling also signals the token's WaitHandle, which releases both listener threads.
        try { _life.Cancel(); } catch { }
        Protection?.Dispose();
        Tray?.Dispose();
        Window?.Close();
        Shutdown();
    }

    private void ListenForSecondLaunch()
    {
        // A background thread, so it never keeps the process alive on its own.
        var thread = new Thread(() =>
        {
            while (!_life.IsCancellationRequested)
            {
                try
                {
                    // Index 0 means another launch signalled _activate; index 1 means the lifetime
                    // was cancelled.
                    var idx = WaitHandle.WaitAny(new WaitHandle[] { _activate, _life.Token.WaitHandle });
                    if (idx != 0) break;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The requested page is read on the UI thread and cleared, so each request
                        // opens its page only once.
                        var req = Settings.Get<string?>("app.open_request", null);
                        if (!string.IsNullOrEmpty(req)) Settings.Set<string?>("app.open_request", null);
                        ShowMainWindow(req);
                    }));
                }
                catch (ObjectDisposedException) { break; }
            }
        }) { IsBackground = true, Name = "Belrivel.Activate" };
        thread.Start();
    }

    /// <summary>The startup sweep gets a moment before this copy is believed healthy.</summary>
    private void ConfirmStartLater()
    {
        var timer = new DispatcherTimer { Interval = Belrivel.App.Direct.UpdateTrial.ConfirmAfter };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // If exit began during the wait, the start is left unconfirmed.
            if (IsExiting) return;
            _startConfirmed = true;
            try { DirectInstall.ConfirmStart(); }
            catch (Exception ex) { Log.Write("update", "start confirmation failed: " + ex.Message); }
        };
        timer.Start();
    }

    /// <summary>Updater or installer asked this copy to step aside. It always closes — an
    /// update must not depend on nobody having a preview or settings window open.</summary>
    private void ListenForExitRequest()
    {
        EventWaitHandle ev;
        // The named auto-reset event is shared with other processes; if it cannot be opened, the
        // app runs without this listener.
        try { ev = new EventWaitHandle(false, EventResetMode.AutoReset, DirectInstall.ExitEventName); }
        catch (Exception ex)
        {
            Log.Write("app", "exit event unavailable: " + ex.Message);
            return;
        }
        var thread = new Thread(() =>
        {
            try
            {
                if (WaitHandle.WaitAny(new WaitHandle[] { ev, _life.Token.WaitHandle }) != 0) return;
                Log.Write("app", "exit requested by the installer");
                // ExitApp closes the window, so it is marshalled to the UI thread.
                Dispatcher.BeginInvoke(new Action(ExitApp));
            }
            catch (ObjectDisposedException) { }
            finally { ev.Dispose(); }
        }) { IsBackground = true, Name = "Belrivel.ExitRequest" };
        thread.Start();
    }

    private void HookCrashHandlers()
    {
        DispatcherUnhandledException += (_, e) =>
        {
            Log.Error("ui", e.Exception);
            // Marking the exception handled keeps the app running after a UI-thread exception.
            e.Handled = true;
            FriendlyCrashMessage();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Log.Error("fatal", ex);
            else Log.Write("fatal", "unhandled non-exception: " + e.ExceptionObject);
            if (e.IsTerminating)
            {
                // On a terminating crash the tray is disposed before the process dies, and any
                // failure from that dispose is ignored.
                try { Tray?.Dispose(); } catch { }
                // Dying this early is direct evidence that the working copy is bad.
                if (!_startConfirmed) DirectInstall.MarkStartFailed();
            }
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("task", e.Exception);
            // Marking it observed stops a faulted, unawaited task from escalating.
            e.SetObserved();
        };
    }

    private void FriendlyCrashMessage()
    {
        // The dialog appears at most once a minute. For example, three UI exceptions within thirty
        // seconds are all logged but show only one dialog.
        if (DateTime.Now - _lastCrashDialog < TimeSpan.FromMinutes(1)) return;
        _lastCrashDialog = DateTime.Now;
        try
        {
            BelrivelDialog.Show(null,
                "Something went wrong, but Belrivel is still running and protecting this PC.\n\n" +
                "The details were saved to the log (Settings > Open log folder).",
                "Belrivel PC Security", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch { }
    }
}
