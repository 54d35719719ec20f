/*
 * Shows the vault's photo, video and audio items as a paged grid of clickable tiles. Refresh reads
 * the session's file store, writes the header summary and rebuilds the grid only when its
 * signature changes. It then starts LoadThumbs, which decrypts thumbnails on a background task and
 * posts each one to the UI thread to fill the matching tile. Decoded thumbnails live in _thumbs
 * across rebuilds, and each new load cancels the previous one through _thumbCts. Add, tag and
 * delete go through the store or VaultFileOps, then call Refresh.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belrivel.Core;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Passwords.UI;

/// <summary>Photos and videos, kept as a gallery of thumbnails: each one is decrypted and decoded in the background, and the files themselves are only decrypted when you actually open one. The Vault's Files tab handles everything that isn't a photo or video.</summary>
internal sealed class VaultMediaTab : VaultTab
{
    /// <summary>
    /// Sizes the image, the tile grid and the rounded clip rectangle alike, so changing it resizes
    /// all three together.
    /// </summary>
    private const double Tile = 148;   // tile size, device-independent pixels
    /// <summary>
    /// _shown starts at this value and grows by it on each press; nothing in this class shrinks it
    /// again.
    /// </summary>
    private const int PageTiles = 120; // tiles added per "Show more" press

    private readonly TextBlock _summary = VUi.Txt("", "Belrivel.Muted");
    private readonly WrapPanel _grid = new();
    private readonly Button _add;
    private readonly Button _more;
    private List<VaultFile> _items = [];
    /// <summary>
    /// Survives grid rebuilds, so a redraw reuses decoded thumbnails. A missing or failed thumbnail
    /// is stored as null, which still counts as present, so LoadThumbs doesn't try it again.
    /// </summary>
    private readonly Dictionary<string, ImageSource> _thumbs = new(); // id -> decoded thumbnail
    /// <summary>
    /// Holds only the tiles currently drawn; it is how background results find their Image.
    /// </summary>
    private readonly Dictionary<string, Image> _tileImages = [];      // id -> the Image shown in that tile
    /// <summary>
    /// Setting this to "" forces the next Refresh to rebuild the grid.
    /// </summary>
    private string _drawn = "";                                       // signature of what's currently drawn
    private int _shown = PageTiles;
    private bool _adding;
    /// <summary>
    /// The running thumbnail load, cancelled whenever a new one starts or the tab shuts down.
    /// </summary>
    private CancellationTokenSource? _thumbCts;

    public VaultMediaTab()
    {
        _add = VUi.IconBtn("\uE710", "Add photos & videos", "Belrivel.PrimaryButton", () => _ = PickAndAddAsync(), "Add photos and videos");
        Children.Add(HeaderRow(_summary, _add));
        var note = VUi.Txt("Each photo or video is encrypted on this PC and opens only in Belrivel after you unlock the Vault. You can also drop files here; right-click one to save a copy, tag or delete it. The original stays where it was; delete it yourself if you only want the encrypted copy.", "Belrivel.Muted");
        note.Margin = new Thickness(0, 0, 0, 8);
        Children.Add(note);
        Children.Add(Status);
        _grid.Margin = new Thickness(-4, 0, -4, 0);
        Children.Add(_grid);
        // Clearing _drawn makes sure the next Refresh rebuilds the grid with the larger page.
        _more = VUi.Btn("Show more", "Belrivel.SecondaryButton", () => { _shown += PageTiles; _drawn = ""; Refresh(); });
        _more.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _more.Margin = new Thickness(0, 6, 0, 0);
        Children.Add(_more);
        // Dropped files take the same path as picked ones, including the _adding guard.
        AcceptDrops(AddAsync);
    }

    public override void Refresh()
    {
        // Returns without touching the grid after shutdown or when the session has no file store.
        if (IsShutDown) return;
        var store = VaultService.Session.Files;
        if (store is null) return;
        try
        {
            // A load error is turned into a VaultException so the catch below handles it.
            if (store.LoadError is not null) throw new VaultException(store.LoadError);
            // Photos and media are merged into one list, newest first, under the current tag
            // filter.
            _items = store.List(VaultFileKind.Photo, Filter).Concat(store.List(VaultFileKind.Media, Filter)).OrderByDescending(f => f.Added).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException)
        {
            // The vault file couldn't be read, so this gallery would look empty and the next save would overwrite the list - say so instead.
            ShowStatus("The vault photo list could not be read. Nothing was changed. Restart Belrivel and try again.", "Belrivel.Danger");
            Log.Write("vault", "media list failed: " + ex.GetType().Name);
            return;
        }
        // Photos are items that aren't video or audio, and audio is matched by MIME prefix. For
        // example, 10 items with 3 video-or-audio, one of them audio/mpeg, gives 7 photos, 1 audio
        // and, below, 2 videos.
        int photos = _items.Count(f => !VaultFileOps.IsVideoOrAudio(f)), audio = _items.Count(f => f.Mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase));
        int videos = _items.Count - photos - audio;
        var parts = new List<string>();
        if (photos > 0) parts.Add(photos == 1 ? "1 photo" : $"{photos} photos");
        if (videos > 0) parts.Add(videos == 1 ? "1 video" : $"{videos} videos");
        if (audio > 0) parts.Add(audio == 1 ? "1 audio file" : $"{audio} audio files");
        // Reads, for example, "2 photos · 1 video · " followed by the total size, with the tag
        // appended when a filter is set.
        _summary.Text = parts.Count == 0 ? (Filter is null ? "No photos or videos yet" : NothingTagged) : string.Join(" · ", parts) + " · " + VUi.Size(_items.Sum(f => f.Size)) + (Filter is null ? "" : " tagged \"" + Filter + "\"");
        // Covers id, name and tags of every shown item, plus the total count. An item added beyond
        // the page still changes the signature, so the "Show more" count stays right.
        var sig = string.Join("|", _items.Take(_shown).Select(f => f.Id + "/" + f.Name + "/" + string.Join(",", f.Tags))) + "#" + _items.Count;
        if (sig == _drawn) return;             // nothing changed - no need to rebuild (or lose scroll position)
        _drawn = sig;
        // _tileImages is cleared with the grid, so late thumbnails can't land on discarded tiles.
        _grid.Children.Clear(); _tileImages.Clear();
        foreach (var f in _items.Take(_shown)) _grid.Children.Add(TileFor(f));
        _more.Visibility = _items.Count > _shown ? Visibility.Visible : Visibility.Collapsed;
        _more.Content = $"Show more ({_items.Count - _shown} more)";
        // Only items without a cached thumbnail are loaded; cached ones were applied in TileFor.
        LoadThumbs(store);
    }

    private FrameworkElement TileFor(VaultFile f)
    {
        // The whole tile is one button that opens the file; the thumbnail covers the icon and name once it has loaded.
        var img = new Image { Stretch = Stretch.UniformToFill, Width = Tile, Height = Tile };
        // Fant gives smoother results when large thumbnails are scaled down to the tile.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.Fant);
        // A cached thumbnail shows at once; otherwise the Image stays empty until LoadThumbs fills
        // it.
        if (_thumbs.TryGetValue(f.Id, out var src)) img.Source = src;
        _tileImages[f.Id] = img;
        bool video = VaultFileOps.IsVideoOrAudio(f);
        var panel = new Grid { Width = Tile, Height = Tile, ClipToBounds = true };
        var box = new Border { CornerRadius = new CornerRadius(8) };
        box.SetResourceReference(Border.BackgroundProperty, "Belrivel.SurfaceVariant");
        panel.Children.Add(box);
        // Icon and name are centred on photos; on video and audio the name sits at the foot, below the play badge.
        var label = new StackPanel { VerticalAlignment = video ? System.Windows.VerticalAlignment.Bottom : System.Windows.VerticalAlignment.Center, Margin = new Thickness(8) };
        if (!video)
        {
            var glyph = VUi.Glyph(VaultFileOps.GlyphFor(f), 28, "Belrivel.TextMuted");
            glyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            label.Children.Add(glyph);
        }
        var name = VUi.Txt(f.Name, "Belrivel.Muted");
        name.TextAlignment = TextAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.MaxHeight = 36;
        name.Margin = new Thickness(0, 6, 0, 0);
        label.Children.Add(name);
        panel.Children.Add(label);
        // The image goes in after the label so a loaded thumbnail covers it; badge and chips come
        // after it and stay on top.
        panel.Children.Add(img);
        panel.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, Tile, Tile), 8, 8); // round the thumbnail too, not just the tile behind it
        if (video)
        {
            // Alpha 153 of 255 makes a 60% opaque dark disc that stays readable over any
            // thumbnail.
            var badge = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock { Text = f.Mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ? "\uE8D6" : "\uE768", FontSize = 18, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center } };
            ((TextBlock)badge.Child).SetResourceReference(TextBlock.FontFamilyProperty, "Belrivel.Icons");
            panel.Children.Add(badge);
        }
        // May return null, which the next line checks. Chips sit at the top on video tiles because
        // the name is at the foot there.
        var chips = VTags.Chips(f.Tags, true, 3);
        if (chips is not null) { chips.VerticalAlignment = video ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Bottom; chips.Margin = video ? new Thickness(6, 6, 6, 0) : new Thickness(6, 0, 6, 6); panel.Children.Add(chips); }
        var tile = new Button { Content = panel, Padding = new Thickness(0), Margin = new Thickness(4), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            ToolTip = f.Name + "\n" + VaultFileOps.TypeLabel(f) + " · " + VUi.Size(f.Size) + " · added " + VUi.Day(f.Added) };
        tile.SetResourceReference(StyleProperty, "Belrivel.ButtonBase");
        VUi.Name(tile, VaultFileOps.TypeLabel(f) + " " + f.Name + ", added " + VUi.Day(f.Added));
        // Left click and the menu's Open both go through Open, which needs the item still in
        // _items.
        tile.Click += (_, _) => Open(f);
        // Right-click the tile for the same file actions the Files tab has.
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Open", () => Open(f)));
        menu.Items.Add(MenuItem("Save a copy…", () => SaveCopyAsync(f)));
        menu.Items.Add(MenuItem("Tags…", () => EditTags(f)));
        menu.Items.Add(MenuItem("Delete…", () => Delete(f)));
        tile.ContextMenu = menu;
        return tile;
    }

    /// <summary>
    /// Wraps an action as a click handler; async actions passed in run without being awaited.
    /// </summary>
    private static MenuItem MenuItem(string header, Action onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>Decrypts, decodes and downsizes thumbnails a little at a time (newest first), pushing each one to its tile as it's ready. Nothing is written to disk - the source images stay encrypted.</summary>
    private void LoadThumbs(VaultFilesStore store)
    {
        // Cancels the previous run, and the new source is linked to the tab's Cts so the tab's own
        // cancellation stops it too.
        _thumbCts?.Cancel();
        var cts = _thumbCts = CancellationTokenSource.CreateLinkedTokenSource(Cts.Token);
        // Only visible items that have a stored thumbnail and aren't cached yet; the Ids are
        // copied so the background task doesn't read _items.
        var todo = _items.Take(_shown).Where(f => f.HasThumb && !_thumbs.ContainsKey(f.Id)).Select(f => f.Id).ToList();
        if (todo.Count == 0) return;
        // Passing the token means a run cancelled before it starts never executes.
        Task.Run(() =>
        {
            foreach (var id in todo)
            {
                // Checked before each item, so a superseded run stops between thumbnails.
                if (cts.IsCancellationRequested) return;
                ImageSource? src = null;
                try
                {
                    var bytes = store.ReadThumb(id);
                    if (bytes is not null)
                    {
                        using var ms = new MemoryStream(bytes);
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad; // decode now, so the stream behind may be disposed
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        // Freezing lets the bitmap, created on this worker thread, be used by the
                        // UI thread.
                        bmp.Freeze();
                        src = bmp;
                        // The decrypted bytes are wiped once decoded; only the frozen bitmap keeps
                        // the picture.
                        Array.Clear(bytes);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException or ArgumentException or VaultException) { }
                // Each result is posted to the UI thread on its own, so tiles fill in one by one.
                Dispatcher.BeginInvoke(() =>
                {
                    // Results from a cancelled run or a closed tab are dropped, not cached.
                    if (cts.IsCancellationRequested || IsShutDown) return;
                    _thumbs[id] = src!;
                    // An item no longer drawn gets cached but no tile is updated.
                    if (_tileImages.TryGetValue(id, out var img)) img.Source = src;
                });
            }
        }, cts.Token);
    }

    private void Open(VaultFile f)
    {
        // The viewer gets the whole current list and this index, so it can step through the
        // neighbours.
        var index = _items.FindIndex(x => x.Id == f.Id);
        if (index < 0) return;
        VaultViewerWindow.Show(Window.GetWindow(this), _items, index);
    }

    private async Task PickAndAddAsync()
    {
        // The filter includes audio extensions as well as photos and videos.
        var paths = VaultFileOps.Pick(this, "Add photos and videos to the Vault",
            "Photos and videos|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp;*.heic;*.heif;*.tif;*.tiff;*.mp4;*.m4v;*.mov;*.avi;*.wmv;*.mkv;*.webm;*.3gp;*.mp3;*.m4a;*.wav;*.aac;*.ogg;*.flac|All files (*.*)|*.*");
        if (paths is not null) await AddAsync(paths);
    }

    private async Task AddAsync(string[] paths)
    {
        // Blocks a second add, from the button or a drop, while one is still running.
        if (_adding) { ShowStatus("Wait until the files being added are done.", "Belrivel.Warning"); return; }
        _adding = true; _add.IsEnabled = false;
        try
        {
            // Progress text goes to the status line; the active tag filter is passed along too.
            var r = await VaultFileOps.AddAsync(paths, s => ShowStatus(s, "Belrivel.TextMuted"), Cts.Token, Filter);
            if (IsShutDown) return;
            // Documents counted here are added but listed in Files, not in this gallery.
            int docs = r.Added.Count(f => f.Kind == VaultFileKind.Document);
            var msg = VaultFileOps.Summary(r, "item");
            if (docs > 0) msg += " " + (docs == 1 ? "1 of them is not a photo or video, so it is" : $"{docs} of them are not photos or videos, so they are") + " in Files.";
            // Warning colour when the vault was locked or any file was skipped.
            ShowStatus(msg, r.Locked || r.Skipped.Count > 0 ? "Belrivel.Warning" : "Belrivel.Safe");
            if (r.Added.Count > 0) Analytics.Event("vault_media_add", new Dictionary<string, object> { ["count"] = r.Added.Count });
            Refresh();
        }
        finally { _adding = false; if (!IsShutDown) _add.IsEnabled = true; }
    }

    private void EditTags(VaultFile f)
    {
        // A null result means there is nothing to save.
        var result = VTags.Edit(this, f.Name, f.Tags);
        if (result is null) return;
        // With no file store in the session, nothing is saved and no message is shown.
        try { VaultService.Session.Files?.SetTags(f.Id, result); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException or ArgumentException) { Log.Write("vault", "media tags failed: " + ex.GetType().Name); ShowStatus("Couldn't save the tags. Try again in a moment.", "Belrivel.Danger"); }
        // Runs whether or not saving worked; tags are part of the signature, so changed tiles are
        // redrawn.
        Refresh();
    }

    private async Task SaveCopyAsync(VaultFile f)
    {
        var r = await VaultFileOps.SaveCopyAsync(this, f);
        if (r is not null && !IsShutDown) ShowStatus(r.Value.Text, r.Value.Brush);
    }

    private void Delete(VaultFile f)
    {
        if (VUi.Msg(this, $"Delete \"{f.Name}\" from the Vault?\n\nThe encrypted copy is erased for good. If you removed the original from this PC, this is the only copy.", "Delete from the Vault",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            VaultService.Session.Files?.Delete(f.Id);
            // The cached thumbnail is dropped only after the store's delete returned without an
            // exception.
            _thumbs.Remove(f.Id);
            ShowStatus("Deleted from the Vault.", "Belrivel.Safe");
            Analytics.Event("vault_media_delete");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException or KeyNotFoundException) { Log.Write("vault", "media delete failed: " + ex.GetType().Name); ShowStatus("Nothing was deleted. Try again in a moment.", "Belrivel.Danger"); }
        // The list is re-read even after a failed delete, so the grid matches the store.
        Refresh();
    }

    public override void Shutdown()
    {
        // Stops the thumbnail run before the base shutdown and before the caches are cleared.
        _thumbCts?.Cancel();
        base.Shutdown();
        _grid.Children.Clear();      // no decoded pictures left in the UI tree when the vault closes
        _tileImages.Clear(); _thumbs.Clear(); _items = [];
        // A later Refresh rebuilds from scratch instead of matching the old signature.
        _drawn = "";
    }
}
