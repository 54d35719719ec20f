using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// Free up space: everything that clears files, finds them, or points at the big ones.
/// </summary>
internal sealed class StoragePage : UserControl
{
    public StoragePage()
    {
        var panel = Ui.PageRoot(this);
        panel.Children.Add(Ui.Text("Storage", "Belrivel.PageTitle"));
        panel.Children.Add(Ui.Text("Free up space: clean temporary files, find big and duplicate files, and tidy your Downloads.", "Belrivel.PageSubtitle"));

        // A failure in the drive summary is logged and skipped so the rest of the page still
        // builds.
        try { panel.Children.Add(Ui.Margin(DrivesView.Summary(), 0, 8, 0, 10)); }
        catch (Exception e) { Log.Error("boost.storage", e); }

        // Each tab's view is created by a factory rather than built up front. The first argument
        // is the key the tabs helper receives for this tab set.
        panel.Children.Add(Ui.Tabs("boost.storage.tab",
            ("cleanup", "Deep cleanup", () => new CleanupView()),
            ("large", "Large files", () => new LargeFilesView()),
            ("dupes", "Duplicate files", () => new DuplicatesView()),
            ("downloads", "Downloads", () => new DownloadsView()),
            ("drives", "Drives & Storage Sense", () => new DrivesView())));
    }
}

/// <summary>Shared bits for the storage pages.</summary>
internal static class StorageUi
{
    public static TextBlock Status(string text = "")
    {
        var t = Ui.Text(text, "Belrivel.Muted");
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>
    /// When warn is false the foreground is cleared so the style colour applies again instead of a
    /// leftover danger colour. An empty text hides the block.
    /// </summary>
    public static void SetStatus(TextBlock t, string text, bool warn = false)
    {
        t.Text = text;
        if (warn) t.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Danger");
        else t.ClearValue(TextBlock.ForegroundProperty);
        t.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    public static Button Pill(string text, bool active, Action onClick)
    {
        // Active pills use the primary style, so a row of pills shows which one is selected.
        var b = Ui.Small(text, active ? "Belrivel.PrimaryButton" : "Belrivel.SecondaryButton", onClick);
        b.Margin = new(0, 0, 6, 6);
        b.Padding = new(10, 4, 10, 4);
        return b;
    }

    /// <summary>
    /// A progress area, hidden at first: the bar with its status line below it.
    /// </summary>
    public static (StackPanel Panel, ProgressBar Bar, TextBlock Status) ProgressBlock()
    {
        var bar = Ui.Progress();
        var lbl = Ui.Line("", "Belrivel.Muted");
        lbl.Margin = new(0, 6, 0, 0);
        // Starts collapsed; callers show the panel when work begins and set the bar and label
        // through the returned parts.
        return (new StackPanel { Margin = new(0, 10, 0, 0), Visibility = Visibility.Collapsed, Children = { bar, lbl } }, bar, lbl);
    }

    public static string TypeOf(string path)
    {
        // A name with no extension, or one ending in a dot, gives "File". Otherwise the type is
        // upper-cased, so "a.pdf" becomes "PDF file".
        var ext = Path.GetExtension(path).TrimStart('.');
        return ext.Length is 0 ? "File" : ext.ToUpperInvariant() + " file";
    }
}
