/*
 * Shows the running processes as a live list, either grouped by app or one row per process ID,
 * with search, sort and end actions. A 3-second timer, started on Loaded and stopped on Unloaded,
 * calls RefreshAsync. RefreshAsync reads a ProcessManager snapshot on a worker thread and merges
 * it into _all by ProcRow.KeyOf. ApplyView then filters and sorts _all into _items, the collection
 * the list shows, moving existing rows instead of recreating them. The end actions confirm first,
 * run the work off the UI thread, drop the row and refresh.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Belrivel.Core;

namespace Belrivel.Boost;

// Lists the apps running on this PC, Windows Task Manager style: app name, CPU,
// memory and I/O, with an End task button.
internal sealed class ProcessesView : UserControl
{
    /// <summary>
    /// _items is the filtered, sorted subset of _all, and it is the only collection the list
    /// displays.
    /// </summary>
    private readonly ObservableCollection<ProcRow> _items = new();
    /// <summary>
    /// Every row from the last snapshot, keyed by ProcRow.KeyOf and ignoring case.
    /// </summary>
    private readonly Dictionary<string, ProcRow> _all = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly TextBox _search = Ui.TextBox("");
    private readonly TextBlock _summary = Ui.Text("Reading running apps…", "Belrivel.Muted");
    private readonly TextBlock _status = Ui.Text("", "Belrivel.Muted");

    /// <summary>
    /// Read once here; the View combo changes it and tries to save it.
    /// </summary>
    private bool _perProcess = Settings.Get("boost.proc.per_pid", false);
    /// <summary>
    /// Index of the Sort combo: 0 memory, 1 CPU, 2 name, 3 I/O. ApplyView treats any other value as
    /// memory.
    /// </summary>
    private int _sort;
    /// <summary>
    /// True while RefreshAsync runs, so timer ticks and overlapping calls return at once.
    /// </summary>
    private bool _busy;

    // Gives a control an accessible name and a full-size hit target.
    private static T Target<T>(T e, string name) where T : FrameworkElement
    {
        e.MinHeight = 44; AutomationProperties.SetName(e, name); return e;
    }

    public ProcessesView()
    {
        var root = new StackPanel();

        // Search and filter
        var search = Ui.Columns("auto", "*", "auto", "auto", "auto");
        search.Children.Add(Ui.At(Ui.Margin(Ui.Icon("\uE721", 15, "Belrivel.TextMuted"),
            0, 0, 8, 0), 0));
        _search.ToolTip = "Search by name";
        _search.VerticalAlignment = VerticalAlignment.Center;
        // Each keystroke refilters the rows already in _all without taking a new snapshot.
        _search.TextChanged += (_, _) => ApplyView();
        search.Children.Add(Ui.At(_search, 1));

        var sort = Ui.Combo(["Sort: Memory", "Sort: CPU", "Sort: Name", "Sort: I/O"], 0,
            i => { _sort = i; ApplyView(); });
        sort.Margin = new Thickness(10, 0, 0, 0);
        search.Children.Add(Ui.At(sort, 2));

        // Grouped keys and per-process keys differ, so both collections are cleared rather than
        // mixing the two kinds of row. A failed settings write is ignored and the switch still
        // applies.
        var view = Ui.Combo(["View: Apps", "View: Each process"], _perProcess ? 1 : 0, i =>
        {
            _perProcess = i == 1;
            try { Settings.Set("boost.proc.per_pid", _perProcess); } catch { /* reverts on restart */ }
            _all.Clear();
            _items.Clear();
            // If a refresh is already running, this call returns immediately. The running one then
            // drops its snapshot at the view check, so the list stays empty until the next tick.
            _ = RefreshAsync();
        });
        Target(view, "Show apps grouped, or each process with its ID");
        view.Margin = new Thickness(10, 0, 0, 0);
        view.ToolTip = "Each process: one row per process ID, with End and End process tree";
        search.Children.Add(Ui.At(view, 3));

        var refresh = Ui.Small("Refresh", "Belrivel.SecondaryButton", RefreshAsync);
        refresh.Margin = new Thickness(10, 0, 0, 0);
        search.Children.Add(Ui.At(refresh, 4));

        var inner = Ui.Stack(
            search,
            Ui.Margin(Ui.Row(_summary, Ui.Link("Running slow? Try PC Boost",
                () => Navigator.Go("boost")), 10), 0, 10, 0, 0),
            _status);
        _status.TextWrapping = TextWrapping.Wrap;
        _status.Visibility = Visibility.Collapsed;
        root.Children.Add(Ui.Card(inner));

        // Column headings, then the list
        var head = Ui.Columns("*", "70", "90", "90", "200");
        head.Children.Add(Ui.At(Ui.Text("App", "Belrivel.Muted"), 0));
        var cpuHead = Ui.Text("CPU", "Belrivel.Muted"); cpuHead.TextAlignment = TextAlignment.Center;
        head.Children.Add(Ui.At(cpuHead, 1));
        var memHead = Ui.Text("Memory", "Belrivel.Muted"); memHead.TextAlignment = TextAlignment.Center;
        head.Children.Add(Ui.At(memHead, 2));
        var ioHead = Ui.Text("I/O", "Belrivel.Muted"); ioHead.TextAlignment = TextAlignment.Center;
        head.Children.Add(Ui.At(ioHead, 3));
        ioHead.ToolTip = "Data the app reads and writes per second: files, network and devices";
        head.Margin = new Thickness(0, 0, 0, 4);

        // Each item is a ProcRow. BuildRow binds its text to the row, so value changes need no
        // rebuilt UI.
        var list = Ui.VirtualList(_items, o => BuildRow((ProcRow)o), height: 460);
        root.Children.Add(Ui.Card(Ui.Stack(head, Ui.Divider(0), list)));
        Content = root;

        // The tick skips while a refresh runs; RefreshAsync checks _busy as well.
        _timer.Tick += async (_, _) => { if (!_busy) await RefreshAsync(); };
        // The first refresh runs right on load instead of waiting for the first 3-second tick.
        Loaded += async (_, _) => { _timer.Start(); await RefreshAsync(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    private FrameworkElement BuildRow(ProcRow vm)
    {
        var g = Ui.Columns("*", "70", "90", "90", "200");

        var title = Bound(Ui.Line("", "Belrivel.Body"), vm, nameof(vm.Title));
        title.FontWeight = FontWeights.SemiBold;
        var sub = Bound(Ui.Line("", "Belrivel.Muted"), vm, nameof(vm.Sub));
        sub.FontSize = 11.5;
        g.Children.Add(Ui.At(Ui.Stack(title, sub), 0));

        var cpu = Bound(Ui.Text("", "Belrivel.Body"), vm, nameof(vm.Cpu));
        cpu.TextAlignment = TextAlignment.Center;
        cpu.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(Ui.At(cpu, 1));

        var mem = Bound(Ui.Text("", "Belrivel.Body"), vm, nameof(vm.Mem));
        mem.TextAlignment = TextAlignment.Center;
        mem.VerticalAlignment = VerticalAlignment.Center;
        mem.SetBinding(ToolTipProperty, new Binding(nameof(vm.MemTip)) { Source = vm });
        g.Children.Add(Ui.At(mem, 2));

        var io = Bound(Ui.Text("", "Belrivel.Body"), vm, nameof(vm.Io));
        io.TextAlignment = TextAlignment.Center;
        io.VerticalAlignment = VerticalAlignment.Center;
        io.ToolTip = "Read and written per second: files, network and devices";
        g.Children.Add(Ui.At(io, 3));

        FrameworkElement action;
        // Explorer is checked before CanEnd, so it gets Restart Explorer instead of End in both
        // views.
        if (vm.Info.Pid > 0 && vm.Name.Equals("explorer", StringComparison.OrdinalIgnoreCase))
        {
            // Its window frame goes with it and comes back when Windows restarts it.
            action = Ui.Small("Restart Explorer", "Belrivel.SecondaryButton", RestartExplorerAsync);
        }
        else if (vm.Info.Pid > 0 && ProcessManager.CanEnd(vm.Name, out _))
        {
            // Exact process, optionally with everything it started
            var group = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // The click handler reads vm.Info.Pid at click time, so it acts on the row's latest
            // snapshot.
            var end = Target(Ui.Small("End", "Belrivel.SecondaryButton", () => EndPidAsync(vm, false)),
                $"End {vm.Name} process {vm.Info.Pid}");
            end.Margin = new Thickness(0);
            group.Children.Add(end);
            // End tree appears only when the snapshot counted child processes.
            if (vm.Info.Children > 0)
            {
                var tree = Target(Ui.Small("End tree", "Belrivel.SecondaryButton", () => EndPidAsync(vm, true)),
                    $"End {vm.Name} process {vm.Info.Pid} and the processes it started");
                tree.Margin = new Thickness(6, 0, 0, 0);
                tree.ToolTip = "Ends this process and every process it started";
                group.Children.Add(tree);
            }
            action = group;
        }
        else if (vm.Name.Equals("explorer", StringComparison.OrdinalIgnoreCase))
        {
            // A grouped Explorer row also gets Restart Explorer rather than End task.
            action = Ui.Small("Restart Explorer", "Belrivel.SecondaryButton", RestartExplorerAsync);
        }
        else if (!ProcessManager.CanEnd(vm.Name, out var why))
        {
            // Rows that ProcessManager refuses to end show "Windows", with the refusal reason as
            // the tooltip. Per-process rows refused by CanEnd land here too.
            var note = Ui.Text("Windows", "Belrivel.Muted");
            note.ToolTip = why;
            action = note;
        }
        else
        {
            // Grouped rows end every process in the group through EndAsync.
            action = Ui.Small("End task", "Belrivel.SecondaryButton", () => EndAsync(vm));
        }
        action.HorizontalAlignment = HorizontalAlignment.Right;
        action.VerticalAlignment = VerticalAlignment.Center;
        action.Margin = new Thickness(10, 0, 0, 0);
        g.Children.Add(Ui.At(action, 4));

        var border = new Border
        {
            Child = g,
            Padding = new Thickness(0, 6, 0, 6),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Border");
        return border;
    }

    private static TextBlock Bound(TextBlock t, ProcRow vm, string prop)
    {
        // Bound to the row, so the text updates live.
        t.SetBinding(TextBlock.TextProperty, new Binding(prop) { Source = vm, Mode = BindingMode.OneWay });
        // A tooltip with the same text is bound only when the TextBlock trims, so cut-off text can
        // still be read in full.
        if (t.TextTrimming != TextTrimming.None)
            t.SetBinding(ToolTipProperty, new Binding(prop) { Source = vm, Mode = BindingMode.OneWay });
        return t;
    }

    private async Task RefreshAsync()
    {
        if (_busy) return;
        // The finally block clears _busy on every exit, including the early return and errors.
        _busy = true;
        try
        {
            IReadOnlyList<ProcInfo> fresh;
            try
            {
                // The mode is captured before the read, because a view switch during the read
                // would merge the snapshot under the wrong kind of key.
                bool perProcess = _perProcess;
                fresh = await Task.Run(() => ProcessManager.Snapshot(perProcess));
                if (perProcess != _perProcess) return;   // the view switched while reading
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in fresh)
                {
                    var key = ProcRow.KeyOf(p);
                    keys.Add(key);
                    // Known keys update their existing row in place, and unseen keys get a new
                    // row.
                    if (_all.TryGetValue(key, out var row)) row.Update(p);
                    else _all[key] = new ProcRow(p);
                }
                // Keys absent from this snapshot are dropped. ToList copies them first, because
                // the dictionary cannot change while it is being enumerated.
                foreach (var gone in _all.Keys.Where(k => !keys.Contains(k)).ToList()) _all.Remove(gone);
                ApplyView();
            }
            catch (Exception e)
            {
                Log.Error("boost.proc.view", e);
                // A failed read leaves the previous rows on screen and shows the error line.
                ShowStatus("Could not read the running apps.", danger: true);
            }
        }
        finally { _busy = false; }
    }

    private void ApplyView()
    {
        var query = _search.Text.Trim();

        IEnumerable<ProcRow> q = _all.Values;
        // An empty query shows every row. Name and title match as substrings, but a PID must match
        // exactly, so "123" does not match PID 1234.
        if (query.Length > 0)
            q = q.Where(r => r.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                          || r.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                          || (r.Info.Pid > 0 && r.Info.Pid.ToString() == query));

        // CPU and I/O ties fall back to memory, largest first.
        q = _sort switch
        {
            1 => q.OrderByDescending(r => r.Info.CpuPercent).ThenByDescending(r => r.Info.WorkingSet),
            2 => q.OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase),
            3 => q.OrderByDescending(r => r.Info.IoPerSec).ThenByDescending(r => r.Info.WorkingSet),
            _ => q.OrderByDescending(r => r.Info.WorkingSet),
        };

        // Reorder, insert and remove only what changed.
        var ordered = q.ToList();
        var keep = new HashSet<ProcRow>(ordered);
        // Unwanted rows are removed back to front so indexes stay valid. The second loop walks the
        // target order, leaving a row already in place, moving one found elsewhere and inserting a
        // new one. Example: [A,B,C] becomes [C,A] by removing B to get [A,C]; at index 0, C moves
        // from 1 to give [C,A]; at index 1, A is already in place.
        for (int i = _items.Count - 1; i >= 0; i--)
            if (!keep.Contains(_items[i])) _items.RemoveAt(i);
        for (int i = 0; i < ordered.Count; i++)
        {
            if (i < _items.Count && ReferenceEquals(_items[i], ordered[i])) continue;
            int from = _items.IndexOf(ordered[i]);
            if (from >= 0) _items.Move(from, i);
            else _items.Insert(i, ordered[i]);
        }

        // Totals cover all of _all, not just the shown rows. Summed CPU is capped at 100 for
        // display, so 130.4 shows as "CPU 100%".
        long totalMem = _all.Values.Sum(r => r.Info.WorkingSet);
        double totalCpu = _all.Values.Sum(r => r.Info.CpuPercent);
        string noun = _perProcess ? "process" : "app", nouns = _perProcess ? "processes" : "apps";
        _summary.Text = (query.Length > 0
                ? $"{ordered.Count} of {Fmt.Plural(_all.Count, noun, nouns)} shown"
                : Fmt.Plural(_all.Count, noun, nouns) + " running")
            + $" · {Fmt.Bytes(totalMem)} in memory · CPU {Math.Min(100, totalCpu):0}%";
    }

    private void ShowStatus(string text, bool danger)
    {
        _status.Text = text;
        _status.SetResourceReference(ForegroundProperty, danger ? "Belrivel.Danger" : "Belrivel.TextMuted");
        _status.Margin = new Thickness(0, 6, 0, 0);
        // Empty text hides the status line entirely.
        _status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task EndAsync(ProcRow vm)
    {
        // Count and Pids are read before the dialog, so the processes ended are the ones from the
        // snapshot the warning describes.
        int copies = vm.Info.Count;
        int[] pids = vm.Info.Pids.ToArray();
        string warning = $"End {vm.Title} ({vm.Name}.exe"
            + (copies > 1 ? $", {copies} processes" : "") + ")?\n\nUnsaved work in this app will be lost.";
        if (copies > 1)
            warning += $"\n\nAll {copies} running copies of {vm.Name}.exe end, including ones working "
                     + "in the background (for example scripts or console jobs started by other programs).";
        if (!Ui.Confirm(this, "End task", warning)) return;
        ShowStatus($"Ending {vm.Title}…", danger: false);
        // On success the row is removed at once, without waiting for the refresh.
        var (ok, message) = await Task.Run(() => ProcessManager.EndTask(vm.Name, pids));
        ShowStatus(message, danger: !ok);
        if (ok)
        {
            _all.Remove(vm.Key);
            _items.Remove(vm);
        }
        // A refresh is attempted either way, so the list shows what actually ended.
        await RefreshAsync();
    }

    private async Task EndPidAsync(ProcRow vm, bool tree)
    {
        // The PID is read once and used for both the warning and the end call.
        int pid = vm.Info.Pid;
        string warning = tree
            ? $"End {vm.Title} ({vm.Name}.exe, PID {pid}) and every process it started?\n\n"
              + "Unsaved work in these apps will be lost. Windows processes in the tree are kept running."
            : $"End {vm.Title} ({vm.Name}.exe, PID {pid})?\n\nUnsaved work in it will be lost. "
              + $"Other copies of {vm.Name}.exe keep running.";
        if (!Ui.Confirm(this, tree ? "End process tree" : "End process", warning)) return;
        ShowStatus($"Ending {vm.Title}…", danger: false);
        // The flag picks between ending the whole tree and ending just this PID; the returned
        // message becomes the status text.
        var (ok, message) = await Task.Run(() => tree
            ? ProcessManager.EndProcessTree(pid)
            : ProcessManager.EndProcessById(pid));
        ShowStatus(message, danger: !ok);
        if (ok)
        {
            _all.Remove(vm.Key);
            _items.Remove(vm);
        }
        await RefreshAsync();
    }

    private async Task RestartExplorerAsync()
    {
        if (!Ui.Confirm(this, "Restart Explorer",
            "Restart Windows Explorer?\n\nThe taskbar, desktop and open folder windows close and "
            + "come back in a few seconds. Your apps keep running."))
            return;
        ShowStatus("Restarting Explorer…", danger: false);
        await Toolbox.RestartExplorerAsync();
        ShowStatus("Explorer was restarted.", danger: false);
        // Refreshes so the list reflects the restarted process.
        await RefreshAsync();
    }
}
