using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;

using Wpf = System.Windows;
using WpfControl = System.Windows.Controls.Control;

namespace Belrivel.Passwords.UI;

/// <summary>
/// Common shape of a tab inside the unlocked Vault: a status row (hidden while empty) over
/// content, plus the error plumbing every tab wants — single status area, colored, cleared when
/// the next action succeeds.
/// </summary>
internal abstract class VaultTab : StackPanel
{
    protected readonly TextBlock Status = VUi.Txt("", "Belrivel.Body");
    protected readonly CancellationTokenSource Cts = new();

    protected VaultTab()
    {
        Status.Visibility = Wpf.Visibility.Collapsed;
        Status.Margin = new Wpf.Thickness(0, 0, 0, 8);
    }

    /// <summary>The tag this tab is filtered to (the list only shows items carrying it); null shows
    /// every item. Set for the lifetime of the tab before the first Refresh — see TagView.</summary>
    public string? Filter { get; set; }

    protected string NothingTagged => $"Nothing tagged \"{Filter}\" here.";

    /// <summary>True once Shutdown has run. An in-flight background result checks it before it
    /// touches the controls below: locking the Vault rebuilds the whole tree (every tab), so a
    /// task that was already running may come back after this tab's controls were cleared.</summary>
    public bool IsShutDown { get; private set; }

    public abstract void Refresh();

    /// <summary>Called right before the tab is hidden (user switching pages), so an edit still
    /// sitting in a debounce buffer can be written out first (e.g. secure notes). No-op by default.</summary>
    public virtual void Leaving() { }

    /// <summary>Stop background work before the tree is thrown away. A tab's tasks capture this
    /// tab's controls; left running, they would poke at UI belonging to nobody.</summary>
    public virtual void Shutdown()
    {
        if (IsShutDown) return;
        // IsShutDown is set before cancelling, so a second call returns at once and background
        // results already see the flag.
        IsShutDown = true;
        // Cancellation reaches every task started with this tab's token; a source that is already
        // disposed is ignored.
        try { Cts.Cancel(); }
        catch (ObjectDisposedException)
        {
            // The source may already be disposed; there is nothing left to cancel.
        }
        // Children are removed so nothing of this tab stays in the visual tree being replaced.
        Children.Clear();
    }

    protected void ShowStatus(string text, string brush = "Belrivel.Danger")
    {
        Status.Text = text;
        Status.SetResourceReference(TextBlock.ForegroundProperty, brush);
        // An empty text hides the status row entirely, so a successful action clears an earlier
        // error.
        Status.Visibility = text.Length > 0 ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
    }

    /// <summary>Let the user hand files to this tab by dropping them anywhere on its page — the
    /// same path the file picker uses.</summary>
    protected void AcceptDrops(Func<string[], Task> onFiles)
    {
        AllowDrop = true;
        // Without a background the empty parts of the panel do not hit-test, and drops there would
        // not arrive.
        Background = System.Windows.Media.Brushes.Transparent;   // hit-testing needs a surface
        DragOver += (_, e) =>
        {
            // Only file drops are accepted; any other dragged data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += async (_, e) =>
        {
            // Nothing happens unless the drop carries at least one path; otherwise the event is
            // left unhandled.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            {
                e.Handled = true;
                await onFiles(paths);
            }
        };
    }

    protected static Grid HeaderRow(TextBlock summary, params FrameworkElement[] buttons)
    {
        summary.VerticalAlignment = Wpf.VerticalAlignment.Center;
        var row = VUi.Row(summary, buttons);
        row.Margin = new Wpf.Thickness(0, 0, 0, 6);
        return row;
    }
}
