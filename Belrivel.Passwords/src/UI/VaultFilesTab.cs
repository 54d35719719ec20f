/*
 * Shows the Vault's document-kind files as a list of cards and handles adding, opening, saving a
 * copy, renaming, retagging and deleting them. Refresh reads the file store under the current tag
 * filter, updates the summary line and redraws the rows only when their signature changes. Every
 * action calls the Vault file store or the shared file helpers, reports through the status line,
 * and then calls Refresh. The _adding flag lets only one add run at a time, whether it starts from
 * the picker or from a drop. Shutdown empties the list and forgets the last signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Passwords.UI;

/// <summary>
/// The Files tab: everything in the Vault that is a PDF, a document or any other file. Anything
/// added is encrypted by the Vault first, and opens through a decrypted temporary copy that is
/// deleted when the Vault locks or when Belrivel closes.
/// </summary>
internal sealed class VaultFilesTab : VaultTab
{
    /// <summary>Largest number of rows drawn at once.</summary>
    private const int MaxRows = 300;

    private readonly TextBlock _summary = VUi.Txt("", "Belrivel.Muted");
    private readonly Button _add;
    private readonly StackPanel _list = new();
    /// <summary>
    /// True while AddAsync is running. It is set before the work is awaited and cleared in a
    /// finally block, so a failed add still frees the tab for another.
    /// </summary>
    private bool _adding;

    /// <summary>What the list was last drawn from, so a rebuild is skipped when nothing changed.</summary>
    private string _drawn = "";

    public VaultFilesTab()
    {
        _add = VUi.IconBtn("\uE710", "Add files", "Belrivel.PrimaryButton",
            () => _ = PickAndAddAsync(), "Add files to the Vault");
        Children.Add(HeaderRow(_summary, _add));
        var hint = VUi.Txt("PDFs and documents open in another app through a decrypted copy that Belrivel deletes when you lock the Vault or close Belrivel. You can also drop files here.",
            "Belrivel.Muted");
        hint.Margin = new Thickness(0, 0, 0, 8);
        Children.Add(hint);
        Children.Add(Status);
        Children.Add(_list);

        // Dropped files use the same AddAsync as the Add button, so the _adding guard covers both
        // ways of adding.
        AcceptDrops(AddAsync);
    }

    public override void Refresh()
    {
        // A shut-down tab or a session with no file store leaves both the summary and the list as
        // they are.
        if (IsShutDown) return;
        var store = VaultService.Session.Files;
        if (store == null) return;

        IReadOnlyList<VaultFile> files;
        try
        {
            // A store that failed to load is turned into a VaultException, so it gets the same
            // message as a read failure and the rows already drawn stay on screen.
            if (store.LoadError != null) throw new VaultException(store.LoadError);
            files = store.List(VaultFileKind.Document, Filter);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException)
        {
            ShowStatus("The vault file list could not be read. Nothing was changed. Restart Belrivel and try again.",
                "Belrivel.Danger");
            Log.Write("vault", "files list failed: " + ex.GetType().Name);
            return;
        }

        _summary.Text = files.Count == 0
            ? (Filter == null ? "No files yet" : NothingTagged)
            : files.Count == 1 ? "1 file · " + VUi.Size(files[0].Size)
                : $"{files.Count} files · {VUi.Size(files.Sum(f => f.Size))}";
        if (files.Count > 0 && Filter != null) _summary.Text += $" tagged \"{Filter}\"";

        // The signature holds the filter plus each file's id, name and tags. A file list of one
        // file with id a, name b.pdf and tags x and y, under no filter, gives "#a/b.pdf/x,y". A
        // change only to size or date does not alter it, so the rows are not rebuilt for that, but
        // the summary above is always updated.
        var sig = Filter + "#" + string.Join("|", files.Select(f => f.Id + "/" + f.Name + "/" + string.Join(",", f.Tags)));
        if (sig == _drawn) return;
        _drawn = sig;
        _list.Children.Clear();
        if (files.Count == 0)
        {
            // Under a filter with no matches, the list stays empty and the summary already says
            // so.
            if (Filter != null) return;
            _list.Children.Add(VUi.Txt(
                "Add PDFs, documents or any other file. Each one is encrypted on this PC and opens only after you unlock the Vault.",
                "Belrivel.Body"));
            return;
        }

        // With 450 files, 300 rows are drawn in the order List returned them, followed by "Showing
        // the newest 300 of 450."
        foreach (var f in files.Take(MaxRows)) _list.Children.Add(Row(f));
        if (files.Count > MaxRows)
            _list.Children.Add(VUi.Txt($"Showing the newest {MaxRows} of {files.Count}.", "Belrivel.Muted"));
    }

    private FrameworkElement Row(VaultFile f)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            // Slim, but still a full-size hit area: the buttons set their own size and padding.
            Padding = new Thickness(12, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 6),
        };
        // A resource reference, unlike a fixed brush, lets the card pick up a new value if the
        // theme resource changes.
        card.SetResourceReference(Panel.BackgroundProperty, "Belrivel.SurfaceVariant");

        var icon = VUi.Glyph(VaultFileOps.GlyphFor(f), 20, "Belrivel.Primary");
        icon.Margin = new Thickness(0, 0, 12, 0);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = VUi.Txt(f.Name, "Belrivel.Body");
        name.FontWeight = FontWeights.SemiBold;
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.ToolTip = f.Name;
        text.Children.Add(name);
        text.Children.Add(VUi.Txt($"{VaultFileOps.TypeLabel(f)} · {VUi.Size(f.Size)} · added {VUi.Day(f.Added)}", "Belrivel.Muted"));
        var tags = VTags.Chips(f.Tags);
        // Chips can return null, and then no tag row is added.
        if (tags != null) tags.Margin = new Thickness(0, 6, 0, 0);
        if (tags != null) text.Children.Add(tags);

        var info = new DockPanel();
        // The DockPanel fills its last child, so the text takes the remaining width and a long
        // name trims with an ellipsis instead of pushing the buttons away.
        DockPanel.SetDock(icon, Dock.Left);
        info.Children.Add(icon);
        info.Children.Add(text);

        var open = VUi.Btn("Open", "Belrivel.PrimaryButton", () => _ = OpenAsync(f), "Open " + f.Name + " in another app");
        open.ToolTip = "Open in its Windows app (through a decrypted temporary copy)";
        var save = VUi.Btn("Save a copy", "Belrivel.SecondaryButton", () => _ = SaveCopyAsync(f), "Save a copy of " + f.Name);
        var rename = VUi.Btn("Rename", "Belrivel.SecondaryButton", () => Rename(f), "Rename " + f.Name);
        var tagsBtn = VUi.Btn("Tags…", "Belrivel.SecondaryButton", () => EditTags(f), "Tags of " + f.Name);
        var delete = VUi.IconBtn("\uE74D", "Delete", "Belrivel.SecondaryButton", () => Delete(f), "Delete " + f.Name);

        card.Child = VUi.Row(info, open, save, rename, tagsBtn, delete);
        card.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click anywhere on the card does the same as the Open button.
            if (e.ClickCount == 2) _ = OpenAsync(f);
        };
        VUi.Name(card, $"{f.Name}, {VaultFileOps.TypeLabel(f)}, {VUi.Size(f.Size)}");
        return card;
    }

    private async Task PickAndAddAsync()
    {
        var paths = VaultFileOps.Pick(this, "Add files to the Vault",
            "All files (*.*)|*.*|PDF documents (*.pdf)|*.pdf");
        // A null result from the picker adds nothing.
        if (paths != null) await AddAsync(paths);
    }

    private async Task AddAsync(string[] paths)
    {
        if (_adding)
        {
            // A second add while one runs is refused with a warning, not queued.
            ShowStatus("Wait until the files being added are done.", "Belrivel.Warning");
            return;
        }
        _adding = true;
        _add.IsEnabled = false;
        try
        {
            // Cancelling leaves the Vault locked underneath, so the work is given the lock's
            // token: the disk-space monitor can still stop it from the background.
            var r = await VaultFileOps.AddAsync(paths, s => ShowStatus(s, "Belrivel.TextMuted"), Cts.Token, Filter);
            // If the tab was shut down during the await, no UI is touched. The finally block still
            // clears _adding but leaves the button alone.
            if (IsShutDown) return;
            // Files of any kind other than Document are not listed on this tab. With 3 added and 1
            // photo, the summary gets " 1 of them is a photo or video, so it is in Photos &
            // videos."
            var photos = r.Added.Count(f => f.Kind != VaultFileKind.Document);
            var msg = VaultFileOps.Summary(r, "file");
            if (photos > 0)
                msg += " " + (photos == 1 ? "1 of them is a photo or video, so it is" : $"{photos} of them are photos or videos, so they are")
                    + " in Photos & videos.";
            // The message turns to a warning if the Vault locked during the add or any file was
            // skipped.
            ShowStatus(msg, r.Locked || r.Skipped.Count > 0 ? "Belrivel.Warning" : "Belrivel.Safe");
            if (r.Added.Count > 0)
                Analytics.Event("vault_files_add", new Dictionary<string, object> { ["count"] = r.Added.Count });
            Refresh();
        }
        finally
        {
            _adding = false;
            if (!IsShutDown) _add.IsEnabled = true;
        }
    }

    private async Task OpenAsync(VaultFile f)
    {
        ShowStatus("Preparing a copy for the other app…", "Belrivel.TextMuted");
        var error = await VaultFileOps.OpenInAppAsync(this, f);
        if (IsShutDown) return;
        // A null error clears the status line, which also removes the "Preparing" message.
        ShowStatus(error ?? "", "Belrivel.Danger");
    }

    private async Task SaveCopyAsync(VaultFile f)
    {
        var r = await VaultFileOps.SaveCopyAsync(this, f);
        // A null result leaves the status line unchanged.
        if (r != null && !IsShutDown) ShowStatus(r.Value.Text, r.Value.Brush);
    }

    private void Rename(VaultFile f)
    {
        var dialog = new RenameDialog(f.Name);
        // The method returns unless the dialog was confirmed with a non-null name that differs
        // from the current one.
        if (VaultWindow.ShowFor(Window.GetWindow(this), dialog) != true || dialog.NewName == null ||
            dialog.NewName == f.Name) return;
        try
        {
            // If the session has no file store, nothing is renamed, yet the status line is still
            // cleared.
            VaultService.Session.Files?.Rename(f.Id, dialog.NewName);
            ShowStatus("", "Belrivel.Danger");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException
            or KeyNotFoundException or ArgumentException)
        {
            Log.Write("vault", "rename failed: " + ex.GetType().Name);
            ShowStatus("Couldn't rename the file. Try again in a moment.", "Belrivel.Danger");
        }
        // Refresh runs after success and after failure alike, so the rows match the store either
        // way.
        Refresh();
    }

    private void EditTags(VaultFile f)
    {
        var tags = VTags.Edit(this, f.Name, f.Tags);
        // A null result from the tag editor leaves the tags as they are, and no refresh happens.
        if (tags == null) return;
        try { VaultService.Session.Files?.SetTags(f.Id, tags); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException or ArgumentException)
        {
            Log.Write("vault", "file tags failed: " + ex.GetType().Name);
            ShowStatus("Couldn't save the tags. Try again in a moment.", "Belrivel.Danger");
        }
        Refresh();
    }

    private void Delete(VaultFile f)
    {
        // Only an explicit Yes goes on to delete. Closing the box or choosing No keeps the file.
        if (VUi.Msg(this, "Delete \"" + f.Name + "\" from the Vault?\n\n" +
                "The encrypted copy is erased for good. If you removed the original from this PC, this is the only copy.",
                "Delete from the Vault", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            VaultService.Session.Files?.Delete(f.Id);
            ShowStatus("Deleted from the Vault.", "Belrivel.Safe");
            Analytics.Event("vault_files_delete");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException or KeyNotFoundException)
        {
            Log.Write("vault", "file delete failed: " + ex.GetType().Name);
            ShowStatus("Nothing was deleted. Try again in a moment.", "Belrivel.Danger");
        }
        Refresh();
    }

    public override void Shutdown()
    {
        base.Shutdown();
        _list.Children.Clear();
        // The signature is emptied so that a later Refresh cannot mistake the cleared list for
        // rows that are already drawn.
        _drawn = "";
    }
}
