using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.Boost;

/// <summary>
/// Small builders shared by every Boost page. Everything resolves theme keys
/// dynamically, so the pages switch dark/light without being rebuilt.
/// </summary>
internal static class Ui
{
    /// <summary>Closing line for confirms of changes that have no way back.</summary>
    public const string CannotUndo = "This cannot be undone.";

    public static TextBlock Text(string text, string style = "Belrivel.Body")
    {
        var t = new TextBlock { Text = text };
        t.SetResourceReference(FrameworkElement.StyleProperty, style);
        return t;
    }

    // Single-line text: trimmed with an ellipsis when too long.
    public static TextBlock Line(string text, string style = "Belrivel.Body")
    {
        var t = Text(text, style);
        t.TextWrapping = TextWrapping.NoWrap;
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.ToolTip = text;                // full text still available on hover
        return t;
    }

    public static TextBlock Colored(TextBlock t, string brushKey)
    {
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return t;
    }

    public static T Margin<T>(T e, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement
    { e.Margin = new Thickness(left, top, right, bottom); return e; }

    public static Border Card(UIElement child)
    {
        var b = new Border { Child = child };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Card");
        return b;
    }

    /// <summary>Card with a tinted background so status reads at a glance.</summary>
    public static Border SoftCard(UIElement child, Severity s)
    {
        var b = Card(child);
        b.SetResourceReference(Border.BackgroundProperty, ThemeManager.SeveritySoftBrushKey(s));
        return b;
    }

    public static Border Divider(double top = 8)
    {
        var b = new Border { Height = 1, Margin = new Thickness(0, top, 0, 0) };
        b.SetResourceReference(Border.BackgroundProperty, "Belrivel.Border");
        return b;
    }

    /// <summary>A colored pill badge tinted by severity. Filled draws it solid; padded and compact
    /// widen or tighten it; collapseWhenEmpty hides it while the text is empty.</summary>
    public static Border Chip(string text, Severity s, bool small = true, bool filled = false, bool padded = false,
        bool compact = false, bool collapseWhenEmpty = false)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = small ? 11 : 12.5,
            FontWeight = FontWeights.SemiBold,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, ThemeManager.SeverityBrushKey(s));

        // The right margin spaces chips placed side by side in a row or wrap panel.
        var b = new Border { Child = t, Margin = new Thickness(0, 0, 6, 0) };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Chip");
        b.SetResourceReference(Border.BackgroundProperty, ThemeManager.SeveritySoftBrushKey(s));
        if (filled)
        {
            b.SetResourceReference(Border.BackgroundProperty, ThemeManager.SeverityBrushKey(s));
            t.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Surface");
        }
        if (padded) b.Padding = new Thickness(10, 3, 10, 3);
        if (compact) { b.Padding = new Thickness(6, 1, 6, 1); t.FontSize = 10.5; }
        if (collapseWhenEmpty && string.IsNullOrEmpty(text)) b.Visibility = Visibility.Collapsed;
        return b;
    }

    public static TextBlock Icon(string glyph, double size = 18, string brush = "Belrivel.Primary")
    {
        var t = Text(glyph, "Belrivel.Icon");
        t.FontSize = size;
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    public static TextBlock SectionLabel(string text) => Text(text.ToUpperInvariant(), "Belrivel.SectionLabel");

    /// <summary>Two-column row: grows on the left, optional control pinned right.</summary>
    public static Grid Row(UIElement left, UIElement right, double gap = 10)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Both cells are centred vertically so a short control lines up with multi-line text.
        if (left is FrameworkElement le) le.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(left);

        if (right is not null)
        {
            if (right is FrameworkElement re)
            {
                re.VerticalAlignment = VerticalAlignment.Center;
                // The gap is applied only when a right element exists. A null right leaves a
                // single star column filling the row.
                re.Margin = new Thickness(gap, 0, 0, 0);
            }
            Grid.SetColumn(right, 1);
            g.Children.Add(right);
        }
        return g;
    }

    /// <summary>Grid with columns given as "*", "n*", "auto" or pixel widths, for label / value listings.</summary>
    public static Grid Columns(params string[] widths)
    {
        var g = new Grid();
        foreach (var w in widths)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w == "*" ? new GridLength(1, GridUnitType.Star)
                      : w.EndsWith('*') ? new GridLength(double.Parse(w.TrimEnd('*')), GridUnitType.Star)
                      : w == "auto" ? GridLength.Auto
                      : new GridLength(double.Parse(w)),
            });
        }
        return g;
    }

    public static T At<T>(T e, int column = 0) where T : UIElement
    { Grid.SetColumn(e, column); return e; }

    public static StackPanel Stack(params UIElement[] children)
    {
        var s = new StackPanel();
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    public static WrapPanel Wrap(params UIElement[] children)
    {
        var w = new WrapPanel();
        foreach (var c in children) w.Children.Add(c);
        return w;
    }

    public static Button Button(string text, string style, Action onClick)
    {
        var b = new Button { Content = text };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        // Exceptions from the handler are logged here. Otherwise they would reach the dispatcher
        // from a Click event.
        b.Click += (_, _) => { try { onClick(); } catch (Exception ex) { Log.Error("boost.ui", ex); } };
        return b;
    }

    public static Button Primary(string text, Action onClick) => Button(text, "Belrivel.PrimaryButton", onClick);
    public static Button Secondary(string text, Action onClick) => Button(text, "Belrivel.SecondaryButton", onClick);

    /// <summary>Compact action used on rows and cards.</summary>
    public static Button Small(string text, string style, Func<Task> onClick)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), FontSize = 12.5 };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        // The handler is an async void lambda, so the try must sit inside it. Errors after the
        // first await are caught here too.
        b.Click += async (_, _) => { try { await onClick(); } catch (Exception ex) { Log.Error("boost.ui", ex); } };
        return b;
    }

    /// <summary>
    /// This wraps a synchronous action as an already-completed task so both overloads share one
    /// click path.
    /// </summary>
    public static Button Small(string text, string style, Action onClick)
        => Small(text, style, () => { onClick(); return System.Threading.Tasks.Task.CompletedTask; });

    /// <summary>Borderless text link used in headers and footers.</summary>
    public static Button Link(string text, Action onClick)
    {
        var tb = new TextBlock { Text = text, TextDecorations = TextDecorations.Underline, FontSize = 12.5 };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Primary");
        var b = new Button
        {
            Content = tb,
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
            },
        };
        b.Click += (_, _) => { try { onClick(); } catch (Exception ex) { Log.Error("boost.ui", ex); } };
        return b;
    }

    public static CheckBox Check(string text, bool value, Action<bool>? onChange, string style = "Belrivel.Body")
    {
        var tb = Text(text, style);
        tb.TextWrapping = TextWrapping.Wrap;          // long descriptions wrap instead of clipping
        var c = new CheckBox { Content = tb, IsChecked = value, VerticalContentAlignment = VerticalAlignment.Center };
        // Handlers attach after IsChecked is set, so the initial value does not fire onChange.
        if (onChange is not null)
        {
            c.Checked += (_, _) => onChange(true);
            c.Unchecked += (_, _) => onChange(false);
        }
        return c;
    }

    public static ComboBox Combo(IEnumerable<string> items, int selected, Action<int> onChange)
    {
        var c = new ComboBox { MinWidth = 110, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        foreach (var i in items) c.Items.Add(i);
        // The selection is set before SelectionChanged is hooked, so the initial index does not
        // call onChange.
        c.SelectedIndex = selected;
        // A cleared selection gives index -1, which is not passed on.
        c.SelectionChanged += (_, _) => { if (c.SelectedIndex >= 0) onChange(c.SelectedIndex); };
        return c;
    }

    public static TextBox TextBox(string value = "")
    {
        var t = new TextBox { Text = value };
        t.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.TextBox");
        return t;
    }

    public static ProgressBar Progress(bool indeterminate = false)
    {
        var b = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, IsIndeterminate = indeterminate, BorderThickness = new Thickness(0) };
        b.SetResourceReference(Control.ForegroundProperty, "Belrivel.Primary");
        b.SetResourceReference(Control.BackgroundProperty, "Belrivel.SurfaceVariant");
        return b;
    }

    /// <summary>
    /// A rounded usage bar: coloured fill over a track, the fill's width following
    /// the track's size times <paramref name="fraction"/>.
    /// </summary>
    public static Border UsageBar(double fraction, double height = 6)
    {
        // The fraction is clamped to 0..1 so the fill never overflows the track or goes negative.
        fraction = Math.Clamp(fraction, 0, 1);
        var fill = new Border
        {
            CornerRadius = new CornerRadius(height / 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Below 0.75 the fill is primary, below 0.9 it is warning, and otherwise it is danger. For
        // example, 0.8 is warning.
        fill.SetResourceReference(Border.BackgroundProperty, fraction < 0.75 ? "Belrivel.Primary"
            : fraction < 0.9 ? "Belrivel.Warning" : "Belrivel.Danger");

        var track = new Border { Height = height, CornerRadius = new CornerRadius(height / 2) };
        track.Child = fill;
        track.SetResourceReference(Border.BackgroundProperty, "Belrivel.SurfaceVariant");
        // The fill width is known only once the track is measured. For example, a 200 px track at
        // 0.8 gets a 160 px fill, and resizing the track recomputes it.
        track.SizeChanged += (_, e) => fill.Width = Math.Max(0, e.NewSize.Width * fraction);
        return track;
    }

    public static bool Confirm(DependencyObject? owner, string title, string body)
    {
        // Dialogs are owned by the window hosting the element, falling back to the main window.
        // Without either, the dialog is shown without an owner.
        var win = owner is null ? null : Window.GetWindow(owner);
        win ??= Application.Current?.MainWindow;
        // No is the default button, so pressing Enter on the prompt does not apply a change.
        return BelrivelDialog.Show(win, body, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// The "is this safe" confirm shared by every page.
    /// <paramref name="whatChanges"/> says what will change. <paramref name="undo"/>
    /// says how the change is reversed and is appended when not blank; pass an empty
    /// string when there is no way back (<paramref name="canUndo"/> is the same text by
    /// another name). When <paramref name="needsAdmin"/> is set (or heavy, machineWide, after:
    /// the same warning by other names) the prompt warns that administrator approval follows.
    /// </summary>
    public static bool ConfirmChange(DependencyObject? owner, string title, string whatChanges,
        string undo = "", bool needsAdmin = false, bool heavy = false, string? canUndo = null,
        bool machineWide = false, bool after = false)
    {
        undo = canUndo ?? undo;
        needsAdmin |= heavy || machineWide || after;
        // For example, whatChanges "Remove X. " with an empty undo and needsAdmin set gives
        // "Remove X.\n\nWindows will ask for administrator approval next.\n\nContinue?".
        var text = whatChanges.TrimEnd();
        // A blank or whitespace undo adds nothing, which is how callers mark a change with no way
        // back.
        if (!string.IsNullOrWhiteSpace(undo)) text += "\n\n" + undo.Trim();
        if (needsAdmin) text += "\n\nWindows will ask for administrator approval next.";
        return Confirm(owner, title, text + "\n\nContinue?");
    }

    /// <summary>The standard closing line for a change that can be reversed later.</summary>
    public static string CanUndo(string how = "")
        => "You can undo this later" + (how.Length > 0 ? " (" + how + ")" : "") + " in Settings > System changes.";

    public static void Info(DependencyObject? owner, string title, string body)
    {
        var win = owner is null ? null : Window.GetWindow(owner);
        win ??= Application.Current?.MainWindow;
        BelrivelDialog.Show(win, body, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static IntPtr OwnerHandle(DependencyObject? owner)
    {
        try
        {
            var win = owner is null ? null : Window.GetWindow(owner);
            win ??= Application.Current?.MainWindow;
            // This gives IntPtr.Zero when no window is found or the lookup throws, so callers
            // always get a value.
            return win is null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(win).Handle;
        }
        catch { return IntPtr.Zero; }
    }

    /// <summary>Open a URL or program; logs instead of crashing when the target is gone.</summary>
    public static bool Open(string target, string? args = null)
    {
        try
        {
            // UseShellExecute lets URLs and documents open in their associated program instead of
            // being run as executables.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target)
            { UseShellExecute = true, Arguments = args ?? "" });
            return true;
        }
        catch (Exception ex) { Log.Write("boost.open", $"{target}: {ex.Message}"); return false; }
    }

    /// <summary>Reveal a path in Explorer (selects the file), or just open the folder.</summary>
    public static void OpenLocation(string path)
        => ShellOpen.OpenLocation(path, "boost.open");

    public static StackPanel PageRoot(UserControl page)
    {
        var root = new StackPanel { Margin = new Thickness(12) };
        page.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = root,
        };
        page.SetResourceReference(Control.BackgroundProperty, "Belrivel.Bg");
        return root;
    }

    /// <summary>
    /// Page-level tab strip. Children are expensive to build (store lists, hundreds
    /// of checklist rows), so each tab's content is built the first time it is
    /// shown and kept afterwards. The chosen tab is remembered so a page reopens
    /// where the user left it.
    /// </summary>
    public static FrameworkElement Tabs(string settingsKey, params (string Id, string Label, Func<FrameworkElement> Build)[] tabs)
    {
        // tabs must hold at least one entry, because tabs[0] supplies the default. A stored id
        // that no longer matches any tab falls back to the first tab.
        var current = Settings.Get(settingsKey, tabs[0].Id);
        if (tabs.All(t => t.Id != current)) current = tabs[0].Id;

        var built = new Dictionary<string, FrameworkElement>();
        var buttons = new List<(string Id, Button B)>();
        var body = new ContentControl { Focusable = false };

        void Select(string id)
        {
            current = id;
            // Failing to persist the choice must not block switching tabs, so the error is
            // swallowed.
            try { Settings.Set(settingsKey, id); } catch { }
            foreach (var (bid, b) in buttons)
                b.SetResourceReference(FrameworkElement.StyleProperty,
                    bid == id ? "Belrivel.PrimaryButton" : "Belrivel.SecondaryButton");

            // Content is built once per id and reused on every later visit. A build that threw
            // caches its error text too, so it is not retried until the page is rebuilt.
            if (!built.TryGetValue(id, out var content))
            {
                var t = tabs.First(x => x.Id == id);
                try { content = t.Build(); }
                catch (Exception ex)
                {
                    Log.Error("boost.tab:" + id, ex);
                    content = Text("This section could not be opened: " + ex.Message, "Belrivel.Muted");
                }
                built[id] = content;
            }
            body.Content = content;
        }

        var strip = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        foreach (var t in tabs)
        {
            var b = new Button { Content = t.Label, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 6), FontSize = 12.5 };
            var id = t.Id;
            b.Click += (_, _) => Select(id);
            buttons.Add((id, b));
            strip.Children.Add(b);
        }

        var stack = new StackPanel();
        stack.Children.Add(strip);
        stack.Children.Add(body);
        // The initial Select runs after every button exists, so the active tab's button gets the
        // primary style on first show.
        Select(current);
        return stack;
    }

    // ================================================ virtualized list

    /// <summary>
    /// Virtualized, wheel-forwarding list for the app and driver tables.
    ///
    /// Rows are built by <see cref="RowPresenter"/> from <paramref name="rowFactory"/>
    /// and recycled as the list scrolls. The wheel handler below makes every wheel
    /// event either scroll the list or, once the list cannot scroll further in that
    /// direction, bubble to the page.
    /// </summary>
    public static System.Windows.Controls.ListBox VirtualList(System.Collections.IEnumerable items,
        Func<object, System.Windows.FrameworkElement> rowFactory, double maxHeight = 460, double? height = null)
    {
        // The list itself takes no focus, and neither do its items (set in the container style
        // below). Rows are still built by RowPresenter through the item template.
        var lb = new System.Windows.Controls.ListBox
        {
            ItemsSource = items,
            MaxHeight = height ?? maxHeight,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Focusable = false,
        };
        System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(
            lb, System.Windows.Controls.ScrollBarVisibility.Disabled);
        // Recycling virtualization means a container is reused for a different item as the list
        // scrolls. RowPresenter's DataContextChanged rebuild keeps the reused row showing the
        // right item.
        System.Windows.Controls.ScrollViewer.SetCanContentScroll(lb, true);
        System.Windows.Controls.VirtualizingPanel.SetIsVirtualizing(lb, true);
        System.Windows.Controls.VirtualizingPanel.SetVirtualizationMode(
            lb, System.Windows.Controls.VirtualizationMode.Recycling);
        // Pixel scroll units move the list smoothly through tall rows instead of jumping a whole
        // item at a time.
        System.Windows.Controls.VirtualizingPanel.SetScrollUnit(
            lb, System.Windows.Controls.ScrollUnit.Pixel);

        var tpl = new System.Windows.DataTemplate();
        var provider = new System.Windows.FrameworkElementFactory(typeof(RowPresenter));
        provider.SetValue(RowPresenter.FactoryProperty, rowFactory);
        tpl.VisualTree = provider;
        lb.ItemTemplate = tpl;

        var style = new System.Windows.Style(typeof(System.Windows.Controls.ListBoxItem));
        style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.HorizontalContentAlignmentProperty,
            System.Windows.HorizontalAlignment.Stretch));
        style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.FocusableProperty, false));
        // This bare ContentPresenter template drops the default ListBoxItem chrome. Rows show no
        // selection or hover highlight, and their look comes entirely from the row factory.
        style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.TemplateProperty,
            new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ListBoxItem))
            { VisualTree = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)) }));
        lb.ItemContainerStyle = style;

        // Wheel must never be lost over a card's handlers. No scrollable range
        // left = bubble to the page; otherwise scroll the list.
        lb.PreviewMouseWheel += (s, e) =>
        {
            // This finds the ListBox's own ScrollViewer from its template. It returns null before
            // the template is applied, and then the wheel is left to default handling.
            var sv = FindScroll(lb);
            if (sv is null) return;
            // A positive Delta means the wheel moved up. At offset 0 an upward turn cannot scroll
            // the list, and at ScrollableHeight a downward turn cannot either.
            bool atTop = sv.VerticalOffset <= 0 && e.Delta > 0;
            bool atEnd = sv.VerticalOffset >= sv.ScrollableHeight && e.Delta < 0;
            // The list still has room in the wheel's direction, so the event is left alone and the
            // list scrolls itself.
            if (!atTop && !atEnd) return;
            // Marking the preview handled stops the list from swallowing the wheel. The event is
            // then raised again one level up so the page's ScrollViewer gets it.
            e.Handled = true;
            if (VisualTreeHelper.GetParent(lb) is not System.Windows.UIElement parent) return;
            var fwd = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = System.Windows.UIElement.MouseWheelEvent, Source = lb,
            };
            // A MouseWheel raised on the parent bubbles up from there, so it reaches the enclosing
            // page scroller without passing through the list again.
            parent.RaiseEvent(fwd);
        };
        return lb;
    }

    private static System.Windows.Controls.ScrollViewer? FindScroll(System.Windows.DependencyObject d)
    {
        // This is a depth-first search that returns the first ScrollViewer found, starting with d
        // itself.
        if (d is System.Windows.Controls.ScrollViewer sv) return sv;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var v = FindScroll(VisualTreeHelper.GetChild(d, i));
            if (v is not null) return v;
        }
        return null;
    }

    /// <summary>
    /// A row cell that builds its content from <see cref="Factory"/> for the current
    /// DataContext, and rebuilds whenever the DataContext or the factory changes.
    /// </summary>
    internal sealed class RowPresenter : System.Windows.Controls.ContentControl
    {
        public static readonly System.Windows.DependencyProperty FactoryProperty =
            System.Windows.DependencyProperty.Register("Factory", typeof(object), typeof(RowPresenter),
                new System.Windows.PropertyMetadata(null, (d, _) => ((RowPresenter)d).Rebuild()));
        public object? Factory { get => GetValue(FactoryProperty); set => SetValue(FactoryProperty, value); }

        public RowPresenter()
        {
            Focusable = false;
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            DataContextChanged += (_, _) => Rebuild();
        }

        private void Rebuild()
        {
            // A recycled or detached container gets a null DataContext; its content is cleared
            // rather than left showing a stale row.
            if (Factory is not Func<object, System.Windows.FrameworkElement> f || DataContext is null)
            { Content = null; return; }
            // If the factory throws, the failure is logged and the cell is left empty instead of
            // breaking the whole list.
            try { Content = f(DataContext); }
            catch (Exception ex) { Log.Error("boost.row", ex); Content = null; }
        }
    }
}
