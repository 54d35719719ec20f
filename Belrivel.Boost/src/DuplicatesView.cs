/*
 * Runs a duplicate-file search over the default user folders and lets the user recycle copies they
 * tick. ScanAsync fills the observable group list, which a virtualized list turns into cards
 * through BuildGroup. Each card's checkboxes write into the file objects and refresh the selection
 * line. RecycleSelectedAsync reads those flags and refuses any group with every copy ticked. On a
 * worker thread it recycles a copy only while a kept copy and the copy itself still match the
 * search. The surviving groups are then rebuilt and the totals recomputed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>Finds byte-identical files and reclaims the space from the copies the user keeps no longer.</summary>
internal sealed class DuplicatesView : UserControl
{
    /// <summary>
    /// Minimum file sizes the combo offers; _size indexes this array, so the default 1 searches
    /// files from 1 MB, that is 1,048,576 bytes.
    /// </summary>
    private static readonly (string Label, long Bytes)[] Sizes =
        [("100 KB", 100 * 1024L), ("1 MB", 1024 * 1024L), ("10 MB", 10 * 1024 * 1024L)];

    /// <summary>
    /// Non-null only while a scan runs, which makes it both the busy flag ScanAsync checks and the
    /// token the Cancel button cancels.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly Button _scanBtn, _cancelBtn, _recycleBtn;
    private readonly StackPanel _progress;
    private readonly TextBlock _step, _status, _summary, _selected;
    private readonly Border _listCard;
    private readonly ObservableCollection<DuplicateGroup> _groups = [];
    /// <summary>
    /// Index into Sizes, kept in step by the combo's callback and read when a scan starts.
    /// </summary>
    private int _size = 1;

    public DuplicatesView()
    {
        var size = Ui.Combo(Sizes.Select(s => $"Files from {s.Label}"), _size, i => _size = i);
        size.MinWidth = 150;
        // The task is discarded because ScanAsync catches its own exceptions and reports them in
        // the status line.
        _scanBtn = Ui.Primary("Find duplicates", () => _ = ScanAsync());
        _cancelBtn = Ui.Secondary("Cancel", () => _cts?.Cancel());
        _cancelBtn.Visibility = Visibility.Collapsed;
        (_progress, _, _step) = StorageUi.ProgressBlock();
        _status = StorageUi.Status("");
        _status.Visibility = Visibility.Collapsed;
        _status.Margin = new Thickness(0, 6, 0, 0);

        var find = Ui.Stack(
            Ui.Text("Find duplicate files", "Belrivel.CardTitle"),
            Ui.Margin(Ui.Text("Finds exact copies in Desktop, Documents, Downloads, Pictures, Videos, Music and OneDrive. Files that are only in the cloud are not downloaded.", "Belrivel.Muted"),
                0, 2, 0, 10),
            Ui.Wrap(Ui.Margin(size, 0, 0, 8, 6), Ui.Margin(_scanBtn, 0, 0, 8, 6), Ui.Margin(_cancelBtn, 0, 0, 8, 6)),
            _progress, _status);

        _summary = Ui.Text("", "Belrivel.CardTitle");
        _selected = Ui.Text("", "Belrivel.Muted");
        _recycleBtn = Ui.Small("Recycle selected", "Belrivel.DangerButton", RecycleSelectedAsync);
        _recycleBtn.Margin = new Thickness(0);
        var list = Ui.VirtualList(_groups, o => BuildGroup((DuplicateGroup)o), maxHeight: 460);
        list.Margin = new Thickness(0, 8, 0, 0);
        _listCard = Ui.Card(Ui.Stack(
            Ui.Row(Ui.Stack(_summary, Ui.Margin(Ui.Text("One copy in each group stays unchecked. Tick the copies you want to remove.", "Belrivel.Muted"), 0, 2, 0, 0)),
                _recycleBtn, 10),
            Ui.Margin(_selected, 0, 6, 0, 0), list));
        _listCard.Visibility = Visibility.Collapsed;

        Content = Ui.Stack(Ui.Card(find), _listCard);
    }

    private async Task ScanAsync()
    {
        // A second click while a scan is running does nothing.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        _scanBtn.IsEnabled = false;
        _cancelBtn.Visibility = Visibility.Visible;
        _progress.Visibility = Visibility.Visible;
        _step.Text = "Starting…";
        StorageUi.SetStatus(_status, "");
        var watch = Stopwatch.StartNew();
        try
        {
            // The Progress is created on the UI thread, so each step it reports lands there and
            // can set the step text directly.
            var groups = await DuplicateFinder.FindAsync(
                UserFolders.Default(), Sizes[_size].Bytes,
                new Progress<string>(s => _step.Text = s), _cts.Token);
            // The old results are cleared only after the search succeeds, so a cancelled or failed
            // search leaves the previous groups on screen.
            _groups.Clear();
            foreach (var group in groups) _groups.Add(group);
            UpdateTotals();
            StorageUi.SetStatus(_status, groups.Count == 0
                ? $"No duplicate files found. Checked in {Fmt.Duration(watch.Elapsed)}."
                : $"Checked in {Fmt.Duration(watch.Elapsed)}.");
        }
        catch (OperationCanceledException)
        {
            StorageUi.SetStatus(_status, "Search cancelled.");
        }
        catch (Exception ex)
        {
            Log.Error("boost.dupes", ex);
            StorageUi.SetStatus(_status, $"The search could not finish: {ex.Message}", warn: true);
        }
        finally
        {
            // Resetting the source here lets the next scan pass the guard, whether this one
            // finished, failed or was cancelled.
            _cts.Dispose();
            _cts = null;
            _scanBtn.IsEnabled = true;
            _cancelBtn.Visibility = Visibility.Collapsed;
            _progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>True when the file is still where the search found it, with the same size and write time.</summary>
    private static bool Unchanged(DuplicateFile file, long size)
    {
        try
        {
            var info = new FileInfo(file.Path);
            // The group size is compared with the file's length, and the write time found by the
            // search with the current one. Any exception, such as a denied or bad path, counts as
            // changed, so that file is never recycled.
            return info.Exists && info.Length == size && info.LastWriteTime == file.Modified;
        }
        catch
        {
            return false;
        }
    }

    private void UpdateTotals()
    {
        var reclaimable = _groups.Sum(g => g.Reclaimable);
        _summary.Text = $"{Fmt.Plural(_groups.Count, "group")} of duplicates · {Fmt.Bytes(reclaimable)} can be freed";
        UpdateSelected();
        _listCard.Visibility = _groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateSelected()
    {
        var selectedFiles = 0;
        long selectedBytes = 0;
        // Every copy in a group has the group's size, so each ticked copy adds the full Size. For
        // example, two ticked copies in a 5 MB group add 10 MB.
        foreach (var group in _groups)
            foreach (var file in group.Files)
                if (file.Selected) { selectedFiles++; selectedBytes += group.Size; }
        _selected.Text = selectedFiles == 0
            ? "Nothing selected."
            : $"{Fmt.Plural(selectedFiles, "copy", "copies")} selected · {Fmt.Bytes(selectedBytes)}";
        _recycleBtn.IsEnabled = selectedFiles > 0;
    }

    private FrameworkElement BuildGroup(DuplicateGroup g)
    {
        var content = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
        content.Children.Add(Ui.Text($"{g.Files.Count} copies · {Fmt.Bytes(g.Size)} each · {Fmt.Bytes(g.Reclaimable)} can be freed",
            "Belrivel.CardTitle"));
        // The group is labelled with its first copy's name.
        content.Children.Add(Ui.Margin(Ui.Line(g.Files[0].Name, "Belrivel.Muted"), 0, 2, 0, 4));

        foreach (var file in g.Files)
        {
            var pick = new CheckBox { IsChecked = file.Selected, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0), ToolTip = "Remove this copy" };
            // The checkbox starts from file.Selected and writes back to it, so the model holds the
            // choice that a rebuilt row and RecycleSelectedAsync both read.
            pick.Checked += (_, _) => { file.Selected = true; UpdateSelected(); };
            pick.Unchecked += (_, _) => { file.Selected = false; UpdateSelected(); };

            var locate = Ui.Small("Open location", "Belrivel.SecondaryButton",
                () => Ui.OpenLocation(file.Path));
            locate.Margin = new Thickness(8, 0, 0, 0);
            var text = Ui.Stack(
                Ui.Line(Fmt.ShortPath(file.Path, 90), "Belrivel.Body"),
                Ui.Text($"Created {file.Created:d MMM yyyy} · changed {Fmt.Ago(file.Modified)}", "Belrivel.Muted"));
            text.ToolTip = file.Path;

            var row = Ui.Columns("auto", "*", "auto");
            row.Margin = new Thickness(0, 3, 0, 3);
            row.Children.Add(pick);
            row.Children.Add(Ui.At(text, 1));
            row.Children.Add(Ui.At(locate, 2));
            content.Children.Add(row);
        }

        var border = new Border
        {
            Child = content, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 8)
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Border");
        border.SetResourceReference(Border.BackgroundProperty, "Belrivel.SurfaceVariant");
        return border;
    }

    private async Task RecycleSelectedAsync()
    {
        var picked = _groups.SelectMany(g => g.Files.Where(f => f.Selected)
            .Select(f => (Group: g, File: f))).ToList();
        if (picked.Count == 0) return;
        // A group with every copy ticked would lose the file entirely, so the whole action stops
        // before anything is moved.
        var emptied = _groups.Where(g => g.Files.All(f => f.Selected)).ToList();
        if (emptied.Count > 0)
        {
            Ui.Info(this, "Keep one copy",
                $"Every copy is ticked in {Fmt.Plural(emptied.Count, "group")} (for example \"{emptied[0].Files[0].Name}\").\n\nUntick at least one copy in each group so you keep the file.");
            return;
        }
        // Each picked copy counts its group's full size, matching the figure UpdateSelected shows.
        var bytes = picked.Sum(x => x.Group.Size);
        if (!Ui.Confirm(this, "Recycle duplicates",
            $"Move {Fmt.Plural(picked.Count, "copy", "copies")} ({Fmt.Bytes(bytes)}) to the Recycle Bin?\n\nOne copy of each file stays where it is. You can restore from the Recycle Bin."))
        {
            return;
        }

        _recycleBtn.IsEnabled = false;
        _scanBtn.IsEnabled = false;
        StorageUi.SetStatus(_status, "Moving copies to the Recycle Bin…");
        // The owner handle is read here on the UI thread, because the worker below must not touch
        // the control.
        var owner = Ui.OwnerHandle(this);

        // Each group carries the copies that stay, so every removal can be checked against the copy it duplicates.
        var work = picked.GroupBy(x => x.Group)
            .Select(gr => (Group: gr.Key,
                Keep: gr.Key.Files.Where(f => !f.Selected).ToList(),
                Remove: gr.Select(x => x.File).ToList())).ToList();

        // This starts empty, so if the worker throws, every picked copy counts as blocked and the
        // summary status is skipped.
        var done = new List<(string Path, FileOps.Outcome Result)>();
        try
        {
            done = await Task.Run(() =>
            {
                var results = new List<(string, FileOps.Outcome)>();
                foreach (var (g, keep, remove) in work)
                {
                    // If no kept copy still matches the search, each removal in that group is
                    // refused. A kept copy that was edited or moved therefore blocks the whole
                    // group.
                    if (!keep.Any(k => Unchanged(k, g.Size)))
                    {
                        foreach (var f in remove)
                            results.Add((f.Path, new FileOps.Outcome(false, "The copy you kept has moved or changed, so none were removed.")));
                        continue;
                    }
                    foreach (var f in remove)
                        results.Add((f.Path, Unchanged(f, g.Size)
                            ? FileOps.Recycle(f.Path, owner)
                            : new FileOps.Outcome(false, "Changed since the search.")));
                }
                return results;
            });
        }
        catch (Exception ex)
        {
            Log.Error("boost.dupes", ex);
            StorageUi.SetStatus(_status, $"Could not move the files: {ex.Message}", warn: true);
        }

        var moved = 0;
        var blocked = 0;
        long freed = 0;
        // Paths are matched case-insensitively when deciding which picked copies were actually
        // recycled.
        var ok = new HashSet<string>(done.Where(r => r.Result.Ok).Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var (g, f) in picked)
        {
            // Only copies reported as recycled leave their group and add to the freed bytes; every
            // other picked copy is counted as blocked.
            if (ok.Contains(f.Path)) { g.Files.Remove(f); moved++; freed += g.Size; }
            else blocked++;
        }
        // Removing and re-inserting each touched group at the same index makes the list build it
        // again with its remaining copies. A group left with one copy is no longer a duplicate and
        // stays out.
        foreach (var g in picked.Select(x => x.Group).Distinct().ToList())
        {
            var index = _groups.IndexOf(g);
            if (index < 0) continue;
            _groups.RemoveAt(index);
            if (g.Files.Count > 1) _groups.Insert(index, g);
        }

        // UpdateTotals also re-enables the recycle button when some ticked copies remain.
        UpdateTotals();
        _scanBtn.IsEnabled = true;
        if (done.Count > 0)
        {
            // The status becomes a warning only when nothing at all was moved.
            StorageUi.SetStatus(_status, blocked == 0
                ? $"Moved {Fmt.Plural(moved, "copy", "copies")} to the Recycle Bin · {Fmt.Bytes(freed)} freed."
                : $"Moved {Fmt.Plural(moved, "copy", "copies")} ({Fmt.Bytes(freed)}). Not moved: {Fmt.Plural(blocked, "file")} (in use, changed since the search, or the kept copy moved).",
                warn: blocked > 0 && moved == 0);
        }
        // A refresh is requested only when at least one copy actually went to the Recycle Bin.
        if (moved > 0) ProtectionHub.RequestRefresh();
    }
}
