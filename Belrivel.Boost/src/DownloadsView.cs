using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;
using static Belrivel.Boost.Ui;

namespace Belrivel.Boost
{
    /// <summary>
    /// Downloads organizer: lists the files left loose in the
    /// Downloads folder with their sizes, lets the person filter and search
    /// them, and deletes what they tick. Files go to the Recycle Bin, so the
    /// action is never permanent, and the app never deletes anything on its
    /// own. Both scanning and deleting run off the UI thread.
    /// </summary>
    internal sealed class DownloadsView : UserControl
    {
        private readonly TextBlock _summary;
        private readonly TextBlock _selected;
        private readonly TextBlock _status;
        private readonly Button _deleteBtn;
        private readonly Button _moveBtn;
        private readonly Button _refreshBtn;
        private readonly Border _listCard;

        // guards the buttons so a second scan or batch cannot run on top
        private bool _busy;

        private List<DownloadItem> _all = new List<DownloadItem>();
        private readonly ObservableCollection<DownloadItem> _shown = new ObservableCollection<DownloadItem>();

        private string _kind = "all";
        private string _age = "all";

        // the chip rows are rebuilt in place rather than recreated each load
        private readonly WrapPanel _kindBar = new WrapPanel();
        private readonly WrapPanel _ageBar = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };

        private static readonly (string key, string label)[] Ages =
        {
            ("all", "Any age"),
            ("week", "This week"),
            ("month", "This month"),
            ("old", "Older than 3 months"),
        };

        public DownloadsView()
        {
            _summary = Text("Reading your Downloads folder…", "Belrivel.CardTitle");

            _status = StorageUi.Status("");
            _status.Visibility = Visibility.Collapsed;
            _status.Margin = new Thickness(0, 6, 0, 0);

            _refreshBtn = Small("Refresh", "Belrivel.SecondaryButton", LoadAsync);
            _refreshBtn.Margin = new Thickness(0);

            var open = Link("Open Downloads", () => Ui.Open(DownloadsOrganizer.FolderPath()));
            open.Margin = new Thickness(0, 0, 12, 0);

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(open);
            actions.Children.Add(_refreshBtn);

            var summaryCard = Stack(
                Row(_summary, actions),
                Ui.Margin(Line(DownloadsOrganizer.FolderPath(), "Belrivel.Muted"), 0, 2, 0, 10),
                _kindBar,
                _ageBar,
                _status
            );

            // selection actions
            _selected = Text("", "Belrivel.Muted");

            var selectAll = Small("Select all shown", "Belrivel.SecondaryButton", () => SetAllShown(true));
            var clear = Small("Clear selection", "Belrivel.SecondaryButton", () => SetAllShown(false));
            _moveBtn = Small("Move into type folders", "Belrivel.SecondaryButton", MoveSelectedAsync);
            _deleteBtn = Small("Delete", "Belrivel.DangerButton", DeleteSelectedAsync);
            _deleteBtn.Margin = new Thickness(0);

            var toolbar = Wrap(
                Ui.Margin(selectAll, 0, 0, 8, 6),
                Ui.Margin(clear, 0, 0, 8, 6),
                Ui.Margin(_moveBtn, 0, 0, 8, 6),
                Ui.Margin(_deleteBtn, 0, 0, 0, 6)
            );

            // the heaviest folder in the tree: a power user with thousands of
            // files gets only visible rows materialised
            var list = VirtualList(_shown, o => BuildRow((DownloadItem)o));

            _listCard = Card(Stack(
                Row(_selected, null),
                Ui.Margin(toolbar, 0, 6, 0, 4),
                list
            ));
            _listCard.Visibility = Visibility.Collapsed;

            Content = Stack(Card(summaryCard), _listCard);

            // auto-scan the first time the tool opens. LoadAsync is reused
            // behind the Refresh button, but a fresh open needs no click.
            Loaded += async (_, _) =>
            {
                // Only the first open scans on its own. Once a scan has returned files, coming
                // back to the view keeps the current list, and the list only reloads through
                // Refresh.
                if (_all.Count == 0 && !_busy) await LoadAsync();
            };
        }

        /// <summary>
        /// Sets the list back to a fresh scan of the folder. Ticks from the last scan are not
        /// carried over, since _all is replaced outright.
        /// </summary>
        private async Task LoadAsync()
        {
            if (_busy) return;
            _busy = true;
            _refreshBtn.IsEnabled = false;
            try
            {
                // The two-minute token is handed to the scan, so a folder that hangs ends up in
                // the catch as an error and the button comes back.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2)); // bound a hung network share
                _all = await DownloadsOrganizer.ScanAsync(cts.Token);
                // The empty message clears a status left over from a delete, a move or a failed
                // scan before the new counts show.
                StorageUi.SetStatus(_status, "", false);
                Refilter();
            }
            catch (Exception ex)
            {
                Log.Error("boost.downloads", ex);
                _summary.Text = "Downloads";
                StorageUi.SetStatus(_status, "Could not read the Downloads folder: " + ex.Message, true);
            }
            finally
            {
                _busy = false;
                _refreshBtn.IsEnabled = true;
            }
        }

        private bool AgeMatch(DownloadItem i)
        {
            // DateTime.Now is taken fresh for each item. An "Added" in the future gives a negative
            // age, and that still counts as this week.
            var days = (DateTime.Now - i.Added).TotalDays;
            return _age switch
            {
                "week" => days <= 7,
                "month" => days <= 31,
                "old" => days > 90,
                _ => true,
            };
        }

        private void Refilter()
        {
            // _shown is cleared and filled again instead of replaced, because the virtual list
            // stays bound to this one collection.
            _shown.Clear();
            foreach (var i in _all.Where(i => (_kind == "all" || i.Kind == _kind) && AgeMatch(i)))
                _shown.Add(i);

            RenderBars();
            UpdateTotals();
        }

        /// <summary>
        /// Repaints the filter chips without rebuilding the list below them, so
        /// the cards keep their place in the scroll.
        /// </summary>
        private void RenderBars()
        {
            _kindBar.Children.Clear();
            _kindBar.Children.Add(StorageUi.Pill(
                $"All ({_all.Count:N0})",
                _kind == "all",
                () => { _kind = "all"; Refilter(); }
            ));

            foreach (var k in DownloadsOrganizer.Kinds)
            {
                var count = _all.Count(i => i.Kind == k);
                // A type with no files gets no chip, unless it is the active filter. That chip
                // stays visible at 0 so the person can still see and leave the filter.
                if (count == 0 && _kind != k) continue;
                // The loop variable is copied so each chip's lambda keeps hold of its own type.
                var kind = k;
                _kindBar.Children.Add(StorageUi.Pill(
                    $"{k} ({count:N0})",
                    _kind == k,
                    () => { _kind = kind; Refilter(); }
                ));
            }

            _ageBar.Children.Clear();
            foreach (var (key, label) in Ages)
            {
                var age = key;
                _ageBar.Children.Add(StorageUi.Pill(label, _age == key, () => { _age = age; Refilter(); }));
            }
        }

        private void UpdateTotals()
        {
            _summary.Text = _all.Count == 0
                ? "Your Downloads folder is empty"
                : "Downloads · " + Fmt.Plural(_all.Count, "file") + " · " + Fmt.Bytes(_all.Sum(i => i.Size));

            UpdateSelected();

            // The list card hides only when the folder itself is empty. A filter that matches
            // nothing still shows the card with "Showing 0 files".
            _listCard.Visibility = _all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateSelected()
        {
            // The selection counts ticks across every scanned file, hidden ones included, so
            // Delete and Move act on more than the visible rows.
            var picked = _all.Where(i => i.Selected).ToList();
            var showing = $"Showing {Fmt.Plural(_shown.Count, "file")} ({Fmt.Bytes(_shown.Sum(i => i.Size))})";
            _selected.Text = picked.Count == 0
                ? showing + " · nothing selected"
                : $"{showing} · {picked.Count:N0} selected ({Fmt.Bytes(picked.Sum(i => i.Size))})";

            // While _busy is set, ticking a box cannot re-enable the buttons, because
            // UpdateSelected is what sets them.
            _deleteBtn.IsEnabled = _moveBtn.IsEnabled = picked.Count > 0 && !_busy; // freeze while a batch runs
        }

        private void SetAllShown(bool on)
        {
            // "Clear selection" unticks every scanned file, not just the rows the
            // filters happen to show: otherwise selections hidden by a
            // filter silently survive and only come back when the filter clears.
            if (!on)
            {
                foreach (var i in _all) i.Selected = false;
            }
            else
            {
                // "Select all" ticks only the rows the filters show, unlike Clear.
                foreach (var i in _shown) i.Selected = true;
            }

            // Re-adding the shown items makes the list rebuild its rows, so each
            // CheckBox picks up the new ticked state of its item.
            var visible = _shown.ToList();
            _shown.Clear();
            foreach (var i in visible) _shown.Add(i);

            UpdateSelected();
        }

        private FrameworkElement BuildRow(DownloadItem item)
        {
            var grid = Columns("auto", "*", "80", "auto");
            grid.Margin = new Thickness(0, 5, 0, 5);

            var check = new CheckBox
            {
                IsChecked = item.Selected,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            // Rows are rebuilt when the list recycles them. The state lives on the item, not the
            // CheckBox, so it survives scrolling.
            check.Checked += (_, _) => { item.Selected = true; UpdateSelected(); };
            check.Unchecked += (_, _) => { item.Selected = false; UpdateSelected(); };
            grid.Children.Add(check);

            var details = Line(item.Kind + " · added " + Fmt.Ago(item.Added), "Belrivel.Muted");
            // This string must match the exact kind text that MoveSelectedAsync filters on.
            if (item.Kind == "Unfinished download")
                details.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Warning");

            grid.Children.Add(At(Stack(Line(item.Name), details), 1));

            var size = Text(Fmt.Bytes(item.Size));
            size.HorizontalAlignment = HorizontalAlignment.Right;
            size.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(At(size, 2));

            var open = Small("Open location", "Belrivel.SecondaryButton", () => Ui.OpenLocation(item.Path));
            open.Margin = new Thickness(12, 0, 0, 0);
            grid.Children.Add(At(open, 3));

            return Stack(grid, Divider());
        }

        private void RemoveItem(DownloadItem i)
        {
            _shown.Remove(i);
            _all.Remove(i);
        }

        /// <summary>
        /// Sends the ticked files to the Recycle Bin. Never a permanent
        /// delete, never the whole folder, confirmed first, and on a worker
        /// thread so the window keeps repainting.
        /// </summary>
        private async Task DeleteSelectedAsync()
        {
            // The selection is copied before the dialog opens, so the batch stays fixed even if UI
            // events fire while the confirm box is up.
            var sel = _all.Where(i => i.Selected).ToList();
            if (sel.Count == 0 || _busy) return;

            if (!Ui.Confirm(this, "Delete downloads",
                    $"Move {Fmt.Plural(sel.Count, "file")} ({Fmt.Bytes(sel.Sum(i => i.Size))}) to the Recycle Bin?\n\nYou can restore them from the Recycle Bin until you empty it."))
                return;

            _busy = true;
            UpdateSelected();
            try
            {
                // The window handle is read on the UI thread before moving to the worker, because
                // the worker cannot touch the visual tree.
                var owner = Ui.OwnerHandle(this); // now valid: the view is on screen

                // ToList forces every recycle to run on the worker. A lazy Select would run them
                // back on the UI thread during the foreach.
                var results = await Task.Run(() => sel
                    .Select(i => (item: i, result: FileOps.Recycle(i.Path, owner)))
                    .ToList());

                int done = 0, failed = 0;
                long freed = 0;
                // _all and _shown are only changed here, back on the UI thread after the await,
                // never inside Task.Run.
                foreach (var (i, r) in results)
                {
                    if (r.Ok)
                    {
                        RemoveItem(i);
                        done++;
                        freed += i.Size;
                    }
                    else failed++;
                }

                RenderBars(); // rebuild the chips for what is left
                StorageUi.SetStatus(_status,
                    failed > 0
                        ? $"Moved {Fmt.Plural(done, "file")} to the Recycle Bin. {Fmt.Plural(failed, "file")} could not be moved (open in another app?)."
                        : $"Moved {Fmt.Plural(done, "file")} to the Recycle Bin · {Fmt.Bytes(freed)}.",
                    done == 0);

                if (done > 0) ProtectionHub.RequestRefresh();
            }
            catch (Exception ex)
            {
                Log.Error("boost.downloads", ex);
                StorageUi.SetStatus(_status, "Could not delete: " + ex.Message, true);
            }
            finally
            {
                _busy = false;
                // UpdateTotals runs after _busy is cleared, so the buttons re-enable even after an
                // exception.
                UpdateTotals();
            }
        }

        /// <summary>
        /// Moves the ticked files into folders named after their type,
        /// inside Downloads only, and never overwrites: a name already taken by
        /// another file gets a number added instead.
        /// </summary>
        private async Task MoveSelectedAsync()
        {
            var sel = _all.Where(i => i.Selected).ToList();
            if (sel.Count == 0 || _busy) return;

            // unfinished downloads are still being written by the browser; moving
            // one would orphan the download, so those are left out
            var movable = sel.Where(i => i.Kind != "Unfinished download").ToList();
            if (movable.Count == 0)
            {
                Ui.Info(this, "Nothing to move", "Unfinished downloads stay where they are so the browser can finish them.");
                return;
            }

            var downloads = DownloadsOrganizer.FolderPath();

            // Groups are ordered by kind so the confirm text lists folders in a stable order. For
            // example, 5 images show as "Image (5 files): a, b, c, ... (+2)".
            var groups = movable.GroupBy(i => i.Kind).OrderBy(g => g.Key).ToList();
            var details = string.Join("\n", groups.Select(g =>
            {
                var names = g.Select(i => i.Name).Take(3).ToList();
                var more = g.Count() > 3 ? $", ... (+{g.Count() - 3})" : "";
                return $"  {g.Key} ({Fmt.Plural(g.Count(), "file")}): {string.Join(", ", names)}{more}";
            }));

            if (!Ui.ConfirmChange(
                    this,
                    "Move into type folders",
                    $"Belrivel moves {Fmt.Plural(movable.Count, "file")} from {downloads} into these folders inside it:\n{details}\n\nMissing folders are created. Nothing is overwritten: a file with the same name gets a number added." +
                    (movable.Count < sel.Count ? "\nUnfinished downloads are left in place." : ""),
                    Ui.CanUndo("moves every file that is still there back to Downloads"),
                    false))
                return;

            _busy = true; // freeze the toolbar while files move
            UpdateSelected();
            try
            {
                // A plain List is used because the Select inside Task.Run runs one item at a time
                // on a single thread, so there are no concurrent adds.
                var created = new List<string>();
                var results = await Task.Run(() => movable.Select(i =>
                {
                    // The old path is captured before the move, because after the move the item
                    // may hold its new path.
                    var from = i.Path;
                    var r = DownloadsOrganizer.MoveToKindFolder(i, out var made);
                    if (made != null) created.Add(made);
                    return (item: i, from, result: r);
                }).ToList());

                int done = 0, failed = 0;

                // Journal only the moves that really happened, together with the
                // folders this run created, so Undo can put them back.
                var journal = new ToolboxJournal.MoveList { Downloads = downloads, CreatedFolders = created };

                // Each failed move is counted but left in the list, still ticked, so it can be
                // tried again.
                foreach (var (i, from, (ok, to, _)) in results)
                {
                    if (ok) { RemoveItem(i); done++; journal.Moves.Add(new() { From = from, To = to }); }
                    else failed++;
                }

                if (done > 0)
                {
                    // A null note means the move list was not saved. Then no undo action is
                    // recorded, and the text tells the person to move the files by hand.
                    var note = ToolboxJournal.SaveMoveList(journal);
                    // Each entry is named after the parent folder of its destination. For example,
                    // three moves into Downloads\Images give "Images (3)".
                    var prefixes = journal.Moves
                        .GroupBy(m => Path.GetFileName(Path.GetDirectoryName(m.To)) ?? "")
                        .Select(g => $"{g.Key} ({g.Count()})");

                    ToolboxJournal.Record(
                        "Storage",
                        "Sorted " + Fmt.Plural(done, "file") + " in Downloads into type folders",
                        $"Moved inside {downloads} into: {string.Join(", ", prefixes)}. " +
                        (note != null
                            ? "Undo moves every file that is still in its new place back to Downloads (never over a file with the same name)."
                            : "The list of moves could not be saved, so this cannot be undone here; move the files back in File Explorer."),
                        note != null ? "boost.undo.downloads_move" : null,
                        note != null ? [note] : null);
                }

                RenderBars();

                StorageUi.SetStatus(_status,
                    failed == 0
                        ? "Moved " + Fmt.Plural(done, "file") + " into type folders."
                        : $"Moved {Fmt.Plural(done, "file")}. {Fmt.Plural(failed, "file")} could not be moved (open in another app?).",
                    done == 0);
            }
            catch (Exception ex)
            {
                Log.Error("boost.downloads", ex);
                StorageUi.SetStatus(_status, "Could not move: " + ex.Message, true);
            }
            finally
            {
                _busy = false;
                UpdateTotals();
            }
        }
    }
}
