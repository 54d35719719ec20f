/*
 * Lists scheduled tasks and auto-start services in two virtualized lists, read through
 * StartupTasks when the control first loads or when Refresh is pressed, and cancels that read on
 * unload. LoadAsync keeps the full results in _allTasks and _allServices. ApplyView filters and
 * sorts them into the observable collections the lists show, then rewrites the summary, titles and
 * notes. Toggling "Show Windows items too" reruns only ApplyView on the stored lists, without
 * reading again. Task rows whose CanToggle is true get an Enable/Disable button that confirms,
 * calls StartupTasks.SetEnabledAsync and redraws the row in place; service rows are display-only.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>Scheduled tasks and services that start with Windows.</summary>
internal sealed class StartupTasksView : UserControl
{
    public StartupTasksView()
    {
        _status.TextWrapping = TextWrapping.Wrap;
        // Stays hidden until ShowStatus receives non-empty text.
        _status.Visibility = Visibility.Collapsed;
        foreach (var note in new[] { _tasksNote, _servicesNote })
        {
            note.TextWrapping = TextWrapping.Wrap;
            note.FontSize = 12;
        }

        var explain = Ui.Text("Programs can also start through scheduled tasks and services. Most of these belong to Windows and your drivers. " +
            "You can turn off a sign-in task from another company here; Windows tasks and all services are shown for information only.",
            "Belrivel.Muted");
        explain.TextWrapping = TextWrapping.Wrap;

        // The checkbox only stores the flag and refilters the lists already read, so switching it
        // back and forth never starts a new read.
        var showSystem = Target(Ui.Check("Show Windows items too", false, v => { _showSystem = v; ApplyView(); }, "Belrivel.Body"), "Show Windows items too");
        var tools = Ui.Wrap(
            Ui.Margin(Target(Ui.Small("Open Task Scheduler", "Belrivel.SecondaryButton", () => Ui.Open("taskschd.msc")), "Open Task Scheduler"), 0, 0, 8, 6),
            Ui.Margin(Target(Ui.Small("Open Services", "Belrivel.SecondaryButton", () => Ui.Open("services.msc")), "Open Services"), 0, 0, 8, 6),
            Ui.Margin(Target(Ui.Small("Refresh", "Belrivel.SecondaryButton", () => LoadAsync()), "Refresh tasks and services"), 0, 0, 0, 6));

        var head = Ui.Stack(_summary, Ui.Margin(explain, 0, 4, 0, 6), showSystem, Ui.Margin(tools, 0, 6, 0, 0), _status);

        var taskList = Ui.VirtualList(_tasks, o => TaskRow((LogonTask)o), height: 380);
        var serviceList = Ui.VirtualList(_services, o => ServiceRow((AutoService)o), height: 380);

        Content = Ui.Stack(
            Ui.Card(head),
            Ui.Card(Ui.Stack(_tasksTitle, Ui.Margin(_tasksNote, 0, 2, 0, 6), taskList)),
            Ui.Card(Ui.Stack(_servicesTitle, Ui.Margin(_servicesNote, 0, 2, 0, 6), serviceList)));

        // _loaded is set only by a read that was not cancelled, so a read cut short by Unloaded is
        // retried the next time the control loads.
        Loaded += async (_, _) => { if (!_loaded) await LoadAsync(); };
        // Cancelling makes an in-flight LoadAsync drop its results at the IsCancellationRequested
        // check instead of filling a view that is no longer shown.
        Unloaded += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Applies a 44-unit minimum height and an automation name, and returns the same element so
    /// calls can be nested inline.
    /// </summary>
    private static T Target<T>(T e, string name) where T : FrameworkElement
    {
        e.MinHeight = 44;
        AutomationProperties.SetName(e, name);
        return e;
    }

    private readonly ObservableCollection<LogonTask> _tasks = [];
    private readonly ObservableCollection<AutoService> _services = [];
    /// <summary>
    /// Unfiltered results of the last completed read; ApplyView derives everything visible from
    /// these and _showSystem.
    /// </summary>
    private List<LogonTask> _allTasks = [];
    private List<AutoService> _allServices = [];
    private bool _showSystem, _loaded;
    /// <summary>
    /// Number of task folders the read was denied, taken from FoldersDenied; any value above zero
    /// adds the administrator sentence to the tasks note.
    /// </summary>
    private int _denied;
    /// <summary>
    /// Source for the read currently running; each LoadAsync replaces it.
    /// </summary>
    private CancellationTokenSource? _cts;

    private readonly TextBlock _summary = Ui.Text("Reading scheduled tasks and services…", "Belrivel.CardTitle");
    private readonly TextBlock _status = Ui.Text("", "Belrivel.Muted");
    private readonly TextBlock _tasksTitle = Ui.Text("Scheduled tasks", "Belrivel.CardTitle");
    private readonly TextBlock _servicesTitle = Ui.Text("Services", "Belrivel.CardTitle");
    private readonly TextBlock _tasksNote = Ui.Text("", "Belrivel.Muted");
    private readonly TextBlock _servicesNote = Ui.Text("", "Belrivel.Muted");

    private async Task LoadAsync()
    {
        // Cancels any earlier read first, so that pressing Refresh during a load lets only the
        // newest read apply its results.
        _cts?.Cancel();
        // The local copy is the one tested after the awaits, so this call checks its own token
        // even after a later call has replaced _cts.
        var cts = _cts = new();
        _summary.Text = "Reading scheduled tasks and services…";
        try
        {
            // Read both lists together; a failed one simply shows nothing.
            var tasks = StartupTasks.ListTasksAsync(cts.Token);
            var services = StartupTasks.ListServicesAsync(cts.Token);

            TaskList? taskResult = null;
            // The filter lets cancellation fall through to the outer catch, which ignores it; any
            // other failure is logged and leaves that list null, so the other list can still be
            // shown.
            try { taskResult = await tasks; } catch (Exception ex) when (ex is not OperationCanceledException) { Log.Error("boost.tasks.view", ex); }
            IReadOnlyList<AutoService>? serviceResult = null;
            try { serviceResult = await services; } catch (Exception ex) when (ex is not OperationCanceledException) { Log.Error("boost.services.view", ex); }
            // Checked only after both awaits, so a read that was cancelled but still finished does
            // not overwrite newer data.
            if (cts.IsCancellationRequested) return;

            _loaded = true;
            _allTasks = taskResult?.Tasks.ToList() ?? [];
            _denied = taskResult?.FoldersDenied ?? 0;
            _allServices = serviceResult?.ToList() ?? [];
            // Only one message is shown: if both reads fail, only the tasks message appears, and
            // both lists end up empty.
            if (taskResult is null) ShowStatus("Could not read the scheduled tasks.", true);
            else if (serviceResult is null) ShowStatus("Could not read the services.", true);
            ApplyView();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Error("boost.tasks.view", ex);
            ShowStatus("Could not read the scheduled tasks and services.", true);
        }
    }

    private void ApplyView()
    {
        _tasks.Clear();
        // false orders before true, so other companies' tasks come first, then enabled before
        // disabled, then by name ignoring case; e.g. a disabled vendor task precedes any Windows
        // task.
        foreach (var t in _allTasks.Where(t => _showSystem || !t.IsMicrosoft)
                     .OrderBy(t => t.IsMicrosoft).ThenByDescending(t => t.Enabled).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase))
            _tasks.Add(t);

        _services.Clear();
        foreach (var s in _allServices.Where(s => _showSystem || !s.IsMicrosoft)
                     .OrderBy(s => s.IsMicrosoft).ThenBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            _services.Add(s);

        // Counted from the full lists rather than the filtered ones, so the summary and the
        // Windows counts stay the same whichever way the checkbox is set.
        var otherTasks = _allTasks.Count(t => !t.IsMicrosoft);
        var taskSystem = _allTasks.Count - otherTasks;
        var otherServices = _allServices.Count(s => !s.IsMicrosoft);
        var serviceSystem = _allServices.Count - otherServices;

        _summary.Text = $"{Fmt.Plural(otherTasks, "task")} and {Fmt.Plural(otherServices, "service")} from other companies start with Windows";
        _tasksTitle.Text = $"Scheduled tasks at sign-in or start-up ({_tasks.Count})";
        _servicesTitle.Text = $"Services that start automatically ({_services.Count})";
        // The Windows count reads "Includes …" when system items are shown and "… hidden."
        // otherwise, followed by the optional administrator sentence and "Nothing to show." when
        // the filtered list is empty.
        _tasksNote.Text = (_showSystem ? $"Includes {Fmt.Plural(taskSystem, "Windows task")}." : $"{Fmt.Plural(taskSystem, "Windows task")} hidden.")
            + (_denied > 0 ? " Some Windows task folders can only be read by an administrator." : "")
            + (_tasks.Count == 0 ? " Nothing to show." : "");
        _servicesNote.Text = (_showSystem ? $"Includes {Fmt.Plural(serviceSystem, "Windows service")}." : $"{Fmt.Plural(serviceSystem, "Windows service")} hidden.")
            + " Services are not changed here: use Services if you need to."
            + (_services.Count == 0 ? " Nothing to show." : "");
    }

    private void ShowStatus(string text, bool danger)
    {
        _status.Text = text;
        // A resource reference rather than a fixed brush, so the colour follows theme resource
        // changes.
        _status.SetResourceReference(TextBlock.ForegroundProperty, danger ? "Belrivel.Danger" : "Belrivel.TextMuted");
        _status.Margin = new(0, 6, 0, 0);
        // Passing an empty string hides the line; the toggle handler does this before its call, to
        // clear an old message.
        _status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private static Border RowBorder(UIElement content)
    {
        var border = new Border
        {
            Child = content,
            Padding = new(0, 7, 0, 7),
            BorderThickness = new(0, 0, 0, 1),
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Border");
        return border;
    }

    private FrameworkElement TaskRow(LogonTask t)
    {
        var grid = Ui.Columns("*", "auto", "auto");

        var name = Ui.Line(t.Name, "Belrivel.Body");
        name.FontWeight = FontWeights.SemiBold;
        // Blank parts are skipped and a root folder "\\" becomes blank, so a Windows task in the
        // root with When "At sign-in" shows "Windows · At sign-in".
        var detail = Ui.Line(string.Join(" · ", new[] { t.IsMicrosoft ? "Windows" : t.Author, t.When, t.Folder == "\\" ? "" : t.Folder }
            .Where(s => !string.IsNullOrWhiteSpace(s))), "Belrivel.Muted");
        detail.FontSize = 11.5;
        var cmd = Ui.Line(t.Command, "Belrivel.Muted");
        cmd.FontSize = 11;
        grid.Children.Add(Ui.At(Ui.Stack(name, detail, cmd), 0));

        // Refreshed in place after a change.
        var stateHost = new ContentControl { Focusable = false, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };
        // Reads t.Enabled on every call, so calling it after SetEnabledAsync shows whatever state
        // t holds at that point.
        void Redraw() => stateHost.Content = Ui.Chip(t.Enabled ? "Enabled" : "Disabled",
            t.Enabled ? Core.Severity.Good : Core.Severity.Warn, true);
        Redraw();
        grid.Children.Add(Ui.At(stateHost, 1));

        // Tasks that cannot be toggled get a fixed "Windows" label in the button column and return
        // early without a button.
        if (!t.CanToggle)
        {
            var locked = Ui.Text("Windows", "Belrivel.Muted");
            locked.ToolTip = "A Windows task: change it in Task Scheduler if you need to.";
            locked.MinWidth = 80;
            locked.TextAlignment = TextAlignment.Center;
            locked.Margin = new(8, 0, 0, 0);
            locked.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(Ui.At(locked, 2));
            return RowBorder(grid);
        }

        // Declared before assignment so the click handler can refer to its own button.
        Button? btn = null;
        btn = Target(Ui.Small(t.Enabled ? "Disable" : "Enable", "Belrivel.SecondaryButton", async () =>
        {
            // The direction comes from the state at click time, not from when the row was built,
            // so repeated clicks alternate correctly.
            var turningOn = !t.Enabled;
            var ask = (turningOn ? $"\"{t.Name}\" will run again {t.When.ToLowerInvariant()}." : $"\"{t.Name}\" will no longer run {t.When.ToLowerInvariant()}.")
                + "\n\nBelrivel " + (turningOn ? "enables" : "disables") + " one scheduled task in Task Scheduler: " + t.Path
                + (string.IsNullOrWhiteSpace(t.Author) ? "" : $" (from {t.Author})")
                + ". The task and its program stay installed; nothing is deleted."
                + "\n\nIf Windows does not let your account change this task, it will ask for administrator approval.";
            var tell = "To switch it back, press " + (turningOn ? "Disable" : "Enable") + " here. " + Ui.CanUndo();
            // If the user declines, nothing changes and the button stays enabled.
            if (!Ui.ConfirmChange(this, turningOn ? "Turn on scheduled task" : "Turn off scheduled task", ask, tell, after: false)) return;

            // Disabled while the call runs, so a second click cannot start a competing change.
            btn!.IsEnabled = false;
            ShowStatus("", false);
            var (ok, message) = await StartupTasks.SetEnabledAsync(t, turningOn);
            btn.IsEnabled = true;
            // The label and automation name are rebuilt from t.Enabled after the call, matching
            // whatever state the task now reports.
            btn.Content = t.Enabled ? "Disable" : "Enable";
            AutomationProperties.SetName(btn, (t.Enabled ? "Disable " : "Enable ") + t.Name);
            Redraw();
            // The returned message is shown in the danger colour when the change did not succeed.
            ShowStatus(message, !ok);
        }), (t.Enabled ? "Disable " : "Enable ") + t.Name);
        btn.MinWidth = 80;
        btn.Margin = new(8, 0, 0, 0);
        btn.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(Ui.At(btn, 2));

        return RowBorder(grid);
    }

    private FrameworkElement ServiceRow(AutoService s)
    {
        // Only two columns: services have a state chip but no action column.
        var grid = Ui.Columns("*", "auto");

        var name = Ui.Line(s.DisplayName, "Belrivel.Body");
        name.FontWeight = FontWeights.SemiBold;
        // Built like the task detail line: company or "Windows", the start type, then the
        // service's short name, skipping blanks.
        var detail = Ui.Line(string.Join(" · ", new[] { s.IsMicrosoft ? "Windows" : s.Company, s.Delayed ? "Automatic (delayed start)" : "Automatic", s.Name }
            .Where(x => !string.IsNullOrWhiteSpace(x))), "Belrivel.Muted");
        detail.FontSize = 11.5;
        var bin = Ui.Line(s.Binary, "Belrivel.Muted");
        bin.FontSize = 11;
        grid.Children.Add(Ui.At(Ui.Stack(name, detail, bin), 0));

        // Running state is shown but not acted on: changing a service is not Boost's job.
        var running = Ui.Chip(s.Running ? "Running" : "Stopped", s.Running ? Core.Severity.Good : Core.Severity.Warn, compact: true);
        running.VerticalAlignment = VerticalAlignment.Center;
        running.Margin = new(10, 0, 0, 0);
        grid.Children.Add(Ui.At(running, 1));

        return RowBorder(grid);
    }
}
