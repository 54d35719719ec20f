using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Belrivel.Core;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Format;

using Wpf = System.Windows;
using WpfControl = System.Windows.Controls.Control;

namespace Belrivel.Passwords.UI;

/// <summary>
/// Secure notes — short private texts stored inside the Vault, encrypted like every other item.
/// There is intentionally no sync for them: the encrypted backup is how you move them to
/// another device.
/// </summary>
internal sealed class VaultNotesTab : VaultTab
{
    public const int MaxTitle = 200;
    public const int MaxBody = 100_000;

    private const int PreviewMax = 80;

    private readonly TextBlock _summary = VUi.Txt("", "Belrivel.Muted");
    private readonly Grid _split = new();
    private readonly StackPanel _list = new();
    private readonly StackPanel _editor = new();
    private readonly TextBlock _empty = VUi.Txt("Write down codes, answers or anything private. "
        + "Only you can read it, after unlocking the Vault.", "Belrivel.Body");

    private readonly TextBox _title = VUi.Box("Note title");
    private readonly TextBox _body = VUi.Box("Note text", multiline: true);
    private readonly TextBlock _saved = VUi.Txt("", "Belrivel.Muted");
    private readonly Button _delete;
    private readonly Button _tagsBtn;
    private readonly ContentControl _tagRow = new() { Focusable = false, Margin = new Wpf.Thickness(0, 4, 0, 0) };

    private readonly DispatcherTimer _autosave = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private IReadOnlyList<VaultNote> _notes = Array.Empty<VaultNote>();
    private string? _currentId;
    /// <summary>
    /// The Updated stamp of the note as last loaded or saved; Refresh reloads the open note only
    /// when the stored one is newer and nothing here is unsaved.
    /// </summary>
    private long _loadedUpdated;
    /// <summary>
    /// _editing means the editor shows a note (possibly new and unsaved), _dirty means edits are
    /// not yet written, and _loading silences OnEdited while code sets the boxes.
    /// </summary>
    private bool _editing, _dirty, _loading;

    public VaultNotesTab()
    {
        var add = VUi.IconBtn("\uE710", "New note", "Belrivel.PrimaryButton", NewNote);
        Children.Add(HeaderRow(_summary, add));
        var hint = VUi.Txt("Encrypted on this PC · not synced. Move notes between your phone and "
            + "this PC with the encrypted backup below.", "Belrivel.Muted");
        hint.Margin = new Wpf.Thickness(0, 0, 0, 8);
        Children.Add(hint);
        Children.Add(Status);
        Children.Add(_empty);

        _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new Wpf.GridLength(260) });
        _split.ColumnDefinitions.Add(new ColumnDefinition());
        var listScroll = new ScrollViewer
        {
            Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 520, Margin = new Wpf.Thickness(0, 0, 12, 0), VerticalAlignment = Wpf.VerticalAlignment.Top,
        };
        _split.Children.Add(listScroll);

        _title.MaxLength = MaxTitle;
        _title.FontWeight = Wpf.FontWeights.SemiBold;
        _body.MaxLength = MaxBody;
        _body.MinHeight = 260;
        _body.MaxHeight = 460;

        _editor.Children.Add(VUi.Field("Title", _title));
        _editor.Children.Add(_tagRow);
        _editor.Children.Add(VUi.Field("Note", _body, 8));
        _delete = VUi.IconBtn("\uE74D", "Delete", "Belrivel.SecondaryButton", Delete, "Delete this note");
        _saved.VerticalAlignment = Wpf.VerticalAlignment.Center;
        _tagsBtn = VUi.Btn("Tags…", "Belrivel.SecondaryButton", EditTags, "Tags of this note");
        var actions = VUi.Row(_saved, _tagsBtn, _delete);
        actions.Margin = new Wpf.Thickness(0, 8, 0, 0);
        _editor.Children.Add(actions);
        Grid.SetColumn(_editor, 1);
        _split.Children.Add(_editor);
        Children.Add(_split);

        _title.TextChanged += (_, _) => OnEdited();
        _body.TextChanged += (_, _) => OnEdited();
        // The timer is one-shot: it stops itself before saving, and each keystroke restarts it in
        // OnEdited.
        _autosave.Tick += (_, _) => { _autosave.Stop(); SaveNow(); };

        // Flush a pending edit before anything walks the tree or locks: shutdown / leave / lock.
        Unloaded += (_, _) => SaveNow();
        VaultService.BeforeLock += SaveNow;
    }

    public override void Refresh()
    {
        if (IsShutDown) return;
        var notes = VaultService.Session.Notes;
        if (notes is null) return;
        try
        {
            // A notes file that failed to load is reported through the same path as a read error,
            // so the list is never drawn over it.
            if (notes.LoadError is string broken) throw new VaultException(broken);
            _notes = notes.List(Filter);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException)
        {
            // The same rule as Vault items: a note file that will not open is kept as it is until
            // the user asks to start again; nothing here ever writes over it.
            Log.Write("vault", "notes list failed: " + ex.GetType().Name);
            ShowStatus("Your notes could not be opened. They are kept as they are and nothing "
                + "will overwrite them.");
            _split.Visibility = Wpf.Visibility.Collapsed;
            return;
        }

        _summary.Text = _notes.Count == 0 ? (Filter is null ? "No notes yet" : NothingTagged)
            : $"{_notes.Count} note{(_notes.Count == 1 ? "" : "s")}"
              + (Filter is not null ? $" tagged \"{Filter}\"" : "");

        // Keep the visible note fresh if a newer edit landed while it was open and clean.
        if (_currentId is not null)
        {
            var open = _notes.FirstOrDefault(n => n.Id == _currentId);
            // The open note is no longer listed (deleted, or outside the filter), so the editor is
            // closed rather than left pointing at it.
            if (open is null) CloseEditor();
            else if (!_dirty && open.Updated > _loadedUpdated) Load(open);
        }
        // With nothing open, the newest-listed note is shown, so the editor is never blank while
        // notes exist.
        if (!_editing && _notes.Count > 0) Load(_notes[0]);   // nothing in flight and a note to show

        _empty.Visibility = _notes.Count == 0 && !_editing && Filter is null
            ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        _split.Visibility = _notes.Count > 0 || _editing ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        DrawList();
    }

    /// <summary>
    /// Theme / language change. Rebuilding re-runs this class's constructor against a listener the
    /// session still holds — a duplicate BeforeLock entry and a second autosave timer per switch,
    /// none of which unsubscribe until lock. Stop the timer and detach before handing over, and
    /// stop accepting input from a tree that is about to die.
    /// </summary>
    public override void Shutdown()
    {
        // BeforeLock is detached first, so a lock during teardown cannot save from a cleared
        // editor.
        VaultService.BeforeLock -= SaveNow;
        _autosave.Stop();
        base.Shutdown();
        // _loading stays true after Shutdown so clearing the boxes, and any later text change,
        // never marks an edit or restarts autosave.
        _loading = true;
        _title.Clear();
        _body.Clear();
        _list.Children.Clear();
        _notes = Array.Empty<VaultNote>();
        _tagRow.Content = null;
        _currentId = null;
        _dirty = _editing = false;
    }

    private void DrawList()
    {
        _list.Children.Clear();

        // Unsaved note → a pinned "New note" row above the list.
        if (_editing && _currentId is null)
            _list.Children.Add(ListRow(null, "New note", "Not saved yet: type a title or some text", "", selected: true));

        foreach (var n in _notes)
        {
            // Line breaks become spaces so the preview stays one run of text; for example a
            // 100-character body shows its first 80 characters and "…".
            var preview = n.Body.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (preview.Length > PreviewMax) preview = preview[..PreviewMax] + "…";
            _list.Children.Add(ListRow(n.Id, n.DisplayTitle, "Updated " + VUi.When(n.Updated), preview,
                n.Id == _currentId, TagsOf(n.Id)));
        }
    }

    private static IReadOnlyList<string> TagsOf(string id)
    {
        // A tags lookup that fails shows the row without chips rather than failing the whole list.
        try { return VaultService.Session.Notes?.TagsOf(id) ?? Array.Empty<string>(); }
        catch (VaultException) { return Array.Empty<string>(); }
    }

    private Wpf.FrameworkElement ListRow(string? id, string title, string sub, string preview,
        bool selected, IReadOnlyList<string>? tags = null)
    {
        var text = new StackPanel();
        var t = VUi.Txt(title, "Belrivel.Body");
        t.FontWeight = Wpf.FontWeights.SemiBold;
        t.TextWrapping = Wpf.TextWrapping.Wrap;
        t.TextTrimming = Wpf.TextTrimming.CharacterEllipsis;
        text.Children.Add(t);
        text.Children.Add(VUi.Txt(sub, "Belrivel.Muted"));
        if (preview.Length > 0)
        {
            var p = VUi.Txt(preview, "Belrivel.Muted");
            p.TextWrapping = Wpf.TextWrapping.Wrap;
            p.TextTrimming = Wpf.TextTrimming.CharacterEllipsis;
            text.Children.Add(p);
        }
        if (VTags.Chips(tags, false, 4) is { } row) text.Children.Add(row);
        var inner = new Border { Child = text, CornerRadius = new Wpf.CornerRadius(8),
            Padding = new Wpf.Thickness(10, 6, 10, 6), MinHeight = VUi.Target };
        inner.SetResourceReference(Border.BackgroundProperty, selected ? "Belrivel.NavSelected" : "Belrivel.SurfaceVariant");

        var btn = new Button { Content = inner, Padding = new Wpf.Thickness(0) };
        btn.SetResourceReference(Wpf.FrameworkElement.StyleProperty, "Belrivel.ButtonBase");
        btn.FontWeight = Wpf.FontWeights.Normal;
        btn.Margin = new Wpf.Thickness(0, 0, 0, 4);
        btn.Background = Brushes.Transparent;
        btn.BorderThickness = new Wpf.Thickness(0);
        btn.Cursor = System.Windows.Input.Cursors.Hand;

        // Size the rounded fill to the button the way StackRow does (its width is the stack's).
        inner.SetBinding(Wpf.FrameworkElement.WidthProperty,
            new Wpf.Data.Binding("ActualWidth") { Source = btn });
        VUi.Name(btn, title + ", " + sub);
        btn.Click += (_, _) =>
        {
            // The pinned "New note" row has no id and the open row is already shown; both clicks
            // do nothing.
            if (id is null || id == _currentId) return;
            // The pending edit of the current note is written before another note replaces the
            // text boxes.
            SaveNow();                                   // never lose an edit in flight
            if (_dirty) return;
            var n = _notes.FirstOrDefault(x => x.Id == id);
            if (n is null) return;
            Load(n);
            DrawList();
        };
        return btn;
    }

    private void Load(VaultNote n)
    {
        // Load raises the title and body TextChanged handlers; _loading makes OnEdited ignore
        // them, so showing a stored note never marks it dirty, touches the session or starts the
        // autosave timer.
        _loading = true;
        _currentId = n.Id;
        _loadedUpdated = n.Updated;
        _title.Text = n.Title;
        _body.Text = n.Body;
        _loading = false;
        _dirty = false;
        _editing = true;
        _delete.Visibility = Wpf.Visibility.Visible;
        _tagsBtn.Visibility = Wpf.Visibility.Visible;
        _tagRow.Content = VTags.Chips(TagsOf(n.Id), false, 6);
        _saved.Text = "Saved · updated " + VUi.When(n.Updated);
    }

    private void CloseEditor()
    {
        _loading = true;
        _tagRow.Content = null;
        _currentId = null;
        _title.Text = "";
        _body.Text = "";
        _loading = false;
        _dirty = false;
        _editing = false;
    }

    private void NewNote()
    {
        SaveNow();
        // Saving can lead to a lock, and locking shuts this tab down; the editor must not be
        // rebuilt on a cleared tree.
        if (IsShutDown) return;   // the inflight save locked the Vault: the tree is being rebuilt
        if (_dirty) return;
        CloseEditor();
        _editing = true;
        _delete.Visibility = Wpf.Visibility.Collapsed;
        _tagsBtn.Visibility = Wpf.Visibility.Collapsed;
        // A note created inside a tag view is tagged with that tag.
        _tagRow.Content = Filter is not null ? VTags.Chips(new[] { Filter }, false, 6) : null;
        _saved.Text = "";
        _empty.Visibility = Wpf.Visibility.Collapsed;
        _split.Visibility = Wpf.Visibility.Visible;
        DrawList();
        _title.Focus();
    }

    /// <summary>
    /// Every keystroke is a user action: it counts towards auto-lock, and after a quiet moment it
    /// is written through to disk — a crash or power loss can cost at most ~700 ms of typing.
    /// </summary>
    private void OnEdited()
    {
        if (_loading || !_editing) return;
        VaultService.Session.Touch();
        _dirty = true;
        _saved.Text = "Editing…";
        // Stop then Start restarts the 700 ms wait, so saving happens only after typing pauses.
        _autosave.Stop();
        _autosave.Start();
    }

    /// <summary>
    /// Write a pending edit: a new note is created on the first save that leaves content
    /// worth keeping (a title or a body), existing ones are rewritten. Failures are shown, never
    /// silently dropped — the text stays on screen until the user retries.
    /// </summary>
    private void SaveNow()
    {
        _autosave.Stop();
        if (!_dirty || IsShutDown) return;

        var notes = VaultService.Session.Notes;
        if (notes is null) return;
        var title = _title.Text;
        var body = _body.Text;
        try
        {
            VaultNote n;
            if (_currentId is null)
            {
                // A new note is created only once the title or body has non-blank text; an empty
                // draft just clears the dirty flag so it is not retried.
                if (title.Trim().Length == 0 && body.Trim().Length == 0) { _dirty = false; return; }
                n = notes.Add(title, body);
                _currentId = n.Id;
                // A note written inside a tag view gets that tag right away, matching the chip
                // NewNote showed before the record existed.
                if (Filter is not null) notes.SetTags(n.Id, new[] { Filter });
                _delete.Visibility = Wpf.Visibility.Visible;
                _tagsBtn.Visibility = Wpf.Visibility.Visible;
                Analytics.Event("vault_note_add");
            }
            else
            {
                n = notes.Update(_currentId, title, body);
            }
            // The flags are cleared only after a write succeeds; on failure _dirty stays true, so
            // the next save or leave retries the same text.
            _dirty = false;
            _loadedUpdated = n.Updated;
            _saved.Text = "Saved · updated " + VUi.When(n.Updated);
            ShowStatus("");
        }
        catch (Exception ex) when (ex is VaultException or IOException or UnauthorizedAccessException
                                   or ArgumentException or KeyNotFoundException or InvalidOperationException)
        {
            Log.Write("vault", "note save failed: " + ex.GetType().Name);
            // A "locked" reason becomes a readable phrase; other errors show their message without
            // its last full stop, so "Couldn't save: " reads as one sentence.
            var why = ex is VaultException ve
                ? (ve.Reason == "locked" ? "the Vault is locked" : ve.Reason)
                : ex.Message.TrimEnd('.');
            ShowStatus("Couldn't save: " + why);
            _saved.Text = "Not saved";
        }
    }

    /// <summary>Edit the open note's tags. A tag is a shared tag: the same tag as filters the list.</summary>
    private void EditTags()
    {
        // Saving first gives a brand-new note an id; if it has no content it gets none and the
        // tags editor does not open.
        SaveNow();                                       // a brand-new note needs a record to point at
        if (_currentId is null) return;
        var notes = VaultService.Session.Notes;
        if (notes is null) return;
        var title = _notes.FirstOrDefault(x => x.Id == _currentId)?.DisplayTitle
                  ?? _title.Text.Trim();                  // a brand-new note has no list row yet
        var tags = VTags.Edit(this, title, TagsOf(_currentId));
        if (tags is null) return;
        try
        {
            notes.SetTags(_currentId, tags);
            _tagRow.Content = VTags.Chips(tags, false, 6);
        }
        catch (Exception ex) when (ex is VaultException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Write("vault", "note tags failed: " + ex.GetType().Name);
            ShowStatus("Couldn't save the tags. Try again in a moment.");
        }
        Refresh();
    }

    private void Delete()
    {
        // An unsaved new note has no record; deleting it just drops the draft without asking.
        if (_currentId is null) { CloseEditor(); Refresh(); return; }
        var name = _notes.FirstOrDefault(x => x.Id == _currentId)?.DisplayTitle
                   ?? (_title.Text.Trim().Length > 0 ? _title.Text.Trim() : "this note");
        if (VUi.Msg(this, $"Delete \"{name}\"?\n\nThe note is removed from this PC. This can't be undone.",
                "Delete note", Wpf.MessageBoxButton.YesNo, Wpf.MessageBoxImage.Warning)
            != Wpf.MessageBoxResult.Yes) return;
        try
        {
            _autosave.Stop();
            // Clearing _dirty before the delete keeps a later SaveNow (leave, lock or unload) from
            // calling Update on a removed id.
            _dirty = false;                              // do not resurrect what is being deleted
            VaultService.Session.Notes?.Delete(_currentId);
            ShowStatus("Note deleted.", "Belrivel.Safe");
            Analytics.Event("vault_note_delete");
        }
        catch (Exception ex) when (ex is VaultException or IOException or UnauthorizedAccessException
                                   or KeyNotFoundException)
        {
            Log.Write("vault", "note delete failed: " + ex.GetType().Name);
            ShowStatus("Couldn't delete the note. Try again in a moment.");
            // On failure the editor stays open with its text, so the user can try again.
            return;
        }
        CloseEditor();
        Refresh();
    }

    /// <summary>Called right before this tab is hidden (switching pages): make sure nothing is
    /// left unwritten while it sits in the tree.</summary>
    public override void Leaving() => SaveNow();
}
