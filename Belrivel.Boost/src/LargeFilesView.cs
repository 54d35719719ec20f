/*
 * Lets the user search their own folders or one whole fixed drive for files over a chosen size,
 * then filter, sort, open, recycle or exclude the results. ScanAsync fills _all with the found
 * files. ApplySort then builds the visible _items from _all, using the type filter and the sort
 * key. Excluded folders in _excluded are loaded once and saved on each change. They are applied
 * twice: before a scan, as removed roots and extra skip folders, and after it, as a filter on what
 * came back. Only one scan can run at a time, and _cts marks one in progress.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Belrivel.Boost;

/// <summary>Search a folder or drive for the biggest files on the PC.</summary>
internal sealed class LargeFilesView : UserControl
{
    /// <summary>
    /// Cap passed to the finder; when the result count reaches it, the status says only this many
    /// of the largest are shown.
    /// </summary>
    private const int MaxResults = 2000;

    /// <summary>
    /// Thresholds in binary megabytes. The saved setting stores Mb, not the index, so the choice
    /// survives reordering of this table.
    /// </summary>
    private static readonly (string Label, long Mb)[] Sizes =
    {
        ("50 MB", 50L), ("100 MB", 100L), ("500 MB", 500L), ("1 GB", 1024L),
    };

    /// <summary>
    /// Index into _scopes: 0 means the user's folders, and any i above 0 means _drives[i - 1],
    /// because both lists grow together in the constructor.
    /// </summary>
    private int _scope;
    private int _size;
    private int _type;
    /// <summary>
    /// Non-null only while a scan runs. ScanAsync uses it as a re-entrancy guard, and the Cancel
    /// button signals through it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly Button _scanBtn;
    private readonly Button _cancelBtn;
    private readonly StackPanel _progress;
    private readonly StackPanel _excludeList;
    private readonly TextBlock _step;
    private readonly TextBlock _status;
    private readonly TextBlock _summary;
    private readonly WrapPanel _sortBar;
    private readonly Border _listCard;
    private readonly ObservableCollection<LargeFile> _items = new();
    private readonly List<string> _scopes = new() { "Your folders" };
    private readonly List<string> _drives = new();
    private string _sort = "size";
    /// <summary>
    /// The user's exclusions, loaded and de-duplicated once per view. Each change is written back
    /// through LargeFileExclusions.Save.
    /// </summary>
    private readonly List<string> _excluded = LargeFileExclusions.Load();
    /// <summary>
    /// Every file from the last scan that passed the exclusions, before the type filter; _items is
    /// always rebuilt from this.
    /// </summary>
    private List<LargeFile> _all = new();

    /// <summary>
    /// Gives a control a 44-pixel minimum height and an accessible name, then returns it so it can
    /// be used inline.
    /// </summary>
    private static T Target<T>(T e, string name) where T : FrameworkElement
    {
        e.MinHeight = 44;
        System.Windows.Automation.AutomationProperties.SetName(e, name);
        return e;
    }

    public LargeFilesView()
    {
        try
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Only fixed, ready drives are offered, so removable or not-ready drives never
                // appear as a scope.
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    _drives.Add(drive.RootDirectory.FullName);
                    _scopes.Add("Whole drive " + drive.Name.TrimEnd('\\'));
                }
            }
        }
        catch (Exception ex)
        {
            Core.Log.Error("boost.large",ex);
        }

        // FindIndex gives -1 when the saved value matches no entry, and Max turns that into the
        // first entry. For example, a saved 100 selects "100 MB" (index 1), but a saved 200 falls
        // back to "50 MB".
        long savedMb = Core.Settings.Get("boost.large.min",100L);
        _size = Math.Max(0,Array.FindIndex(Sizes,s => s.Mb == savedMb));

        ComboBox scope = Ui.Combo(_scopes,0,i => { _scope = i; });
        scope.MinWidth = 160;
        ComboBox size = Ui.Combo(Sizes.Select(s => "Bigger than " + s.Label),_size,i =>
        {
            _size = i;
            try { Core.Settings.Set("boost.large.min",Sizes[i].Mb); }
            catch { }
        });
        size.MinWidth = 150;
        // The returned task is discarded; ScanAsync catches its own errors and reports them in
        // _status.
        _scanBtn = Ui.Primary("Find large files",() => { _ = ScanAsync(); });
        _cancelBtn = Ui.Secondary("Cancel",() => { _cts?.Cancel(); });
        _cancelBtn.Visibility = Visibility.Collapsed;
        WrapPanel controls = Ui.Wrap(
            Ui.Margin(scope,0,0,8,6),
            Ui.Margin(size,0,0,8,6),
            Ui.Margin(_scanBtn,0,0,8,6),
            Ui.Margin(_cancelBtn,0,0,8,6));

        var block = StorageUi.ProgressBlock();
        _progress = block.Item1;
        _step = block.Item3;
        _status = StorageUi.Status("");
        _status.Visibility = Visibility.Collapsed;
        _status.Margin = new Thickness(0,6,0,0);

        _excludeList = new StackPanel();
        Button exclude = Target(Ui.Secondary("Exclude a folder…",PickExclusion),
            "Exclude a folder from large file results");
        exclude.HorizontalAlignment = HorizontalAlignment.Left;
        StackPanel exclusions = Ui.Margin(
            Ui.Stack(Ui.SectionLabel("Excluded folders"),_excludeList,exclude),0,12,0,0);
        RenderExclusions();

        StackPanel search = Ui.Stack(
            Ui.Text("Find large files","Belrivel.CardTitle"),
            Ui.Margin(Ui.Text("Big files you may no longer need. Your folders are checked by default; " +
                "a whole-drive scan skips Windows and program folders.","Belrivel.Muted"),0,2,0,10),
            controls,
            _progress,
            _status,
            exclusions);

        string savedType = Core.Settings.Get<string>("boost.large.type","All types");
        // Same fallback as the size: an unknown saved group name gives IndexOf -1, which clamps to
        // the first group.
        _type = Math.Max(0,Array.IndexOf(LargeFileTypes.Groups,savedType));
        ComboBox type = Target(Ui.Combo(LargeFileTypes.Groups,_type,i =>
        {
            _type = i;
            try { Core.Settings.Set("boost.large.type",LargeFileTypes.Groups[i]); }
            catch { }
            // Changing the type only re-filters the results already held in _all; it does not
            // start a new search.
            ApplySort();
        }),"Show file type");
        type.MinWidth = 150;
        WrapPanel filter = Ui.Wrap(
            Ui.Margin(Ui.Text("Show","Belrivel.Muted"),0,12,8,6),
            Ui.Margin(type,0,0,8,6));
        filter.Margin = new Thickness(0,8,0,0);

        _summary = Ui.Text("","Belrivel.CardTitle");
        _sortBar = new WrapPanel { Margin = new Thickness(0,4,0,4) };
        ListBox list = Ui.VirtualList(_items,o => BuildRow((LargeFile)o),460);
        _listCard = Ui.Card(Ui.Stack(_summary,filter,_sortBar,list));
        _listCard.Visibility = Visibility.Collapsed;

        Content = Ui.Stack(Ui.Card(search),_listCard);
    }

    private void RenderExclusions()
    {
        // Rebuilt from scratch after each add or remove, so the rows always match _excluded.
        _excludeList.Children.Clear();
        if (_excluded.Count == 0)
        {
            _excludeList.Children.Add(
                Ui.Margin(Ui.Text("None. Folders you exclude are skipped in every search.","Belrivel.Muted"),
                    0,2,0,6));
            return;
        }

        foreach (string folder in _excluded)
        {
            string f = folder;
            Button remove = Target(Ui.Small("Remove","Belrivel.SecondaryButton",
                () => RemoveExclusion(f)),"Stop excluding " + f);
            remove.Margin = new Thickness(0);
            _excludeList.Children.Add(Ui.Margin(Ui.Row(Ui.Line(f,"Belrivel.Body"),remove,10),0,2,0,6));
        }
    }

    private void PickExclusion()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder to leave out of Large files",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            AddExclusion(dialog.FolderName);
        }
    }

    /// <summary>Add a folder to the exclusion list and drop its files from what is shown.</summary>
    private void AddExclusion(string? folder)
    {
        string? path = LargeFileExclusions.Normalize(folder);
        if (path is null) { return; }

        // Covers both an exact match and a folder inside one already excluded, since IsExcluded
        // also matches by prefix.
        if (LargeFileExclusions.IsExcluded(path,_excluded))
        {
            StorageUi.SetStatus(_status,$"\"{Fmt.ShortPath(path,60)}\" is already excluded.",false);
            return;
        }

        // Folders already excluded inside the new one are covered by it now.
        _excluded.RemoveAll(e => LargeFileExclusions.IsExcluded(e,new[] { path }));
        // For example, if D:\Media\Old is excluded and D:\Media is added, the line above drops
        // D:\Media\Old and only D:\Media remains.
        _excluded.Add(path);
        _excluded.Sort(StringComparer.OrdinalIgnoreCase);
        LargeFileExclusions.Save(_excluded);

        // Hides matching files from the current results at once, so no rescan is needed; the count
        // is reported in the status.
        int hidden = _all.RemoveAll(f => LargeFileExclusions.IsExcluded(f.Path,new[] { path }));

        RenderExclusions();
        if (_all.Count > 0 || hidden > 0) { ApplySort(); }

        StorageUi.SetStatus(_status,
            $"\"{Fmt.ShortPath(path,60)}\" is left out of Large files" +
            (hidden > 0 ? $" ({Fmt.Plural(hidden,"file")} hidden)." : ".") +
            " Remove it under Excluded folders to include it again.",
            false);
    }

    private void RemoveExclusion(string folder)
    {
        // Only edits the saved list. Files under this folder come back only with the next search,
        // as the status text says.
        _excluded.RemoveAll(e => e.Equals(folder,StringComparison.OrdinalIgnoreCase));
        LargeFileExclusions.Save(_excluded);
        RenderExclusions();
        StorageUi.SetStatus(_status,
            $"\"{Fmt.ShortPath(folder,60)}\" is included again" +
            (_all.Count > 0 ? " from the next search." : "."),
            false);
    }

    private async Task ScanAsync()
    {
        // A second click while a scan is still running does nothing.
        if (_cts is not null) { return; }
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;

        _scanBtn.IsEnabled = false;
        _cancelBtn.Visibility = Visibility.Visible;
        _progress.Visibility = Visibility.Visible;
        _step.Text = "Starting…";
        StorageUi.SetStatus(_status,"",false);

        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            IReadOnlyList<string> roots;
            IReadOnlyList<string>? skip = null;
            // Only a whole-drive scan gets the finder's built-in skip folders; the user's own
            // folders are searched without them.
            if (_scope == 0)
            {
                roots = UserFolders.Default();
            }
            else
            {
                roots = new[] { _drives[_scope - 1] };
                skip = LargeFileFinder.DriveSkipDirs();
            }

            // Folders the user has decided to keep out of the results, on top of
            // the always-skipped Windows internals.
            var excluded = _excluded.ToList();
            if (excluded.Count > 0)
            {
                // Roots are trimmed before matching, so a drive root such as D:\ becomes D:, which
                // still equals an excluded D:\ after IsExcluded trims that too.
                roots = roots.Where(r => !LargeFileExclusions.IsExcluded(r.TrimEnd('\\'),excluded)).ToList();
                skip = (skip ?? Array.Empty<string>()).Concat(excluded).ToList();
            }
            // Converts the chosen threshold to bytes. For example, 1 GB is 1024 × 1024 × 1024 =
            // 1,073,741,824 bytes.
            long minBytes = Sizes[_size].Mb * 1024L * 1024;
            // Progress<T> created here on the UI thread posts its callbacks back to it, so _step
            // can be set directly.
            var progress = new Progress<string>(s => _step.Text = s);
            List<LargeFile> found = await LargeFileFinder.FindAsync(roots,minBytes,
                MaxResults,progress,token,skip);
            if (excluded.Count > 0)
            {
                // A second pass that drops any file still under an excluded folder after the
                // search.
                found.RemoveAll(f => LargeFileExclusions.IsExcluded(f.Path,excluded));
            }
            _all = found;
            ApplySort();
            _listCard.Visibility = Visibility.Visible;
            StorageUi.SetStatus(_status,
                _all.Count == 0
                    ? $"No files bigger than {Sizes[_size].Label} found. " +
                      $"Checked in {Fmt.Duration(clock.Elapsed)}."
                    : $"Checked in {Fmt.Duration(clock.Elapsed)}." +
                      (found.Count >= MaxResults
                          ? $" Showing the {MaxResults:N0} largest."
                          : ""),
                false);
            // Shown first, then hidden again when nothing was found, so an empty result leaves
            // only the status line.
            if (_all.Count == 0) { _listCard.Visibility = Visibility.Collapsed; }
        }
        catch (OperationCanceledException)
        {
            StorageUi.SetStatus(_status,"Search cancelled.",false);
        }
        catch (Exception ex)
        {
            Core.Log.Error("boost.large",ex);
            StorageUi.SetStatus(_status,"The search could not finish: " + ex.Message,true);
        }
        finally
        {
            // Clearing _cts here, on every exit path, is what lets the next scan start.
            _cts.Dispose();
            _cts = null;
            _scanBtn.IsEnabled = true;
            _cancelBtn.Visibility = Visibility.Collapsed;
            _progress.Visibility = Visibility.Collapsed;
        }
    }

    private void ApplySort()
    {
        string group = TypeGroup;
        // The type filter runs first, so the sort and the list only ever see the chosen group.
        IEnumerable<LargeFile> filtered = _all.Where(f => LargeFileTypes.Matches(f.Path,group));
        // Any key other than "date" or "type" sorts by size, largest first. Within one type, files
        // are sorted by size, largest first.
        IOrderedEnumerable<LargeFile> ordered = _sort switch
        {
            "date" => filtered.OrderByDescending(f => f.Modified),
            "type" => filtered.OrderBy(f => f.Type,StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(f => f.Size),
            _ => filtered.OrderByDescending(f => f.Size),
        };
        _items.Clear();
        foreach (LargeFile file in ordered) { _items.Add(file); }
        // The pills are rebuilt so the highlighted one follows _sort.
        RenderSortBar();
        UpdateSummary();
    }

    private string TypeGroup => LargeFileTypes.Groups[_type];

    private void RenderSortBar()
    {
        _sortBar.Children.Clear();
        _sortBar.Children.Add(Ui.Margin(Ui.Text("Sort by","Belrivel.Muted"),0,4,8,6));
        foreach ((string id,string label) in new[]
        {
            ("size","Size"), ("date","Date"), ("type","Type"),
        })
        {
            string sid = id;
            _sortBar.Children.Add(StorageUi.Pill(label,_sort == id,
                () => { _sort = sid; ApplySort(); }));
        }
    }

    private void UpdateSummary()
    {
        // The total always counts every file in _all, so with a filter the line reads, for
        // example, "12 of 40 files · 3.1 GB in video", with the size taken from the shown files
        // only.
        long total = _all.Sum(f => f.Size);
        if (TypeGroup == "All types")
        {
            _summary.Text = $"{Fmt.Plural(_all.Count,"file")} · {Fmt.Bytes(total)}";
        }
        else
        {
            long shown = _items.Sum(f => f.Size);
            _summary.Text = $"{_items.Count:N0} of {Fmt.Plural(_all.Count,"file")} · " +
                $"{Fmt.Bytes(shown)} " +
                (TypeGroup == "Other" ? "in other types" : $"in {TypeGroup.ToLowerInvariant()}");
        }
        if (_all.Count == 0) { _listCard.Visibility = Visibility.Collapsed; }
    }

    private FrameworkElement BuildRow(LargeFile f)
    {
        // Four columns: name and folder take the spare width, then size, date and the action
        // buttons.
        var grid = Ui.Columns(new[] { "*", "80", "100", "auto" });
        grid.Margin = new Thickness(0, 6, 0, 6);

        var name = Ui.Stack(
            Ui.Line(f.Name,"Belrivel.Body"),
            Ui.Line($"{f.Type} · {Fmt.ShortPath(f.Folder,60)}","Belrivel.Muted"));
        ((TextBlock)name.Children[1]).ToolTip = f.Path;
        grid.Children.Add(name);

        var size = Ui.Text(Fmt.Bytes(f.Size),"Belrivel.CardTitle");
        size.VerticalAlignment = VerticalAlignment.Center;
        size.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(Ui.At(size,1));

        var date = Ui.Text(f.Modified.ToString("d MMM yyyy"),"Belrivel.Muted");
        date.VerticalAlignment = VerticalAlignment.Center;
        date.HorizontalAlignment = HorizontalAlignment.Right;
        date.ToolTip = "Last changed " + Fmt.Ago(f.Modified);
        grid.Children.Add(Ui.At(date,2));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        actions.Children.Add(Ui.Small("Open location","Belrivel.SecondaryButton",
            () => Ui.OpenLocation(f.Path)));
        Button exclude = Ui.Small("Exclude folder","Belrivel.SecondaryButton",
            () => AddExclusion(f.Folder));
        exclude.ToolTip = $"Leave {f.Folder} out of Large files";
        System.Windows.Automation.AutomationProperties.SetName(exclude,
            "Exclude folder " + f.Folder);
        actions.Children.Add(exclude);
        Button del = Ui.Small("Delete","Belrivel.DangerButton",()=>DeleteAsync(f));
        del.Margin = new Thickness(0);
        actions.Children.Add(del);
        grid.Children.Add(Ui.At(actions,3));

        return Ui.Stack(grid,Ui.Divider(0));
    }

    private async Task DeleteAsync(LargeFile f)
    {
        if (!Ui.Confirm(this,"Delete file",
            $"Move \"{f.Name}\" ({Fmt.Bytes(f.Size)}) to the Recycle Bin?\n\n" +
            "You can restore it from the Recycle Bin until you empty it."))
        {
            return;
        }

        // The window handle is read here on the UI thread, before the recycle runs on a worker
        // thread.
        nint owner = Ui.OwnerHandle(this);
        FileOps.Outcome outcome;
        try
        {
            outcome = await Task.Run(() => FileOps.Recycle(f.Path,owner));
        }
        catch (Exception ex)
        {
            Core.Log.Error("boost.large",ex);
            // A thrown error is turned into a failed outcome, so it is reported the same way as a
            // refused delete.
            outcome = new FileOps.Outcome(false,ex.Message);
        }

        if (outcome.Ok)
        {
            // The row is removed from both collections directly, without re-sorting, and
            // UpdateSummary then refreshes the totals.
            _items.Remove(f);
            _all.Remove(f);
            UpdateSummary();
            StorageUi.SetStatus(_status,"Moved \"" + f.Name + "\" to the Recycle Bin.",false);
            Core.ProtectionHub.RequestRefresh();
        }
        else
        {
            StorageUi.SetStatus(_status,
                "Could not delete \"" + f.Name + "\": " + outcome.Message,true);
        }
    }
}
