using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.App.Pages;

/// <summary>System changes: every change Belrivel made to Windows, newest first, with Undo on each
/// one that can be undone and Undo all.</summary>
public sealed class SystemChangesPage : UserControl
{
    /// <summary>
    /// The list is cleared and rebuilt on every Render, so no card survives from an earlier render.
    /// </summary>
    readonly StackPanel _list = new();
    /// <summary>
    /// The result line is not cleared by Render, so the last undo message stays visible after the
    /// list is redrawn.
    /// </summary>
    readonly TextBlock _result = T("", "Belrivel.Muted");
    readonly Button _undoAll;

    public SystemChangesPage()
    {
        _undoAll = Btn("Undo all", "Belrivel.SecondaryButton", UndoAll_Click);
        var page = new StackPanel { Margin = new Thickness(12), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(T("System changes", "Belrivel.PageTitle"));
        page.Children.Add(T("What Belrivel changed in Windows. Undo puts the earlier setting back.", "Belrivel.PageSubtitle"));
        page.Children.Add(_undoAll);
        page.Children.Add(_result);
        page.Children.Add(_list);
        Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Change events may arrive off the UI thread.
        Action changed = () => Dispatcher.BeginInvoke(Render);
        // The handler is attached on Loaded and removed on Unloaded, so the static event does not
        // keep a hidden page alive or redraw it.
        Loaded += (_, _) => { SystemChanges.Changed += changed; Render(); };
        Unloaded += (_, _) => SystemChanges.Changed -= changed;
    }

    private void Render()
    {
        _list.Children.Clear();
        // Sorted by WhenUtc descending, so the newest change is first.
        var all = SystemChanges.All().OrderByDescending(c => c.WhenUtc).ToList();
        // Undo all is enabled only when at least one change is still in place and has an undo
        // task, the same test each card uses for its Undo button.
        _undoAll.IsEnabled = all.Any(c => !c.Undone && c.UndoTaskId != null);
        if (all.Count == 0) _list.Children.Add(T("Belrivel has not changed any Windows settings.", "Belrivel.Body"));
        foreach (var c in all)
        {
            var panel = new StackPanel();
            panel.Children.Add(T(c.Title, "Belrivel.CardTitle"));
            // Shown in local time in the short "g" date and time form, e.g. the area, then the
            // time, then "undone" if it was reversed.
            panel.Children.Add(T($"{c.Area} · {c.WhenUtc.ToLocalTime():g}" + (c.Undone ? " · undone" : ""), "Belrivel.Muted"));
            if (c.Detail.Length > 0) panel.Children.Add(T(c.Detail, "Belrivel.Body"));
            if (!c.Undone && c.UndoTaskId != null)
            {
                // Each button captures the id of its own card.
                var id = c.Id;
                var undo = Btn(c.NeedsAdmin ? "Undo (Windows asks for permission)" : "Undo", "Belrivel.SecondaryButton", null);
                undo.Margin = new Thickness(0, 8, 0, 0);
                undo.Click += async (_, _) =>
                {
                    // After a success the button stays disabled. After a failure it is enabled
                    // again so the undo can be retried.
                    undo.IsEnabled = false;
                    var ok = await SystemChanges.UndoAsync(id);
                    _result.Text = ok ? "Undone: " + c.Title : "Could not undo: " + c.Title + ". The details are in the log.";
                    undo.IsEnabled = !ok;
                };
                panel.Children.Add(undo);
            }
            else if (c.UndoTaskId == null && !c.Undone)
                panel.Children.Add(T("This change cannot be undone from Belrivel.", "Belrivel.Muted"));
            var card = new Border { Child = panel };
            card.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Card");
            _list.Children.Add(card);
        }
    }

    private async void UndoAll_Click(object sender, RoutedEventArgs e)
    {
        _undoAll.IsEnabled = false;
        // For example, ok 1 and failed 0 give "1 change undone.", while ok 2 and failed 1 give "2
        // undone, 1 could not be undone."
        var (ok, failed) = await SystemChanges.UndoAllAsync();
        _result.Text = failed == 0 ? $"{ok} change{(ok == 1 ? "" : "s")} undone."
            : $"{ok} undone, {failed} could not be undone. The details are in the log.";
        // Render recomputes whether Undo all is enabled, so it stays disabled when nothing
        // undoable is left.
        Render();
    }

    static TextBlock T(string text, string style)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // A resource reference, not a fixed style, so the text restyles when the theme's resources
        // change.
        t.SetResourceReference(FrameworkElement.StyleProperty, style);
        return t;
    }

    static Button Btn(string text, string style, RoutedEventHandler? click)
    {
        var b = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8), HorizontalAlignment = HorizontalAlignment.Left };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        // A null handler leaves the button without a Click handler; per-card Undo buttons attach
        // theirs afterwards.
        if (click != null) b.Click += click;
        return b;
    }
}
