using Belrivel.Core;
using Forms = System.Windows.Forms;

namespace Belrivel.App;

/// <summary>The tray icon: open the window, exit, the desktop pop-ups that the alert rules let
/// through (NotificationService.Popup), and a tooltip that says while the protection check runs.</summary>
public sealed class TrayService : IDisposable
{
    private readonly BelrivelApp _app;
    private readonly Forms.NotifyIcon _icon;

    public TrayService(BelrivelApp app)
    {
        _app = app;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Belrivel", null, (_, _) => Open(null));
        menu.Items.Add("Exit", null, (_, _) => _app.Dispatcher.BeginInvoke(_app.ExitApp));
        _icon = new Forms.NotifyIcon
        {
            Text = "Belrivel PC Security",
            Icon = (Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null)
                   ?? System.Drawing.SystemIcons.Shield,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) Open(null); };
        // A click on a pop-up opens the feature it came from.
        _icon.BalloonTipClicked += (_, _) => Open(_icon.Tag as string);
        _app.Notifications.Popup += OnPopup;
        _app.Protection.CheckingChanged += OnCheckingChanged;
    }

    private void Open(string? featureId) => _app.Dispatcher.BeginInvoke(() => _app.ShowMainWindow(featureId));

    private void OnPopup(object? sender, Notify.Note note)
    {
        _icon.Tag = note.FeatureId;
        var icon = note.Kind is NotifyKind.Critical or NotifyKind.Threat or NotifyKind.ThreatBlocked ? Forms.ToolTipIcon.Error
            : note.Kind == NotifyKind.Warn ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info;
        _icon.ShowBalloonTip(8000, note.Title, note.Body, icon);
    }

    // Raised on the UI thread (ProtectionService.SetChecking).
    private void OnCheckingChanged(object? sender, EventArgs e) =>
        _icon.Text = _app.Protection.IsChecking ? "Belrivel PC Security - checking again..." : "Belrivel PC Security";

    /// <summary>Shown the first time the window hides to the tray, so the user knows where Belrivel went.</summary>
    public void ShowTrayHint()
    {
        _icon.Tag = null;
        _icon.ShowBalloonTip(6000, "Belrivel is still running",
            "Protection stays on here in the tray. Right-click the icon to exit.", Forms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _app.Notifications.Popup -= OnPopup;
        _app.Protection.CheckingChanged -= OnCheckingChanged;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
