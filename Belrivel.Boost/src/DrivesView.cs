/*
 * Lists each ready fixed or removable drive with its used and total space, a usage bar and a
 * warning as it fills, and shows Storage Sense with controls to switch it on or off and to pick
 * how often it runs. ReadDrives does the drive query off the UI thread and also feeds the compact
 * Home page strip built by Summary. RefreshAsync runs on Loaded and from the Refresh button,
 * reading drives and Storage Sense in one background task and then rebuilding both cards.
 * RenderSense rebuilds the Storage Sense card from scratch each time, including after every toggle
 * or cadence change, which rereads the state and passes back the result message.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// What is left on each drive, written as plain arithmetic, plus Storage Sense: the
/// Windows feature that clears temporary files and old Recycle Bin items on its own.
/// </summary>
internal sealed class DrivesView : UserControl
{
    /// <summary>
    /// _drives holds one row per drive and is emptied and refilled by RenderDrives; _sense holds
    /// the whole Storage Sense card and is rebuilt by RenderSense.
    /// </summary>
    private readonly StackPanel _drives = new();
    private readonly StackPanel _sense = new();

    public DrivesView()
    {
        var refresh = Ui.Small("Refresh", "Belrivel.SecondaryButton", () => RefreshAsync());
        refresh.Margin = new Thickness(0);
        Content = Ui.Stack(
            Ui.Card(Ui.Stack(
                Ui.Row(Ui.Text("Drives", "Belrivel.CardTitle"), refresh, 10),
                Ui.Margin(_drives, 0, 6, 0, 0))),
            Ui.Card(_sense));
        // Loading waits until the control is in the visual tree; Loaded fires again if the view is
        // removed and added back, and each time causes a fresh read.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Network, optical and RAM drives are skipped, as are drives that are not ready, such as a
    /// card reader with no card. The inner catch logs and skips a single failing drive while the
    /// rest are still listed; the outer catch covers GetDrives itself, so the method never throws
    /// and returns whatever was collected, possibly an empty list.
    /// </summary>
    public static List<DriveSummary> ReadDrives()
    {
        var list = new List<DriveSummary>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType is not (DriveType.Fixed or DriveType.Removable) || !d.IsReady)
                        continue;
                    var label = string.IsNullOrWhiteSpace(d.VolumeLabel)
                        ? (d.DriveType == DriveType.Removable ? "Removable drive" : "Local disk")
                        : d.VolumeLabel;
                    // The name loses its trailing backslash, so "C:\" becomes "C:".
                    // AvailableFreeSpace is the space the current user may use, which can be less
                    // than the total free space when disk quotas apply.
                    list.Add(new DriveSummary(
                        d.Name.TrimEnd('\\'), label, d.TotalSize, d.AvailableFreeSpace,
                        d.DriveType == DriveType.Removable));
                }
                catch (Exception ex)
                {
                    Log.Write("boost.drives", d.Name + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex) { Log.Error("boost.drives", ex); }
        return list;
    }

    /// <summary>A compact strip of progress bars for the Home page.</summary>
    public static FrameworkElement Summary()
    {
        var wrap = new WrapPanel();
        // The empty panel is returned at once and filled when the read finishes; LoadSummaryAsync
        // catches its own errors, so the discarded task never faults. Its await resumes on the
        // caller's context, so Summary has to be called from the UI thread, where the panel is
        // then changed.
        _ = LoadSummaryAsync(wrap);
        return wrap;
    }

    private static async Task LoadSummaryAsync(WrapPanel wrap)
    {
        try
        {
            var list = await Task.Run(ReadDrives);
            wrap.Children.Clear();
            // The strip shows at most six drives; any others appear only in the full view.
            foreach (var d in list.Take(6))
            {
                var bar = Ui.UsageBar(d.Fraction, 5);
                bar.Margin = new Thickness(0, 4, 0, 0);
                var card = Ui.Stack(
                    Ui.Row(Ui.Text(d.Name + " " + d.Label, "Belrivel.Body"),
                           Ui.Text(Fmt.Bytes(d.Free) + " free", "Belrivel.Muted"), 8),
                    bar);
                card.Width = 220;
                card.Margin = new Thickness(0, 0, 18, 6);
                card.ToolTip = Fmt.Bytes(d.Used) + " used of " + Fmt.Bytes(d.Total);
                wrap.Children.Add(card);
            }
        }
        catch (Exception ex) { Log.Error("boost.drives", ex); }
    }

    // ---- Rendering --------------------------------------------------------------------

    private async Task RefreshAsync()
    {
        try
        {
            // Both reads share one background task, and rendering happens after the await, back on
            // the UI thread. If either read throws, the drive list is replaced by the error text
            // and the Storage Sense card is left as it was.
            var (drives, sense) = await Task.Run(() => (ReadDrives(), StorageSense.Read()));
            RenderDrives(drives);
            RenderSense(sense);
        }
        catch (Exception ex)
        {
            Log.Error("boost.drives", ex);
            _drives.Children.Clear();
            _drives.Children.Add(Ui.Colored(Ui.Text("Could not read your drives: " + ex.Message, "Belrivel.Muted"), "Belrivel.Danger"));
        }
    }

    private void RenderDrives(List<DriveSummary> drives)
    {
        _drives.Children.Clear();
        if (drives.Count == 0)
        {
            _drives.Children.Add(Ui.Text("No drives found.", "Belrivel.Muted"));
            return;
        }

        var first = true;
        foreach (var d in drives)
        {
            // wasFirst is taken before first is cleared: the first row gets no divider and no top
            // margin, and each later row gets a divider and a 10-unit top margin.
            var wasFirst = first;
            if (!first) _drives.Children.Add(Ui.Divider(10));
            first = false;

            var title = Ui.Text(d.Label + " (" + d.Name + ")", "Belrivel.Body");
            title.FontWeight = FontWeights.SemiBold;
            var size = Ui.Text(Fmt.Bytes(d.Used) + " used of " + Fmt.Bytes(d.Total), "Belrivel.Muted");

            var usage = Ui.UsageBar(d.Fraction, 8);
            usage.Margin = new Thickness(0, 6, 0, 4);

            TextBlock free = Ui.Text(Fmt.Bytes(d.Free) + " free" + (d.Removable ? " · removable" : ""), "Belrivel.Muted");
            // A fraction of 0.92 gives red "almost full", 0.80 gives amber "getting full", and
            // below 0.75 the plain text stays; the coloured variants drop the "removable" tag.
            if (d.Fraction >= 0.9)
                free = Ui.Colored(Ui.Text(Fmt.Bytes(d.Free) + " free · almost full", "Belrivel.Muted"), "Belrivel.Danger");
            else if (d.Fraction >= 0.75)
                free = Ui.Colored(Ui.Text(Fmt.Bytes(d.Free) + " free · getting full", "Belrivel.Muted"), "Belrivel.Warning");

            var row = Ui.Stack(Ui.Row(title, size, 10), usage, free);
            row.Margin = new Thickness(0, wasFirst ? 0 : 10, 0, 0);
            _drives.Children.Add(row);
        }
    }

    /// <summary>
    /// Raises the element to at least 44 units high and gives screen readers a fuller name than the
    /// visible caption; it returns the same element so calls can be nested.
    /// </summary>
    private static T Target<T>(T element, string name) where T : FrameworkElement
    {
        element.MinHeight = 44;
        System.Windows.Automation.AutomationProperties.SetName(element, name);
        return element;
    }

    private void RenderSense(StorageSenseState s, string? message = null, bool error = false)
    {
        _sense.Children.Clear();

        var on = s.EffectiveOn;
        var chip = Ui.Chip(on ? "On" : "Off", on ? Severity.Safe : Severity.Caution, false);
        chip.Margin = new Thickness(0);
        _sense.Children.Add(Ui.Row(Ui.Text("Storage Sense", "Belrivel.CardTitle"), chip, 10));

        var what = on
            ? "Windows clears temporary files and old Recycle Bin items for you, on the schedule below."
            : "Storage Sense is a Windows feature that frees space by itself: it clears temporary files and old " +
              "Recycle Bin items. Turn it on to let Windows do this automatically.";
        // PolicyOn is nullable: true or false adds a sentence about the organisation's setting,
        // and null adds nothing.
        if (s.PolicyOn == true) what += " Your organisation has turned it on for this PC.";
        else if (s.PolicyOn == false) what += " Your organisation has turned it off for this PC.";

        var desc = Ui.Text(what, "Belrivel.Muted");
        desc.TextWrapping = TextWrapping.Wrap;
        _sense.Children.Add(Ui.Margin(desc, 0, 4, 0, 10));

        var toggle = Target(
            Ui.Small(on ? "Turn off" : "Turn on",
                     on ? "Belrivel.SecondaryButton" : "Belrivel.PrimaryButton",
                     async () =>
                     {
                         // on is captured from the state this card was drawn with, so a click asks
                         // for the opposite of what was shown; the state is then reread and the
                         // card redrawn, with the message coloured as an error when ok is false.
                         var want = !on;
                         var (ok, msg) = await Task.Run(() => StorageSense.SetEnabled(want));
                         var now = await Task.Run(StorageSense.Read);
                         RenderSense(now, msg, !ok);
                     }),
            on ? "Turn Storage Sense off" : "Turn Storage Sense on");
        toggle.IsEnabled = s.CanToggle;
        if (!s.CanToggle) toggle.ToolTip = "Managed by your organisation";
        toggle.Margin = new Thickness(0, 0, 16, 6);

        var howOften = Ui.Text("Run Storage Sense", "Belrivel.Body");
        howOften.VerticalAlignment = VerticalAlignment.Center;
        howOften.Margin = new Thickness(0, 0, 8, 6);

        // IndexOf gives -1 when the current cadence is not in Cadences, and Math.Max turns that
        // into the first entry.
        var idx = Math.Max(0, Array.IndexOf(StorageSense.Cadences, s.EffectiveCadence));
        // combo is declared first so the selection callback can refer to it; by the time the
        // callback runs it has been assigned.
        ComboBox? combo = null;
        combo = Target(Ui.Combo(StorageSense.Cadences.Select(StorageSense.CadenceLabel), idx, async i =>
        {
            var cadence = StorageSense.Cadences[i];
            // Picking the cadence that is already in effect writes nothing.
            if (cadence == s.EffectiveCadence) return;
            try
            {
                // The combo is not enabled again here, because RenderSense replaces it with a new
                // one.
                combo!.IsEnabled = false;
                var (ok, msg) = await Task.Run(() => StorageSense.SetCadence(cadence));
                var now = await Task.Run(StorageSense.Read);
                RenderSense(now, msg, !ok);
            }
            catch (Exception ex) { Log.Error("boost.sense.ui", ex); }
        }), "How often Storage Sense runs");
        combo.MinWidth = 190;
        combo.Margin = new Thickness(0, 0, 0, 6);
        combo.IsEnabled = s.CanSetCadence;
        if (!s.CanSetCadence) combo.ToolTip = "Managed by your organisation";

        _sense.Children.Add(Ui.Wrap(toggle, howOften, combo));

        // A message is passed only after a toggle or cadence change; it is shown green on success
        // and red on failure.
        if (!string.IsNullOrEmpty(message))
        {
            var note = Ui.Text(message, "Belrivel.Muted");
            note.TextWrapping = TextWrapping.Wrap;
            note.SetResourceReference(TextBlock.ForegroundProperty, error ? "Belrivel.Danger" : "Belrivel.Safe");
            _sense.Children.Add(Ui.Margin(note, 0, 2, 0, 8));
        }

        var where = Ui.Text("What it deletes from Downloads and the Recycle Bin, and after how many days, is set " +
                            "in Windows Settings.", "Belrivel.Muted");
        where.TextWrapping = TextWrapping.Wrap;
        where.FontSize = 12;
        _sense.Children.Add(Ui.Margin(where, 0, 4, 0, 8));

        // These ms-settings URIs open the matching pages of Windows Settings.
        _sense.Children.Add(Ui.Wrap(
            Ui.Margin(Target(Ui.Small("Open Storage Sense", "Belrivel.SecondaryButton",
                                      () => Ui.Open("ms-settings:storagesense")),
                             "Open Storage Sense in Windows Settings"),
                0, 0, 8, 6),
            Ui.Margin(Target(Ui.Small("Storage settings", "Belrivel.SecondaryButton",
                                      () => Ui.Open("ms-settings:storagepolicies")), "Open storage settings"),
                0, 0, 8, 6),
            Ui.Margin(Target(Ui.Small("Cleanup recommendations", "Belrivel.SecondaryButton",
                                      () => Ui.Open("ms-settings:storagerecommendations")),
                             "Open cleanup recommendations"),
                0, 0, 0, 6)));
    }
}
