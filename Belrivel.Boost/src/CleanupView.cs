/*
 * Shows how much disk space each cleanup category could free, lets the user tick categories, and
 * runs scans and cleanups through CleanupEngine. It also shows a card that edits the AutoCleanup
 * schedule. The constructor builds each category row once and records its controls in a RowState.
 * RenderTop later sums those rows for the heading, and ScanAsync writes estimates back into them.
 * Scan and clean share the _busy flag and the _cts token source. Both go through SetBusy, which
 * disables the check boxes and switches the heading to a progress line with a Cancel button. After
 * a clean, only the cleaned categories are scanned again.
 */
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>Deep cleanup: shows what can be freed per category before anything is deleted.</summary>
internal sealed class CleanupView : UserControl
{
    /// <summary>
    /// Holds, in this order: the heading card, the summary slot, the category list, the
    /// automatic-cleanup card and the Storage Sense link.
    /// </summary>
    private readonly StackPanel _root = new();
    private readonly StackPanel _top = new();
    /// <summary>
    /// Shows the warning card for a failed scan, or the result or failure card for a clean. A clean
    /// sets it to null first, so an earlier card disappears.
    /// </summary>
    private readonly ContentControl _summary = new() { Focusable = false };
    /// <summary>
    /// Has one entry per category, in the order of CleanupEngine.Categories. BuildRow fills it
    /// during construction, and nothing removes entries, so the totals always cover the whole list.
    /// </summary>
    private readonly List<RowState> _rows = [];
    /// <summary>
    /// Set only while a scan or clean runs. The Cancel button cancels it, and each run's finally
    /// block disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Blocks a second scan or clean from starting while one runs. It also makes RenderTop draw the
    /// progress layout instead of the totals.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Becomes true when a scan completes, or when a cancelled scan still leaves at least one row
    /// with an estimate. Until then the heading shows the intro text and only a Scan button.
    /// </summary>
    private bool _scanned;
    /// <summary>
    /// The Loaded event can fire more than once. This flag limits the automatic full scan to the
    /// first time.
    /// </summary>
    private bool _autoScanned;
    private string _busyTitle = "";
    /// <summary>
    /// RenderTop creates this line in each busy layout and clears it otherwise. While it is null,
    /// SetStep drops progress text.
    /// </summary>
    private TextBlock? _step;
    private DateTime? _scannedAt;

    public CleanupView()
    {
        Content = _root;
        _root.Children.Add(Ui.Card(_top));
        _root.Children.Add(_summary);
        _root.Children.Add(BuildList());
        _root.Children.Add(BuildAutoCard());
        Button storage = Ui.Link("Let Windows clean automatically: Storage Sense", () => Ui.Open("ms-settings:storagesense"));
        storage.HorizontalAlignment = HorizontalAlignment.Left;
        storage.Margin = new Thickness(2, 0, 0, 4);
        _root.Children.Add(storage);
        // This first render runs before any scan, so it shows the intro sentence and the Scan
        // button.
        RenderTop();
        // Each Loaded rereads the AutoCleanup settings through RenderAuto, so the card shows the
        // values stored at that moment.
        Loaded += (_, _) =>
        {
            RenderAuto();
            if (!_autoScanned) { _autoScanned = true; _ = ScanAsync(null); }
        };
        Unloaded += (_, _) => { };
    }

    // ---- top (heading + main action) -----------------------------------

    private void RenderTop()
    {
        // Rebuilds the heading from scratch on every call. SetBusy calls it, and so does every
        // check box toggle made outside a run.
        _top.Children.Clear();
        _top.Children.Add(Ui.Text("Deep cleanup", "Belrivel.CardTitle"));
        if (_busy)
        {
            _top.Children.Add(Ui.Margin(Ui.Text(_busyTitle, "Belrivel.Body"), 0, 6, 0, 0));
            _top.Children.Add(Ui.Margin(Ui.Progress(true), 0, 8, 0, 0));
            // A new step line is made each time the busy layout is drawn, so SetStep always writes
            // to the line on screen.
            _step = Ui.Line("Starting…", "Belrivel.Muted");
            Button stop = Ui.Small("Cancel", "Belrivel.SecondaryButton", () => _cts?.Cancel());
            _top.Children.Add(Ui.Margin(Ui.Row(_step, stop), 0, 6, 0, 0));
            return;
        }
        _step = null;
        // The headline total skips windows_old and any estimate marked unavailable. Example: rows
        // at 300 MB and 200 MB plus windows_old at 5 GB give "500 MB can be cleaned". The selected
        // sum, by contrast, counts every ticked row's bytes as they are.
        long total = _rows.Where(r => r.Cat.Id != "windows_old" && r.Est is { Available: true }).Sum(r => r.Est!.Bytes);
        long selected = Selected().Sum(r => r.Est?.Bytes ?? 0);

        StackPanel text = new() { Margin = new Thickness(0, 6, 0, 0) };
        if (!_scanned)
        {
            text.Children.Add(Ui.Text("Find temporary files and caches you can safely remove. Your documents are not touched.", "Belrivel.Muted"));
        }
        else
        {
            TextBlock headline = Ui.Text(total > 0 ? $"{Fmt.Bytes(total)} can be cleaned" : "Nothing worth cleaning right now", "Belrivel.CardTitle");
            headline.FontSize = 18;
            text.Children.Add(headline);
            text.Children.Add(Ui.Text($"Selected: {Fmt.Bytes(selected)}" + (_scannedAt is { } t ? $" · checked {Fmt.Ago(t)}" : ""), "Belrivel.Muted"));
        }

        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        if (_scanned)
        {
            Button clean = Ui.Primary("Clean selected", () => _ = CleanAsync());
            // The button is greyed out while nothing is ticked; CleanAsync also checks for an
            // empty selection.
            clean.IsEnabled = Selected().Any();
            clean.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(clean);
            buttons.Children.Add(Ui.Secondary("Scan again", () => _ = ScanAsync(null)));
        }
        else
        {
            buttons.Children.Add(Ui.Primary("Scan", () => _ = ScanAsync(null)));
        }

        _top.Children.Add(Ui.Row(text, buttons));

        bool admin = false;
        // If the elevation check throws, the user is treated as not an administrator, so the
        // approval hint can still appear.
        try { admin = Elevation.IsAdmin; } catch { }
        // The hint appears only after a scan, when at least one ticked category needs
        // administrator rights.
        if (_scanned && !admin && Selected().Any(r => r.Cat.NeedsAdmin))
        {
            _top.Children.Add(Ui.Margin(Ui.Text("Some selected items need administrator approval. Windows will ask once when you clean.", "Belrivel.Muted"), 0, 8, 0, 0));
        }
    }

    private void SetStep(string s)
    {
        // The Progress instance is created on the UI thread, so its reports arrive there and can
        // set the text directly. The tooltip repeats the same text.
        if (_step != null) { _step.Text = s; _step.ToolTip = s; }
    }

    /// <summary>
    /// Launch-only rows have no check box, so they can never be part of the selection.
    /// </summary>
    private IEnumerable<RowState> Selected() => _rows.Where(r => r.Check?.IsChecked == true);

    // ---- per-row shared bits --------------------------------------------

    private static T Target<T>(T e, string name) where T : FrameworkElement
    {
        // Each control gets a minimum height of 44 and an automation name, which is used for
        // assistive technology.
        e.MinHeight = 44;
        System.Windows.Automation.AutomationProperties.SetName(e, name);
        return e;
    }

    // ---- automatic cleanup card ------------------------------------------

    private Border BuildAutoCard()
    {
        // _auto is declared below, but field initializers run before the constructor body, so it
        // already exists when the constructor calls this method.
        RenderAuto();
        return Ui.Card(_auto);
    }

    private readonly StackPanel _auto = new();

    private void RenderAuto()
    {
        // Rebuilds the whole card from the current AutoCleanup values. Handlers that change or
        // refuse a change call it again, so the chip, enabled states and check marks match what is
        // stored.
        _auto.Children.Clear();
        bool on = AutoCleanup.Enabled;
        Border badge = Ui.Chip(on ? "On" : "Off", on ? Severity.Ok : Severity.Info);
        badge.Margin = new Thickness(0);
        _auto.Children.Add(Ui.Row(Ui.Text("Automatic cleanup", "Belrivel.CardTitle"), badge));
        TextBlock body = Ui.Text("While Belrivel runs, it cleans temporary files, browser caches, thumbnails and the graphics shader cache on a schedule. Nothing that needs administrator approval, and never your documents. Skipped while the PC runs on battery.", "Belrivel.Muted");
        body.TextWrapping = TextWrapping.Wrap;
        _auto.Children.Add(Ui.Margin(body, 0, 4, 0, 8));
        bool premium = Premium.IsActive;
        if (!premium)
        {
            _auto.Children.Add(Ui.Margin(Ui.Colored(Ui.Text("Automatic cleanup runs in the background while Premium is active.", "Belrivel.Muted"), "Belrivel.Warning"), 0, 0, 0, 8));
        }

        CheckBox enable = Target(Ui.Check("Clean automatically", on, v =>
        {
            // Turning the option on asks for confirmation first; turning it off does not. If the
            // user refuses, redrawing returns the check box to the stored value, which is
            // unchanged.
            if (v && !Ui.ConfirmChange(this, "Automatic cleanup", AutoConfirmText(), "You can turn automatic cleanup off here at any time. Files a run deleted cannot be restored."))
            {
                RenderAuto();
                return;
            }
            AutoCleanup.Enabled = v;
            Log.Write("boost.autoclean", "automatic cleanup " + (v ? "on" : "off") + " by the user");
            RenderAuto();
        }), "Clean automatically");
        enable.Margin = new Thickness(0, 0, 16, 6);

        TextBlock freqLabel = Ui.Text("How often", "Belrivel.Body");
        freqLabel.VerticalAlignment = VerticalAlignment.Center;
        freqLabel.Margin = new Thickness(0, 0, 8, 6);

        // If the stored IntervalDays is not in Intervals, IndexOf returns -1, and Math.Max turns
        // that into 0, so the first interval is shown selected.
        ComboBox freq = Target(Ui.Combo(AutoCleanup.Intervals.Select(AutoCleanup.IntervalLabel), Math.Max(0, Array.IndexOf(AutoCleanup.Intervals, AutoCleanup.IntervalDays)), i =>
        {
            AutoCleanup.IntervalDays = AutoCleanup.Intervals[i];
            RenderAuto();
        }), "How often to clean automatically");
        freq.MinWidth = 150;
        freq.Margin = new Thickness(0, 0, 0, 6);
        // While automatic cleanup is off, the frequency and Recycle Bin controls are disabled but
        // keep their stored values.
        freq.IsEnabled = on;

        _auto.Children.Add(Ui.Wrap(enable, freqLabel, freq));
        CheckBox bin = Target(Ui.Check("Also empty the Recycle Bin (files in it can't be restored afterwards)", AutoCleanup.IncludeRecycleBin, v =>
        {
            // Only ticking the box asks for confirmation. The prompt lists the same safe folders,
            // up to 14, and states the current interval in lower case.
            if (v && !Ui.Confirm(this, "Automatic cleanup", "Empty the Recycle Bin on all drives on every automatic cleanup (" + AutoCleanup.IntervalLabel(AutoCleanup.IntervalDays).ToLowerInvariant() + ")?" + "\n\nFiles in the Recycle Bin can't be restored after that. This adds to the folders automatic cleanup already empties:" + "\n" + CleanupEngine.FolderList(AutoCleanup.SafeIds, admin: false, max: 14)))
            {
                RenderAuto();
                return;
            }
            AutoCleanup.IncludeRecycleBin = v;
        }), "Also empty the Recycle Bin during automatic cleanup");
        bin.IsEnabled = on;
        bin.Margin = new Thickness(0, 0, 0, 4);
        _auto.Children.Add(bin);

        List<string> info = [];
        if (AutoCleanup.LastRun is { } last)
        {
            // The freed amount is added only when the last run freed more than zero bytes.
            info.Add("Last run " + Fmt.Ago(last) + (AutoCleanup.LastFreed > 0 ? ", freed " + Fmt.Bytes(AutoCleanup.LastFreed) : "") + ".");
        }
        if (premium && AutoCleanup.NextRun() is { } next)
        {
            // If the next run is already due, or due within one minute, it is described as within
            // the next half hour. Later runs show day, short month and 24-hour time.
            info.Add(next <= DateTime.Now.AddMinutes(1) ? "Next run: within the next half hour." : $"Next run: {next:d MMM, HH:mm}.");
        }
        if (on)
        {
            info.Add("Belrivel must be running (it starts with Windows unless you turned that off).");
        }
        // The collected sentences are joined into one small paragraph, and the paragraph is left
        // out when there is nothing to say.
        if (info.Count > 0)
        {
            TextBlock log = Ui.Text(string.Join(" ", info), "Belrivel.Muted");
            log.TextWrapping = TextWrapping.Wrap;
            log.FontSize = 12;
            _auto.Children.Add(Ui.Margin(log, 0, 4, 0, 0));
        }
    }

    /// <summary>
    /// Builds the text from the current interval and Recycle Bin choice, so the prompt describes
    /// the settings in force when the user confirms. The folder list is limited to 14 entries.
    /// </summary>
    internal static string AutoConfirmText()
    {
        StringBuilder text = new();
        text.Append($"{AutoCleanup.IntervalLabel(AutoCleanup.IntervalDays)}, while Belrivel runs and Premium is active, Belrivel will delete ");
        text.Append("the contents of these folders without asking again:\n");
        text.Append(CleanupEngine.FolderList(AutoCleanup.SafeIds, admin: false, max: 14));
        text.Append(AutoCleanup.IncludeRecycleBin
            ? "\n• Recycle Bin (all drives): emptied - you ticked \"Also empty the Recycle Bin\""
            : "\n\nThe Recycle Bin is NOT emptied unless you also tick \"Also empty the Recycle Bin\".");
        text.Append("\n\nThese files are deleted permanently: they do not go to the Recycle Bin and cannot be restored. Files that are open in another app are skipped. Your documents are not touched.");
        text.Append(" Nothing that needs administrator approval is cleaned automatically. Each run is listed in ");
        text.Append("Settings > System changes");
        text.Append('.');
        return text.ToString();
    }

    /// <summary>
    /// Puts a divider between rows but not before the first, and creates each row once in the
    /// engine's category order.
    /// </summary>
    private Border BuildList()
    {
        StackPanel stack = new();
        stack.Children.Add(Ui.Text("What can be cleaned", "Belrivel.CardTitle"));
        bool first = true;
        foreach (CleanCategory cat in CleanupEngine.Categories)
        {
            if (!first)
            {
                stack.Children.Add(Ui.Divider(8));
            }

            first = false;
            stack.Children.Add(BuildRow(cat));
        }

        return Ui.Card(stack);
    }

    private FrameworkElement BuildRow(CleanCategory cat)
    {
        // The dash stays until an estimate arrives. ShowEstimate sets it back when a category has
        // no estimate or is unavailable.
        TextBlock size = Ui.Text("—", "Belrivel.Body");
        size.FontWeight = FontWeights.SemiBold;
        size.MinWidth = 64;
        size.TextAlignment = TextAlignment.Right;

        TextBlock note = Ui.Text("", "Belrivel.Muted");
        note.FontSize = 12;
        note.Visibility = Visibility.Collapsed;

        // The state is registered before the controls are arranged, so the row counts in every
        // later total.
        RowState state = new() { Cat = cat, Size = size, Note = note };
        _rows.Add(state);

        StackPanel labels = new();
        labels.Children.Add(Ui.Text(cat.Title, "Belrivel.Body"));
        TextBlock desc = Ui.Text(cat.Description, "Belrivel.Muted");
        desc.FontSize = 12;
        desc.TextWrapping = TextWrapping.Wrap;
        labels.Children.Add(desc);
        labels.Children.Add(note);

        Grid grid = Ui.Columns("auto", "*", "auto", "auto");
        grid.Margin = new Thickness(0, 8, 0, 0);

        // Launch-only categories get a 24-unit spacer in the check box column, so their titles
        // line up with the other rows. They never get a Check.
        if (cat.LaunchOnly)
        {
            FrameworkElement spacer = new Border { Width = 24 };
            grid.Children.Add(Ui.At(spacer, 0));
            grid.Children.Add(Ui.At(labels, 1));
        }
        else
        {
            CheckBox cb = new() { IsChecked = cat.DefaultOn, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 8, 0) };
            // Ticking redraws the totals, except during a run. There, redrawing would rebuild the
            // progress layout and replace the current step line.
            cb.Checked += (_, _) => { if (!_busy) RenderTop(); };
            cb.Unchecked += (_, _) => { if (!_busy) RenderTop(); };
            state.Check = cb;
            grid.Children.Add(Ui.At(cb, 0));
            labels.Cursor = Cursors.Hand;
            // Clicking the title or description toggles the box, but only while it is enabled.
            // During a run SetBusy disables the boxes, so the labels cannot change the selection
            // either.
            labels.MouseLeftButtonUp += (_, _) => { if (cb.IsEnabled) cb.IsChecked = !(cb.IsChecked ?? false); };
            grid.Children.Add(Ui.At(labels, 1));
        }

        StackPanel mark = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        if (cat.NeedsAdmin)
        {
            TextBlock shield = Ui.Icon("\uEA18", 12, "Belrivel.TextMuted");
            shield.VerticalAlignment = VerticalAlignment.Center;
            TextBlock adminText = Ui.Text("Admin", "Belrivel.Muted");
            adminText.FontSize = 11;
            adminText.Margin = new Thickness(3, 0, 10, 0);
            adminText.VerticalAlignment = VerticalAlignment.Center;
            mark.Children.Add(shield);
            mark.Children.Add(adminText);
            mark.ToolTip = "Needs administrator approval";
        }
        grid.Children.Add(Ui.At(mark, 2));

        StackPanel end = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (cat.LaunchOnly)
        {
            Button open = Ui.Small("Open Windows cleanup", "Belrivel.SecondaryButton", () =>
            {
                // If the engine reports that Windows cleanup could not be opened, the user gets a
                // message instead of nothing happening.
                if (!CleanupEngine.OpenWindowsCleanup(null))
                {
                    Ui.Info(this, "Windows cleanup", "Windows cleanup could not be opened.");
                }
            });
            open.Margin = new Thickness(0, 0, 10, 0);
            // Stored so ShowEstimate can hide this button when the category's estimate is
            // unavailable.
            state.Action = open;
            end.Children.Add(open);
        }

        end.Children.Add(size);
        grid.Children.Add(Ui.At(end, 3));
        return grid;
    }

    private void ShowEstimate(RowState r, CleanEstimate? e)
    {
        // A null estimate clears the row to a dash and leaves any launch button visible; only an
        // estimate with Available false hides that button.
        r.Est = e;
        if (r.Action != null)
        {
            r.Action.Visibility = e is { Available: false } ? Visibility.Collapsed : Visibility.Visible;
        }

        if (e == null)
        {
            r.Size.Text = "—"; r.Note.Visibility = Visibility.Collapsed;
            return;
        }

        // Unavailable shows a dash, zero bytes shows "0 B", and anything else shows the formatted
        // size. Only an available, non-zero size uses the normal text colour; the rest are muted.
        r.Size.Text = !e.Available ? "—" : e.Bytes > 0 ? Fmt.Bytes(e.Bytes) : "0 B";
        r.Size.SetResourceReference(TextBlock.ForegroundProperty, e.Available && e.Bytes > 0 ? "Belrivel.Text" : "Belrivel.TextMuted");
        string note = e.Note;
        if (r.Cat.Id == "recycle_bin" && e.Bytes > 0)
        {
            // Only a non-empty bin has irreversible contents worth warning about.
            note = "Files in the Recycle Bin can't be restored after this.";
        }
        if (!string.IsNullOrEmpty(note))
        {
            // Trimming the trailing periods and then adding one means the note always ends with a
            // single period. For example, both "Skipped" and "Skipped.." become "Skipped.".
            // Recycle Bin notes use the warning colour.
            r.Note.Text = note.TrimEnd('.') + ".";
            r.Note.SetResourceReference(TextBlock.ForegroundProperty, r.Cat.Id == "recycle_bin" ? "Belrivel.Warning" : "Belrivel.TextMuted");
            r.Note.Visibility = Visibility.Visible;
        }
        else
        {
            r.Note.Visibility = Visibility.Collapsed;
        }
    }

    private void SetBusy(bool busy, string title)
    {
        // The flag is set before the check boxes are disabled. As a result, any Checked or
        // Unchecked event raised along the way already sees the busy state.
        _busy = busy;
        _busyTitle = title;
        foreach (RowState r in _rows)
        {
            if (r.Check != null) r.Check.IsEnabled = !busy;
        }

        RenderTop();
    }

    // ---- work ------------------------------------------------------------

    private async Task ScanAsync(IReadOnlyCollection<string>? ids)
    {
        // A scan requested during another scan or a clean is ignored rather than queued.
        if (_busy)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        // A null ids means every row. Otherwise only the rows whose category id is listed are
        // reset and updated.
        List<RowState> targets = ids == null ? _rows : _rows.Where(r => ids.Contains(r.Cat.Id)).ToList();
        foreach (RowState r in targets)
        {
            // The ellipsis marks rows still waiting for a result. Both catch blocks look for it to
            // restore rows that never got an answer.
            r.Size.Text = "…";
        }

        SetBusy(true, "Looking for files to clean");
        IProgress<string> progress = new Progress<string>(SetStep);
        try
        {
            IReadOnlyList<CleanEstimate> estimates = await CleanupEngine.EstimateAsync(ids, progress, ct);
            // Ids are matched without regard to case. A duplicate id in the results makes
            // ToDictionary throw, and that exception ends in the general catch.
            Dictionary<string, CleanEstimate> map = estimates.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
            foreach (RowState r in targets)
            {
                // A category missing from the results gets null, which shows as a dash.
                ShowEstimate(r, map.TryGetValue(r.Cat.Id, out CleanEstimate? e) ? e : null);
            }

            _scanned = true;
            _scannedAt = DateTime.Now;
        }
        catch (OperationCanceledException)
        {
            foreach (RowState r in targets)
            {
                // On cancel, rows still waiting go back to their previous estimate, or to a dash
                // if they had none. Any partial results the engine kept then override those.
                if (r.Size.Text == "…") ShowEstimate(r, r.Est);
            }

            IReadOnlyDictionary<string, CleanEstimate> partial = CleanupEngine.LastEstimates;
            foreach (RowState r in targets)
            {
                if (partial.TryGetValue(r.Cat.Id, out CleanEstimate? e)) ShowEstimate(r, e);
            }

            // Here an estimate kept from an earlier scan also counts, so cancelling a rescan does
            // not hide the totals.
            _scanned = _rows.Any(r => r.Est != null);
        }
        catch (Exception ex)
        {
            Log.Error("boost.cleanup.scan", ex);
            foreach (RowState r in targets)
            {
                if (r.Size.Text == "…") ShowEstimate(r, r.Est);
            }

            // _scanned is left as it was, so an earlier successful scan keeps its totals next to
            // the warning card.
            _summary.Content = Ui.SoftCard(Ui.Text("The scan could not finish: " + ex.Message, "Belrivel.Body"), Severity.Warning);
        }
        finally
        {
            // Runs on every path, so the token source is always released and the heading always
            // leaves its progress layout.
            _cts.Dispose();
            _cts = null;
            SetBusy(false, "");
        }
    }

    private async Task CleanAsync()
    {
        if (_busy)
        {
            return;
        }

        List<RowState> selected = Selected().ToList();
        // With no ticked row, the user is told to pick one and nothing else happens.
        if (selected.Count == 0)
        {
            Ui.Info(this, "Deep cleanup", "Tick at least one item to clean.");
            return;
        }

        List<string> ids = selected.Select(r => r.Cat.Id).ToList();
        // The prompt lists exactly the ticked ids. Declining it returns before any state changes.
        if (!Ui.ConfirmChange(this, "Deep cleanup", ConfirmText(ids), "This cannot be undone.", CleanupEngine.NeedsElevation(ids)))
        {
            return;
        }

        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        _summary.Content = null;
        SetBusy(true, "Cleaning");
        IProgress<string> progress = new Progress<string>(SetStep);
        CleanResult? res = null;
        try
        {
            // Any exception, including one raised when the token is cancelled, is logged and shown
            // in the summary slot, and res stays null.
            res = await CleanupEngine.CleanAsync(ids, progress, ct, "Deep clean-up");
        }
        catch (Exception ex)
        {
            Log.Error("boost.cleanup.clean", ex);
            _summary.Content = Ui.SoftCard(Ui.Text("Cleaning could not finish: " + ex.Message, "Belrivel.Body"), Severity.Warning);
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            SetBusy(false, "");
        }

        // The result card is shown only after the busy state is cleared, so it appears below a
        // heading that is already redrawn.
        if (res != null)
        {
            _summary.Content = SummaryCard(res);
        }

        // A refresh is requested before the rescan and again after it. Only the first request's
        // failure is logged.
        try { ProtectionHub.RequestRefresh(); } catch (Exception ex) { Log.Error("boost.cleanup.refresh", ex); }
        // Only the cleaned categories are rescanned. The other rows keep their earlier estimates,
        // so the headline total mixes the fresh and old values.
        await ScanAsync(ids);
        try { ProtectionHub.RequestRefresh(); } catch { }
    }

    internal static string ConfirmText(IReadOnlyCollection<string> ids)
    {
        StringBuilder text = new();
        // windows_old is left out of the count. Example: temp, recycle_bin and windows_old give a
        // count of 2.
        text.Append($"Belrivel will clean {Fmt.Plural(ids.Count(i => i != "windows_old"), "category", "categories")}. ");
        text.Append("These files are deleted permanently: they do not go to the Recycle Bin and cannot be restored. Files that are open in another app are skipped. Your documents are not touched.");
        // recycle_bin is dropped from the user-folder list because it gets its own sentence below.
        // Administrator folders come from the full id list, and an empty list adds no section.
        string mine = CleanupEngine.FolderList(ids.Where(i => i != "recycle_bin"), admin: false);
        if (mine.Length > 0)
        {
            text.Append("\n\nYour folders:\n").Append(mine);
        }

        string system = CleanupEngine.FolderList(ids, admin: true);
        if (system.Length > 0)
        {
            text.Append("\n\nSystem folders (Windows folders, need administrator approval):\n").Append(system);
        }

        if (ids.Contains("recycle_bin"))
        {
            text.Append("\n\nThe Recycle Bin on all drives will be emptied. Files in it can't be restored after this.");
        }

        return text.ToString();
    }

    private Border SummaryCard(CleanResult r)
    {
        StackPanel body = new();
        // The file count and skipped count are added only when they are above zero. For example, 0
        // deleted and 0 skipped gives just "Freed …" with the size.
        List<string> headline = [$"Freed {Fmt.Bytes(r.FreedBytes)}"];
        if (r.FilesDeleted > 0) headline.Add(Fmt.Plural(r.FilesDeleted, "file"));
        if (r.FilesSkipped > 0) headline.Add($"{r.FilesSkipped:N0} in use were skipped");
        body.Children.Add(Ui.Text(string.Join(" · ", headline), "Belrivel.CardTitle"));
        foreach (string note in r.Notes)
        {
            TextBlock line = Ui.Text(note, "Belrivel.Muted");
            line.Margin = new Thickness(0, 4, 0, 0);
            body.Children.Add(line);
        }

        // The card uses warning severity if the user declined elevation or the run was cancelled,
        // and OK severity otherwise.
        return Ui.SoftCard(body, r.ElevationDeclined || r.Cancelled ? Severity.Warning : Severity.Ok);
    }

    /// <summary>
    /// Check is null for launch-only rows, and Action is set only for them. Est holds the last
    /// estimate shown, which the catch blocks in ScanAsync fall back to.
    /// </summary>
    private sealed class RowState
    {
        public required CleanCategory Cat { get; init; }
        public CheckBox? Check { get; set; }
        public required TextBlock Size { get; init; }
        public required TextBlock Note { get; init; }
        public CleanEstimate? Est { get; set; }
        public Button? Action { get; set; }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RenderAuto();
        if (!_autoScanned)
        {
            _autoScanned = true;
            _ = ScanAsync(null);
        }
    }
}
