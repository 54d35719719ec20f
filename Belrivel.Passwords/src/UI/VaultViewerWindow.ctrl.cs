/*
 * Holds the viewer's state and behaviour: navigation over a private copy of the item list, loading
 * each item, zoom and pan for pictures, playback for video and audio, and the save, tag and delete
 * actions. ShowCurrent is the single path for displaying an item. It calls ReleaseCurrent to
 * cancel the previous load, stop the player and schedule removal of any temporary file, then
 * starts an image or media load with a fresh cancellation token. Pictures are decrypted into
 * memory and decoded on a worker thread, while media are played from a temporary copy on disk. A
 * 250 ms timer drives the seek bar and time text, and _zoom (0 meaning fit) is the state that the
 * zoom methods share.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Belrivel.Core;
using Belrivel.Core.Theme;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Format;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Passwords.UI;

internal sealed partial class VaultViewerWindow
{
    /// <summary>
    /// A copy of the caller's list, so deletions and tag edits here never change the list that was
    /// passed in.
    /// </summary>
    private readonly List<VaultFile> _items;
    private int _index;

    private readonly TextBlock _name = VUi.Txt("", "Belrivel.CardTitle");
    private readonly TextBlock _caption = VUi.Txt("", "Belrivel.Muted");
    private readonly TextBlock _message = VUi.Txt("", "Belrivel.Body");
    private readonly TextBlock _zoomText = VUi.Txt("", "Belrivel.Muted");
    /// <summary>
    /// Clipping keeps a zoomed picture from drawing over the top and bottom bars.
    /// </summary>
    private readonly Grid _stage = new() { ClipToBounds = true };
    /// <summary>
    /// Scrollbars stay hidden until ApplyZoom shows them for a picture that is zoomed beyond the
    /// stage.
    /// </summary>
    private readonly ScrollViewer _scroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
        Focusable = false
    };
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    /// <summary>
    /// A Manual LoadedBehavior is what lets Play, Pause and Stop be called from code.
    /// </summary>
    private readonly MediaElement _media = new()
    {
        LoadedBehavior = MediaState.Manual,
        UnloadedBehavior = MediaState.Stop,
        Stretch = Stretch.Uniform
    };
    private readonly StackPanel _mediaBar = new() { Orientation = Orientation.Horizontal };
    private readonly Grid _zoomBar = new();
    /// <summary>
    /// The value is in seconds, and OnMediaOpened sets the maximum to the clip's length.
    /// </summary>
    private readonly Slider _seek = new() { Minimum = 0, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _time = VUi.Txt("", "Belrivel.Muted");
    private readonly Button _playBtn;
    private readonly Button _prev;
    private readonly Button _next;
    private readonly Button _save;
    private readonly Button _delete;
    private readonly Button _tagsBtn;
    private readonly ContentControl _tagRow = new() { Focusable = false };
    /// <summary>
    /// Four ticks a second refresh the seek bar and the time text while media is loaded.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly EventHandler _onVaultChanged;
    /// <summary>
    /// The token source of the load in progress: replaced in ShowCurrent and cancelled in
    /// ReleaseCurrent.
    /// </summary>
    private CancellationTokenSource? _load;
    /// <summary>
    /// Set only when a media load finishes while it is still current and the window is still
    /// loaded, so ReleaseCurrent deletes that file.
    /// </summary>
    private string? _tempPath;
    private bool _playing;
    private bool _seeking;
    /// <summary>0 is "fit", anything else is a scale with 1.0 meaning 100%.</summary>
    private double _zoom;
    /// <summary>
    /// _dragFrom is null when no pan is in progress; _dragOffset keeps the scroll offsets at the
    /// moment the pan began.
    /// </summary>
    private Point? _dragFrom;
    private Point _dragOffset;

    /// <summary>
    /// Returns null for any index outside the list, such as index 0 of an empty list.
    /// </summary>
    private VaultFile? Current => _index >= 0 && _index < _items.Count ? _items[_index] : null;

    /// <summary>
    /// Moves to the previous (d = -1) or the next (d = +1) item; outside the
    /// list there is simply nothing to do. Shared by the arrows and the keys.
    /// </summary>
    private void Step(int d)
    {
        // The list does not wrap: from index 0, d = -1 gives -1 and nothing happens.
        var i = _index + d;
        if (i < 0 || i >= _items.Count)
        {
            return;
        }
        _index = i;
        ShowCurrent();
    }

    private void ShowCurrent()
    {
        // The old item is released first, so its load is cancelled even when this call ends by
        // closing the window.
        ReleaseCurrent();
        var f = Current;
        if (f is null)
        {
            Close();
            return;
        }
        _name.Text = f.Name;
        // The position suffix appears only for lists of more than one item; _index 1 of 5 items
        // adds " · 2 of 5".
        _caption.Text = $"{VaultFileOps.TypeLabel(f)} · {VUi.Size(f.Size)} · added {VUi.Day(f.Added)}"
                        + (_items.Count > 1 ? $" · {_index + 1} of {_items.Count}" : "");
        Title = f.Name + " — Vault";
        // The arrows hide at the ends of the list, matching Step's refusal to move past them.
        _prev.Visibility = _index > 0 ? Visibility.Visible : Visibility.Collapsed;
        _next.Visibility = _index < _items.Count - 1 ? Visibility.Visible : Visibility.Collapsed;

        var isMedia = VaultFileOps.IsVideoOrAudio(f);
        _zoomBar.Visibility = isMedia ? Visibility.Collapsed : Visibility.Visible;
        _mediaBar.Visibility = isMedia ? Visibility.Visible : Visibility.Collapsed;
        _save.IsEnabled = _delete.IsEnabled = true;
        _tagRow.Content = VTags.Chips(f.Tags, false, 6);

        var store = VaultService.Session.Files;
        // With no file store available from the session there is nothing to read, so the viewer
        // closes.
        if (store is null)
        {
            Close();
            return;
        }
        // Each item gets its own token, and ReleaseCurrent cancels it. A late result from an
        // earlier item sees its cancelled token and is dropped instead of replacing what is on
        // screen.
        _load = new CancellationTokenSource();
        if (isMedia)
        {
            _ = LoadMediaAsync(store, f, _load.Token);
        }
        else
        {
            _ = LoadImageAsync(store, f, _load.Token);
        }
    }

    private void ReleaseCurrent()
    {
        _load?.Cancel();
        _load = null;
        _clock.Stop();
        // An InvalidOperationException from stopping or closing the player is ignored so that the
        // rest of the release still runs.
        try
        {
            _media.Stop();
            _media.Close();
        }
        catch (InvalidOperationException)
        {
        }
        // Clearing the source also makes TogglePlay and OnClock do nothing until the next video
        // opens.
        _media.Source = null;
        _media.Visibility = Visibility.Collapsed;
        SetPlaying(false);
        _image.Source = null;
        _scroll.Visibility = Visibility.Collapsed;
        _message.Visibility = Visibility.Collapsed;
        _zoom = 0;
        // The path is taken and the field cleared before deletion starts, so a second release
        // cannot schedule the same file again.
        var temp = _tempPath;
        _tempPath = null;
        if (temp is not null)
        {
            // The player may still hold the file; retry the removal a few times.
            _ = Task.Run(async () =>
            {
                // Runs on the thread pool so the UI does not wait. There are at most six attempts,
                // each failed one followed by a 500 ms wait, about 3 s in all.
                for (var i = 0; i < 6 && File.Exists(temp); i++)
                {
                    VaultFileOps.DropTempCopy(temp);
                    if (File.Exists(temp))
                    {
                        await Task.Delay(500);
                    }
                }
            });
        }
    }

    private void ShowMessage(string text)
    {
        _message.Text = text;
        _message.Visibility = Visibility.Visible;
        _media.Visibility = Visibility.Collapsed;
        _scroll.Visibility = Visibility.Collapsed;
    }

    private async Task LoadImageAsync(VaultFilesStore store, VaultFile f, CancellationToken ct)
    {
        _message.Text = "Decrypting…";
        _message.Visibility = Visibility.Visible;
        try
        {
            // The token passed to Task.Run only stops Decode from starting; it cannot interrupt a
            // decode already running, so the check after the await decides whether the result is
            // still wanted.
            var bytes = await Task.Run(() => Decode(store, f.Id), ct);
            if (ct.IsCancellationRequested)
            {
                return;
            }
            // Decode froze the bitmap, which is what allows a bitmap built on a worker thread to
            // be used here on the UI thread.
            _image.Source = bytes;
            _message.Visibility = Visibility.Collapsed;
            _scroll.Visibility = Visibility.Visible;
            SetZoom(0);
        }
        catch (OperationCanceledException)
        {
        }
        catch (VaultFormatException)
        {
            // Errors are shown only while this load is still current, so a failure from a
            // superseded item never covers the item now on screen.
            if (!ct.IsCancellationRequested)
            {
                ShowMessage(VaultFileOps.IntegrityText(f));
            }
        }
        catch (VaultException ve)
        {
            if (!ct.IsCancellationRequested)
            {
                ShowMessage(VaultFileOps.ReadError(ve, f));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or InvalidOperationException or ArgumentException
            or VaultException or KeyNotFoundException or COMException or FileFormatException)
        {
            Log.Write("vault", "viewer decode failed: " + ex.GetType().Name);
            if (!ct.IsCancellationRequested)
            {
                ShowMessage("Couldn't show this photo here. Use Save a copy to open it in another app.");
            }
        }
    }

    /// <summary>
    /// Decrypts the blob and lets WIC decode it, then honours the camera's
    /// orientation tag.
    /// </summary>
    private static BitmapSource Decode(VaultFilesStore store, string id)
    {
        // The whole decrypted blob is copied into memory. OnLoad caching makes the decoder read
        // everything before Create returns, so the buffer can be wiped in the finally block
        // afterwards.
        using var ms = new MemoryStream();
        using (var stream = store.OpenRead(id))
        {
            stream.CopyTo(ms);
        }
        try
        {
            ms.Position = 0;
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            BitmapSource source = decoder.Frames[0];
            ushort orientation = 1;
            try
            {
                if (decoder.Frames[0].Metadata is BitmapMetadata meta
                    && meta.GetQuery("System.Photo.Orientation") is ushort v)
                {
                    orientation = v;
                }
            }
            catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException)
            {
                // Some formats refuse the query; showing the picture unturned
                // is the sensible outcome.
            }
            // This maps the EXIF orientation to a clockwise turn; a photo tagged 6 is turned 90
            // degrees. Any other value, including the mirrored ones, is shown as stored.
            var angle = orientation switch { 6 => 90, 3 => 180, 8 => 270, _ => 0 };
            if (angle != 0)
            {
                source = new TransformedBitmap(source, new RotateTransform(angle));
            }
            source.Freeze();
            return source;
        }
        finally
        {
            // The finally block zeroes the buffer's whole underlying array, which held the
            // decrypted bytes, whether decoding succeeded or threw.
            if (ms.TryGetBuffer(out var seg) && seg.Array is not null)
            {
                Array.Clear(seg.Array);
            }
        }
    }

    private async Task LoadMediaAsync(VaultFilesStore store, VaultFile f, CancellationToken ct)
    {
        _message.Text = "Loading video…";
        _message.Visibility = Visibility.Visible;
        try
        {
            // Returns the path of a temporary copy that the MediaElement can open as a file URI.
            var path = await Task.Run(() => store.OpenTempCopy(f.Id), ct);
            // If the item was superseded or the window has gone, the copy is removed here.
            // _tempPath was never set, so ReleaseCurrent would not find it.
            if (ct.IsCancellationRequested || !IsLoaded)
            {
                VaultFileOps.DropTempCopy(path);
                return;
            }
            _tempPath = path;
            _media.Source = new Uri(path);
            _media.Visibility = Visibility.Visible;
            // Playback starts at once, and the timer begins updating the position.
            _media.Play();
            SetPlaying(true);
            _clock.Start();
        }
        catch (OperationCanceledException)
        {
        }
        catch (VaultFormatException)
        {
            if (!ct.IsCancellationRequested)
            {
                ShowMessage(VaultFileOps.IntegrityText(f));
            }
        }
        catch (VaultException ve)
        {
            if (!ct.IsCancellationRequested)
            {
                ShowMessage(VaultFileOps.ReadError(ve, f));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or VaultException or KeyNotFoundException or InvalidOperationException)
        {
            Log.Write("vault", "viewer temp copy failed: " + ex.GetType().Name);
            if (!ct.IsCancellationRequested)
            {
                ShowMessage("Couldn't decrypt this file.");
            }
        }
    }

    private void OnMediaOpened()
    {
        _message.Visibility = Visibility.Collapsed;
        // An unknown duration counts as 0 s. The 0.1 floor keeps the maximum above the minimum of
        // 0, and the slider is then disabled.
        var seconds = _media.NaturalDuration.HasTimeSpan ? _media.NaturalDuration.TimeSpan.TotalSeconds : 0;
        _seek.Maximum = Math.Max(0.1, seconds);
        _seek.IsEnabled = seconds > 0;
        if (!_media.HasVideo)
        {
            // An audio-only file: show the name rather than a black pane.
            ShowAudioFace();
        }
        // The first update runs immediately rather than waiting up to 250 ms for the timer.
        OnClock();
    }

    private void ShowAudioFace()
    {
        var f = Current;
        if (f is null)
        {
            return;
        }
        _message.Text = f.Name;
        _message.Visibility = Visibility.Visible;
    }

    private void TogglePlay()
    {
        // There is no source while loading, after a failure, or for a picture, so the toggle does
        // nothing then.
        if (_media.Source is null)
        {
            return;
        }
        if (_playing)
        {
            _media.Pause();
        }
        else
        {
            _media.Play();
        }
        SetPlaying(!_playing);
    }

    private void SetPlaying(bool on)
    {
        _playing = on;
        // If the button has not been created yet, only the flag is stored.
        if (_playBtn is null)
        {
            return;
        }
        // The casts assume the button's content is a StackPanel with the glyph text first and the
        // label text second.
        var face = (StackPanel)_playBtn.Content;
        ((TextBlock)face.Children[0]).Text = on ? "\uE769" : "\uE768";
        ((TextBlock)face.Children[1]).Text = on ? "Pause" : "Play";
    }

    private void OnClock()
    {
        if (_media.Source is null)
        {
            return;
        }
        var pos = _media.Position;
        if (!_seeking)
        {
            // The slider is clamped to its maximum. With an unknown duration the maximum is 0.1,
            // so a position of 12.4 s shows as 0.1.
            _seek.Value = Math.Min(_seek.Maximum, pos.TotalSeconds);
        }
        var total = _media.NaturalDuration.HasTimeSpan ? _media.NaturalDuration.TimeSpan : TimeSpan.Zero;
        _time.Text = Clock(pos) + " / " + Clock(total);
        if (_playing)
        {
            // Playback produces no input, and without this the session
            // would lock mid-clip. A paused viewer can lapse like any other.
            VaultService.Session.Touch();
        }
    }

    /// <summary>
    /// Hours appear only past one hour: 75 s shows "1:15" and 3725 s shows "1:02:05".
    /// </summary>
    private static string Clock(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString(@"h\:mm\:ss")
        : t.ToString(@"m\:ss");

    /// <summary>The scale at which the picture stops growing: no larger than 1:1.</summary>
    private double FitScale()
    {
        // A missing or empty bitmap gives a scale of 1, so no division by zero can occur.
        if (_image.Source is not BitmapSource src || src.PixelWidth == 0 || src.PixelHeight == 0)
        {
            return 1;
        }
        var w = Math.Max(1, _stage.ActualWidth);
        var h = Math.Max(1, _stage.ActualHeight);
        // The smaller ratio fits both sides and is capped at 1. A 4000x3000 picture on a 1000x800
        // stage gets min(0.25, 0.267) = 0.25; a 300x200 picture stays at 1.
        return Math.Min(1, Math.Min(w / src.PixelWidth, h / src.PixelHeight));
    }

    private void SetZoom(double z)
    {
        _zoom = z;
        ApplyZoom();
    }

    private void ZoomBy(double factor)
    {
        // Zooming from fit mode starts at the current fit scale, not at zero.
        var current = _zoom == 0 ? FitScale() : _zoom;
        var next = Math.Clamp(current * factor, 0.05, 8.0);
        // Results within 0.01 of the fit scale fall back to fit mode, which follows resizes. From
        // a fit of 0.25, zooming in gives 0.3125, and zooming out again gives 0.25, which becomes
        // 0.
        SetZoom(Math.Abs(next - FitScale()) < 0.01 ? 0 : next);
    }

    private void ApplyZoom()
    {
        if (_image.Source is not BitmapSource src)
        {
            _zoomText.Text = "";
            return;
        }
        var scale = _zoom == 0 ? FitScale() : _zoom;
        _image.Width = src.PixelWidth * scale;
        _image.Height = src.PixelHeight * scale;
        // Scrollbars, panning and the move cursor apply only outside fit mode, and only when the
        // image overflows the stage.
        var zoomed = _zoom != 0 && (_image.Width > _stage.ActualWidth || _image.Height > _stage.ActualHeight);
        _scroll.HorizontalScrollBarVisibility = zoomed ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
        _scroll.VerticalScrollBarVisibility = zoomed ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
        _image.HorizontalAlignment = HorizontalAlignment.Center;
        _image.VerticalAlignment = VerticalAlignment.Center;
        _scroll.Cursor = zoomed ? Cursors.SizeAll : null;
        // The label reads "Fit · 25%" in fit mode and "125%" otherwise.
        _zoomText.Text = (_zoom == 0 ? "Fit · " : "") + Math.Round(scale * 100) + "%";
    }

    private void OnWheel(object s, MouseWheelEventArgs e)
    {
        if (_image.Source is null)
        {
            return;
        }
        // The event is marked handled so the ScrollViewer does not also scroll; each wheel notch
        // zooms by 1.15 or its inverse.
        e.Handled = true;
        ZoomBy(e.Delta > 0 ? 1.15 : 1 / 1.15);
    }

    private void OnDragStart(object s, MouseButtonEventArgs e)
    {
        // A double-click switches between fit and 100%.
        if (e.ClickCount == 2)
        {
            SetZoom(_zoom == 0 ? 1 : 0);
            e.Handled = true;
            return;
        }
        // Both scrollbars are hidden unless ApplyZoom found an overflow, so panning is only
        // possible when zoomed.
        if (_scroll.HorizontalScrollBarVisibility == ScrollBarVisibility.Hidden
            && _scroll.VerticalScrollBarVisibility == ScrollBarVisibility.Hidden)
        {
            return;
        }
        _dragFrom = e.GetPosition(_scroll);
        _dragOffset = new Point(_scroll.HorizontalOffset, _scroll.VerticalOffset);
        // Capturing the mouse keeps the pan tracking when the pointer leaves the picture.
        _scroll.CaptureMouse();
    }

    private void OnDragMove(object s, MouseEventArgs e)
    {
        if (_dragFrom is not { } from || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        var now = e.GetPosition(_scroll);
        // The content follows the pointer: moving 50 px to the right lowers the horizontal offset
        // by 50.
        _scroll.ScrollToHorizontalOffset(_dragOffset.X - (now.X - from.X));
        _scroll.ScrollToVerticalOffset(_dragOffset.Y - (now.Y - from.Y));
    }

    private void OnKey(object s, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Left:
                Step(-1);
                e.Handled = true;
                break;
            case Key.Right:
                Step(+1);
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            // Space toggles playback only for media items; for a picture it is left unhandled.
            case Key.Space when _mediaBar.Visibility == Visibility.Visible:
                TogglePlay();
                e.Handled = true;
                break;
            case Key.Add:
            case Key.OemPlus:
                ZoomBy(1.25);
                e.Handled = true;
                break;
            case Key.Subtract:
            case Key.OemMinus:
                ZoomBy(1 / 1.25);
                e.Handled = true;
                break;
        }
    }

    private async Task SaveCopyAsync()
    {
        var f = Current;
        if (f is null)
        {
            return;
        }
        if (_playing)
        {
            // Pause playback before saving; a paused viewer no longer keeps
            // the session awake.
            TogglePlay();
        }
        var saved = await VaultFileOps.SaveCopyAsync(this, f);
        // The dialog is skipped if the window closed while saving. A second item equal to
        // "Belrivel.Safe" selects the information icon, and any other value selects a warning.
        if (saved is { } mark && IsLoaded)
        {
            BelrivelDialog.Show(this, mark.Item1, "Save a copy", MessageBoxButton.OK,
                mark.Item2 == "Belrivel.Safe" ? MessageBoxImage.Information : MessageBoxImage.Warning,
                MessageBoxResult.None);
        }
    }

    /// <summary>Edits the tags of the current item; the viewer stays open.</summary>
    private void EditTags()
    {
        var f = Current;
        if (f is null)
        {
            return;
        }
        var tags = VTags.Edit(this, f.Name, f.Tags);
        // A null result means the tag editor was cancelled.
        if (tags is null)
        {
            return;
        }
        try
        {
            VaultService.Session.Files?.SetTags(f.Id, tags);
            // The list entry is replaced by a copy with the new tags, so the next visit to this
            // item shows them.
            _items[_index] = f with { Tags = tags };
            _tagRow.Content = VTags.Chips(tags, false, 6);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or VaultException or ArgumentException)
        {
            Log.Write("vault", "viewer tags failed: " + ex.GetType().Name);
            VUi.Msg(this, "Couldn't save the tags. Try again in a moment.", "Tags",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Delete()
    {
        var f = Current;
        if (f is null)
        {
            return;
        }
        if (_playing)
        {
            TogglePlay();
        }
        if (VUi.Msg(this, "Delete \"" + f.Name + "\" from the Vault?\n\nThe encrypted copy is erased for good. If you removed the original from this PC, this is the only copy.",
                "Delete from the Vault",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // Take the file off the screen first: a video still holds it until the
        // player lets go.
        ReleaseCurrent();
        try
        {
            VaultService.Session.Files?.Delete(f.Id);
            Analytics.Event("vault_media_delete", null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or VaultException or KeyNotFoundException)
        {
            Log.Write("vault", "viewer delete failed: " + ex.GetType().Name);
            VUi.Msg(this, "Nothing was deleted. Try again in a moment.", "Delete from the Vault",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // ReleaseCurrent has already cleared the screen, so a failed delete reloads the same
            // item.
            ShowCurrent();
            return;
        }
        _items.RemoveAt(_index);
        if (_items.Count == 0)
        {
            Close();
            return;
        }
        // The index now points at the item that followed the deleted one, or at the new last item.
        // Deleting index 4 of 5 leaves 4 items and gives index min(4, 3) = 3.
        _index = Math.Min(_index, _items.Count - 1);
        ShowCurrent();
    }

    private void OnClosed()
    {
        // Removes the window from the static list, unsubscribes from the session, and releases the
        // player and any temporary file before handing focus back to the owner.
        Open.Remove(this);
        VaultService.Session.Changed -= _onVaultChanged;
        ReleaseCurrent();
        Owner?.Activate();
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    private void DarkTitleBar()
    {
        try
        {
            // The window handle exists once SourceInitialized has fired. The theme flag is passed
            // as a 4-byte int, and any failure is swallowed, leaving the default title bar.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var dark = ThemeManager.IsDark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
        }
        catch
        {
        }
    }
}
