/*
 * Builds a viewer window that shows one Vault item at a time, with at most one viewer open through
 * Show. A static list tracks every live window so that Show and CloseAll can close them. The
 * constructor lays out three areas: a top bar with the name, caption, tags and actions; a central
 * stage that stacks the image scroller, the media player, a message text and the side arrows; and
 * a bottom grid holding both the zoom bar and the media bar, one of which is collapsed for each
 * item. It then wires the input, media and vault-session events, registers itself in the list, and
 * waits for Loaded before showing the first item.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Belrivel.Core;
using Belrivel.Core.Theme;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Passwords.UI;

/// <summary>
/// Opens one Vault item: its photos and videos. One stays open while they are
/// browsed; opening another closes it.
/// </summary>
internal sealed partial class VaultViewerWindow : Window
{
    /// <summary>
    /// Each constructed viewer adds itself here and OnClosed removes it. Show and CloseAll loop
    /// over a ToList copy because closing a window can remove its entry while the loop is still
    /// running.
    /// </summary>
    private static readonly List<VaultViewerWindow> Open = new();

    /// <summary>Opens the viewer at one item of a list.</summary>
    public static void Show(Window? owner, IReadOnlyList<VaultFile> items,
        int index)
    {
        // One viewer at a time: whichever photo the user opens next, the one on
        // screen closes.
        foreach (var w in Open.ToList())
        {
            w.Close();
        }
        var window = new VaultViewerWindow(items, index);
        // The owner is attached only when it is on screen; a null or hidden owner leaves the new
        // viewer unowned.
        if (owner is { IsVisible: true })
        {
            window.Owner = owner;
        }
        window.Show();
        window.Activate();
    }

    /// <summary>Closes every open viewer.</summary>
    public static void CloseAll()
    {
        foreach (var w in Open.ToList())
        {
            w.Close();
        }
    }

    private VaultViewerWindow(IReadOnlyList<VaultFile> items, int index)
    {
        _items = items.ToList();
        // The clamp keeps the start index inside the list, so index 7 with 3 items becomes 2. With
        // an empty list the range is 0..0, Current returns null, and ShowCurrent closes the window
        // once it loads.
        _index = Math.Clamp(index, 0, Math.Max(0, _items.Count - 1));
        Title = "Vault";
        CaptureGuard.Protect(this);

        var work = SystemParameters.WorkArea;
        // The size is capped at 1200 by 860 but shrinks on small screens; a work area 1366 wide
        // gives a width of 1366 * 0.8 = 1092.8.
        Width = Math.Min(1200, work.Width * 0.8);
        Height = Math.Min(860, work.Height * 0.85);
        MinWidth = 520;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = true;
        // Resource references are looked up by key, so later changes to these theme resources are
        // picked up without rebuilding the window.
        SetResourceReference(BackgroundProperty, "Belrivel.Bg");
        SetResourceReference(FontFamilyProperty, "Belrivel.Font");

        _name.TextWrapping = TextWrapping.Wrap;
        _name.TextTrimming = TextTrimming.CharacterEllipsis;

        // The save task is started and not awaited, because the button's action is synchronous.
        _save = VUi.IconBtn("\uE74E", "Save a copy", "Belrivel.SecondaryButton",
            () => _ = SaveCopyAsync(), "Save a copy of this item");
        _delete = VUi.IconBtn("\uE74D", "Delete", "Belrivel.DangerButton",
            Delete, "Delete this item from the Vault");
        var close = VUi.Btn("Close", "Belrivel.SecondaryButton", Close, "Close the viewer");
        _tagsBtn = VUi.IconBtn("\uE8EC", "Tags…", "Belrivel.SecondaryButton",
            EditTags, "Tags of this item");

        var title = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _name, _caption, _tagRow }
        };
        var top = VUi.Row(title, _tagsBtn, _save, _delete, close);
        top.Margin = new Thickness(16, 10, 16, 10);

        _scroll.Content = _image;
        // The stage is a single-cell Grid, so later children draw on top of earlier ones: the
        // message sits over the player and the image, and the arrows added afterwards sit over all
        // three.
        _stage.Children.Add(_scroll);
        _stage.Children.Add(_media);
        _message.HorizontalAlignment = HorizontalAlignment.Center;
        _message.VerticalAlignment = VerticalAlignment.Center;
        _message.TextAlignment = TextAlignment.Center;
        _message.MaxWidth = 520;
        _stage.Children.Add(_message);

        _prev = SideButton("\uE76B", "Previous", () => Step(-1));
        _prev.HorizontalAlignment = HorizontalAlignment.Left;
        _next = SideButton("\uE76C", "Next", () => Step(1));
        _next.HorizontalAlignment = HorizontalAlignment.Right;
        _stage.Children.Add(_prev);
        _stage.Children.Add(_next);

        _stage.SetResourceReference(Panel.BackgroundProperty, "Belrivel.SurfaceVariant");

        // Zero is the fit mode. Zoom out and zoom in use 1.25 and its inverse, so one step each
        // way returns to the same scale.
        var fitBtn = VUi.Btn("Fit", "Belrivel.SecondaryButton", () => SetZoom(0),
            "Fit to the window");
        var zoomOut = VUi.Btn("−", "Belrivel.SecondaryButton", () => ZoomBy(1 / 1.25),
            "Zoom out");
        var zoomIn = VUi.Btn("+", "Belrivel.SecondaryButton", () => ZoomBy(1.25),
            "Zoom in");
        var zoomBox = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var b in new FrameworkElement[] { zoomOut, fitBtn, zoomIn })
        {
            b.Margin = new Thickness(4, 0, 4, 0);
            zoomBox.Children.Add(b);
        }
        _zoomText.VerticalAlignment = VerticalAlignment.Center;
        _zoomText.Margin = new Thickness(10, 0, 0, 0);
        zoomBox.Children.Add(_zoomText);
        _zoomBar.Children.Add(zoomBox);

        _playBtn = VUi.IconBtn("\uE768", "Play", "Belrivel.PrimaryButton", TogglePlay, "Play or pause");
        _seek.Width = 420;
        _seek.Margin = new Thickness(12, 0, 12, 0);
        // While the thumb is being dragged, _seeking stops OnClock from overwriting the slider
        // value. The player only jumps when the drag completes.
        _seek.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
            new System.Windows.Controls.Primitives.DragStartedEventHandler((_, _) => _seeking = true));
        _seek.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
            new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) =>
            {
                _seeking = false;
                _media.Position = TimeSpan.FromSeconds(_seek.Value);
            }));
        // A click on the track moves the value without a drag, because IsMoveToPointEnabled is
        // set, so the release applies that value. The check avoids a second seek while a drag is
        // in progress.
        _seek.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (!_seeking)
            {
                _media.Position = TimeSpan.FromSeconds(_seek.Value);
            }
        };
        VUi.Name(_seek, "Position");
        _time.VerticalAlignment = VerticalAlignment.Center;
        _mediaBar.HorizontalAlignment = HorizontalAlignment.Center;
        _mediaBar.Children.Add(_playBtn);
        _mediaBar.Children.Add(_seek);
        _mediaBar.Children.Add(_time);

        // Both bars share one grid cell; ShowCurrent collapses whichever one does not fit the
        // current item.
        var bottom = new Grid { Margin = new Thickness(16, 8, 16, 10) };
        bottom.Children.Add(_zoomBar);
        bottom.Children.Add(_mediaBar);

        // Docked, not a Grid: the stage claims the remaining space.
        var layout = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        layout.Children.Add(top);
        layout.Children.Add(bottom);
        // The stage must stay the last child added, since only the last child receives the
        // leftover space.
        layout.Children.Add(_stage);
        Content = layout;

        _media.MediaOpened += (_, _) => OnMediaOpened();
        // Stop rewinds to the start, and the button returns to Play so the next press replays the
        // clip.
        _media.MediaEnded += (_, _) =>
        {
            _media.Stop();
            SetPlaying(false);
        };
        _media.MediaFailed += (_, _) => ShowMessage("This video can't be played here. Use Save a copy and open it in another player.");
        _clock.Tick += (_, _) => OnClock();
        _scroll.PreviewMouseWheel += OnWheel;
        _scroll.PreviewMouseLeftButtonDown += OnDragStart;
        _scroll.PreviewMouseMove += OnDragMove;
        // Releasing the button ends any pan begun in OnDragStart and frees the mouse capture taken
        // there.
        _scroll.PreviewMouseLeftButtonUp += (_, _) =>
        {
            _dragFrom = null;
            _scroll.ReleaseMouseCapture();
        };
        // Fit mode depends on the stage size, so every resize recomputes the image size.
        SizeChanged += (_, _) => ApplyZoom();
        PreviewKeyDown += OnKey;

        // Any key or mouse press counts as activity for the session, just as playback does in
        // OnClock.
        PreviewKeyDown += (_, _) => VaultService.Session.Touch();
        PreviewMouseDown += (_, _) => VaultService.Session.Touch();
        SourceInitialized += (_, _) => DarkTitleBar();
        // The check is posted through the dispatcher, so Close runs on the window's own thread
        // whichever thread raises Changed. Any state other than Unlocked closes the viewer.
        _onVaultChanged = (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (VaultService.Session.State != VaultState.Unlocked)
            {
                Close();
            }
        });
        // The handler is kept in a field so OnClosed can unsubscribe the same delegate; otherwise
        // the session would keep closed windows referenced.
        VaultService.Session.Changed += _onVaultChanged;
        Open.Add(this);
        Closed += (_, _) => OnClosed();
        // Showing waits for Loaded. FitScale needs the laid-out stage size, and LoadMediaAsync
        // drops its result when IsLoaded is false.
        Loaded += (_, _) => ShowCurrent();
    }

    /// <summary>
    /// Builds the round overlay arrows: a 44 px disc of translucent black around a white glyph, so
    /// the arrow stays visible over light or dark pictures.
    /// </summary>
    private Button SideButton(string glyph, string name, Action onClick)
    {
        var icon = new TextBlock { Text = glyph, FontSize = 20, Foreground = Brushes.White };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "Belrivel.Icons");
        var button = new Button
        {
            Margin = new Thickness(12),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(22),
                Background = new SolidColorBrush(Color.FromArgb(0x88, 0, 0, 0)),
                Child = new Grid
                {
                    Children = { icon }
                }
            }
        };
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        button.SetResourceReference(StyleProperty, "Belrivel.ButtonBase");
        button.Click += (_, _) => onClick();
        VUi.Name(button, name);
        return button;
    }
}
