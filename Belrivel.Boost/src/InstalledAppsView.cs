/*
 * Shows the installed apps in a list the user can search, sort and filter, and lets them uninstall
 * an app. On first load, LoadAsync reads the full list into _all, shows it, then measures missing
 * sizes on a worker thread and redraws. ApplyFilter rebuilds the bound _rows from _all whenever
 * the search text, sort or filter changes, and UpdateSummary reports totals from both. Store apps
 * are removed directly; desktop apps run their own uninstaller, and their row is dropped only once
 * the app is confirmed gone.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Boost;

internal sealed class InstalledAppsView : UserControl
{
    /// <summary>
    /// Bound to the virtual list and rebuilt from _all by ApplyFilter, so an uninstall must remove
    /// the entry from both collections.
    /// </summary>
    private readonly ObservableCollection<AppEntry> _rows = new();
    private List<AppEntry> _all = [];

    private readonly TextBox _search = Ui.TextBox();
    private readonly TextBlock _summary = Ui.Text("Loading installed apps…", "Belrivel.Muted");
    private readonly Button _refresh;
    private readonly TextBlock _status = Ui.Text("", "Belrivel.Muted");
    private readonly ProgressBar _progress = Ui.Progress(indeterminate: true);

    private int _sort;          // 0 name, 1 size, 2 date
    private int _filter;        // 0 all, 1 desktop, 2 store
    /// <summary>
    /// WPF raises Loaded each time the control joins a visual tree, so this flag limits the
    /// automatic load to the first time; later loads come from Refresh.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Owned by the latest LoadAsync run; a new run cancels the previous one, and the finally block
    /// compares against this field to see whether it is still current.
    /// </summary>
    private CancellationTokenSource? _cts;

    public InstalledAppsView()
    {
        var panel = new StackPanel();

        // Refresh calls LoadAsync directly and is disabled until that run finishes.
        _refresh = Ui.Small("Refresh", "Belrivel.SecondaryButton", LoadAsync);
        _refresh.Margin = new Thickness(0);

        var header = Ui.Row(
            Ui.Stack(Ui.Text("Installed apps", "Belrivel.CardTitle"), Ui.Margin(_summary, 0, 2, 0, 0)),
            Ui.Link("Open Apps & features", () => Ui.Open("ms-settings:appsfeatures")));

        var toolbar = Ui.Columns("*", "auto", "auto", "auto");

        _search.Margin = new Thickness(0, 0, 8, 0);
        _search.ToolTip = "Search by name or publisher";
        _search.TextChanged += (_, _) => ApplyFilter();
        toolbar.Children.Add(Ui.At(_search, 0));

        var sort = Ui.Combo(["Sort: Name", "Sort: Size", "Sort: Install date"], 0, i =>
        {
            _sort = i;
            ApplyFilter();
        });
        sort.Margin = new Thickness(0, 0, 8, 0);
        toolbar.Children.Add(Ui.At(sort, 1));

        var filter = Ui.Combo(["All apps", "Desktop apps", "Store apps"], 0, i =>
        {
            _filter = i;
            ApplyFilter();
        });
        filter.Margin = new Thickness(0, 0, 8, 0);
        toolbar.Children.Add(Ui.At(filter, 2));

        toolbar.Children.Add(Ui.At(_refresh, 3));

        _progress.Margin = new Thickness(0, 8, 0, 0);
        _status.Margin = new Thickness(0, 6, 0, 0);
        _status.TextWrapping = TextWrapping.Wrap;
        _status.Visibility = Visibility.Collapsed;

        panel.Children.Add(Ui.Card(Ui.Stack(header, Ui.Margin(toolbar, 0, 10, 0, 0), _progress, _status)));

        var list = Ui.VirtualList(_rows, o => BuildRow((AppEntry)o));
        panel.Children.Add(Ui.Card(list));

        Content = panel;

        // Loads only the first time the control appears, as the _loaded field describes.
        Loaded += async (_, _) =>
        {
            if (_loaded) return;
            _loaded = true;
            await LoadAsync();
        };
        Unloaded += (_, _) => { };
    }

    private async Task LoadAsync()
    {
        _cts?.Cancel();
        // The local copy keeps pointing at this run's source after a newer run has replaced _cts.
        var cts = _cts = new CancellationTokenSource();
        _progress.Visibility = Visibility.Visible;
        _refresh.IsEnabled = false;
        _summary.Text = "Loading installed apps…";

        try
        {
            var apps = await InstalledApps.ListAsync(true, cts.Token);
            // A newer load started during the await, so these results are stale and are dropped.
            if (cts.IsCancellationRequested) return;
            _all = apps.ToList();
            // Shows the list straight away, before any missing sizes are measured.
            ApplyFilter();

            // Only apps with no known size and a known install folder are measured; ApplyFilter
            // then runs again to re-sort by size and refresh the summary total.
            var missing = _all.Where(a => a.SizeBytes == 0 && a.InstallLocation is not null).ToList();
            if (missing.Count > 0)
            {
                // Task.Run gets CancellationToken.None so the work always starts; cancellation is
                // handled by the token passed to MeasureMissing.
                await Task.Run(() => InstalledApps.MeasureMissing(missing, cts.Token), CancellationToken.None);
                if (!cts.IsCancellationRequested)
                    ApplyFilter();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error("boost.apps.list", ex);
            ShowStatus("Belrivel couldn't read the list of apps: " + ex.Message, "Belrivel.Danger");
        }
        finally
        {
            // Only the run that still owns _cts hides the progress bar and re-enables Refresh, so
            // a superseded run cannot end a newer load's progress display.
            if (ReferenceEquals(_cts, cts))
            {
                _progress.Visibility = Visibility.Collapsed;
                _refresh.IsEnabled = true;
            }
        }
    }

    private void ApplyFilter()
    {
        // Trimmed text; when it is empty, the name and publisher match is skipped.
        var q = _search.Text?.Trim() ?? "";
        IEnumerable<AppEntry> view = _all;
        if (_filter == 1) view = view.Where(a => !a.IsStore);
        else if (_filter == 2) view = view.Where(a => a.IsStore);
        if (q.Length > 0)
            view = view.Where(a => a.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                                   a.Publisher.Contains(q, StringComparison.CurrentCultureIgnoreCase));

        // Size and date sorts put the largest or newest first and break ties by name. An app with
        // no install date counts as DateTime.MinValue, so it sorts last.
        view = _sort switch
        {
            1 => view.OrderByDescending(a => a.SizeBytes).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
            2 => view.OrderByDescending(a => a.InstallDate ?? DateTime.MinValue).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => view.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
        };

        // Cleared and refilled in place because the list holds this same collection instance.
        _rows.Clear();
        foreach (var a in view) _rows.Add(a);
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Counts and the size total come from all apps, not the filtered rows. For example, 40
        // desktop and 12 Store apps with a search that leaves 3 rows give the two counts followed
        // by "showing 3".
        long total = _all.Sum(a => a.SizeBytes);
        var desktop = _all.Count(a => !a.IsStore);
        var store = _all.Count - desktop;

        var text = $"{Fmt.Plural(desktop, "desktop app")}, {Fmt.Plural(store, "Store app")}";
        if (total > 0)
            text += $" · about {Fmt.Bytes(total)}";
        if (_rows.Count != _all.Count)
            text += $" · showing {_rows.Count:N0}";
        _summary.Text = text;
    }

    private void ShowStatus(string text, string brush = "Belrivel.TextMuted")
    {
        _status.Text = text;
        _status.SetResourceReference(TextBlock.ForegroundProperty, brush);
        // Empty text hides the status line altogether.
        _status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private FrameworkElement BuildRow(AppEntry a)
    {
        var name = Ui.Line(a.Name, "Belrivel.Body");
        name.FontWeight = FontWeights.SemiBold;
        var firstLine = new StackPanel { Orientation = Orientation.Horizontal };
        if (a.IsStore)
            firstLine.Children.Add(Ui.Chip("Store", Severity.Info, padded: true));
        firstLine.Children.Add(name);

        var meta = a.Meta;
        var lines = Ui.Stack(firstLine);
        if (meta.Length > 0)
            lines.Children.Add(Ui.Line(meta, "Belrivel.Muted"));

        // Protected apps get a label, uninstallable apps get a button, and any other app gets no
        // action.
        UIElement? action;
        if (a.IsProtected)
        {
            action = Ui.Text("Protected", "Belrivel.Muted");
        }
        else if (a.CanUninstall)
        {
            var b = Ui.Small("Uninstall", "Belrivel.SecondaryButton", () => UninstallAsync(a));
            b.Margin = new Thickness(0);
            action = b;
        }
        else
        {
            action = null;
        }

        var row = Ui.Row(lines, action, 10);
        var border = new Border
        {
            Child = row,
            Padding = new Thickness(0, 6, 4, 6),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Border");
        return border;
    }

    private async Task UninstallAsync(AppEntry a)
    {
        // Checked again here, not only when the row is built.
        if (a.IsProtected) return;

        if (a.IsStore)
        {
            var ok = Ui.Confirm(this, "Uninstall " + a.Name,
                $"Remove {a.Name} from this PC?\n\nIts app data for your account is removed too. You can install it again from the Microsoft Store.");
            if (!ok) return;

            ShowStatus("Removing " + a.Name + "…");
            try
            {
                // Returns a success flag plus an error message; on success the app is removed from
                // both _all and _rows.
                var (removed, error) = await InstalledApps.RemoveStoreAsync(a, CancellationToken.None);
                if (removed)
                {
                    _all.Remove(a);
                    _rows.Remove(a);
                    UpdateSummary();
                    ShowStatus(a.Name + " was removed.", "Belrivel.Safe");
                }
                else
                {
                    ShowStatus(a.Name + " could not be removed: " + error, "Belrivel.Danger");
                }
            }
            catch (Exception ex)
            {
                Log.Error("boost.apps.store_remove", ex);
                ShowStatus(a.Name + " could not be removed: " + ex.Message, "Belrivel.Danger");
            }
            return;
        }

        if (!Ui.Confirm(this, "Uninstall " + a.Name,
                $"Belrivel will open {a.Name}'s own uninstaller.\n\nFollow its steps to finish. Windows may ask for permission."))
            return;

        System.Diagnostics.Process? process;
        try
        {
            // May return null, in which case the status is shown but nothing is waited on.
            process = InstalledApps.StartWin32Uninstall(a);
        }
        catch (Exception ex)
        {
            Log.Write("boost.apps.uninstall", a.Name + ": " + ex.Message);
            // When the uninstaller cannot start, Windows Settings opens as the fallback path.
            ShowStatus($"Belrivel couldn't start {a.Name}'s uninstaller, so Windows Settings is open instead.", "Belrivel.Warning");
            Ui.Open("ms-settings:appsfeatures");
            return;
        }

        ShowStatus($"{a.Name}'s uninstaller is open. Finish it there.");
        if (process is null) return;

        try
        {
            // Waits up to 30 minutes for the uninstaller to exit. A timeout or wait error is
            // swallowed, so the removal check below still runs.
            await Task.Run(async () =>
            {
                using (process)
                {
                    try { await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(30)).Token); }
                    catch { }
                }
            }, CancellationToken.None);

            // Confirm it's really gone before dropping the row.
            for (var i = 0; i < 6; i++)
            {
                // The uninstaller can exit before the app is fully gone, so this check runs six
                // times, 5 seconds apart, about 30 seconds in total, before reporting that the app
                // is still installed.
                if (InstalledApps.Win32Gone(a))
                {
                    _all.Remove(a);
                    _rows.Remove(a);
                    UpdateSummary();
                    ShowStatus(a.Name + " was uninstalled.", "Belrivel.Safe");
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
            ShowStatus(a.Name + " is still installed. If you cancelled, nothing changed.");
        }
        catch (Exception ex)
        {
            // Failures here are only logged; the status line keeps its last message.
            Log.Error("boost.apps.uninstall_wait", ex);
        }
    }
}
