/*
 * Builds WPF elements in code, in a fluent style. Extension methods set a style, brush or margin
 * and return the same element so calls can be chained. Factory methods build text blocks, buttons,
 * chips, panels, inputs and a scrolling page wrapper. Colours, fonts and styles are attached with
 * SetResourceReference against "Belrivel.*" keys instead of being assigned as values, so they
 * follow whichever resource dictionaries are loaded. The class also opens web links, copies to the
 * clipboard with retries, and provides a status line that collapses while it is empty.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Belrivel.Core;

namespace Belrivel.Shield;

internal static class Ui
{
    /// <summary>
    /// Binds the property to a resource key instead of a fixed value, so the element picks up a
    /// later change to that resource; returns the same element so the call can be chained.
    /// </summary>
    public static T Brush<T>(this T el, DependencyProperty dp, string key)
        where T : FrameworkElement
    {
        el.SetResourceReference(dp, key);
        return el;
    }

    public static T Styled<T>(this T el, string styleKey)
        where T : FrameworkElement
    {
        // The style is a resource reference too, so replacing the "Belrivel.*" dictionaries
        // restyles elements that already exist.
        el.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
        return el;
    }

    /// <summary>
    /// Replaces the whole margin, and every side not passed becomes 0, so Gap(top: 4) also clears
    /// any left margin set earlier.
    /// </summary>
    public static T Gap<T>(this T el, double left = 0, double top = 0, double right = 0, double bottom = 0)
        where T : FrameworkElement
    {
        el.Margin = new Thickness(left, top, right, bottom);
        return el;
    }

    public static Border Card(UIElement child) => new Border { Child = child }.Styled("Belrivel.Card");

    public static TextBlock Text(string s, string style = "Belrivel.Body") =>
        new TextBlock { Text = s }.Styled(style);

    public static TextBlock Title(string s) => Text(s, "Belrivel.PageTitle");

    public static TextBlock Subtitle(string s) => Text(s, "Belrivel.PageSubtitle");

    public static TextBlock CardTitle(string s) => Text(s, "Belrivel.CardTitle");

    public static TextBlock Muted(string s) => Text(s, "Belrivel.Muted");

    public static TextBlock Section(string s) => Text(s, "Belrivel.SectionLabel");

    public static TextBlock Icon(string glyph, double size = 18, string brush = "Belrivel.Primary")
    {
        var b = new TextBlock { Text = glyph, FontSize = size }.Styled("Belrivel.Icon");
        // Set after Styled as a local resource reference, so this brush takes precedence over any
        // foreground the "Belrivel.Icon" style sets.
        b.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return b;
    }

    public static Button Button(string label, string style, RoutedEventHandler click, string? glyph = null)
    {
        // Without a glyph the plain label string is the content; with one, the content is a
        // horizontal panel of glyph and then label.
        object content = label;
        if (glyph != null)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var g = new TextBlock
            {
                Text = glyph,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            // Only the glyph gets the icon font; the label TextBlock inherits the button's font
            // from its style.
            g.SetResourceReference(TextBlock.FontFamilyProperty, "Belrivel.Icons");
            panel.Children.Add(g);
            panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            content = panel;
        }
        var b = new Button { Content = content }.Styled(style);
        b.Click += click;
        return b;
    }

    public static Button Primary(string label, RoutedEventHandler click, string? glyph = null) =>
        Button(label, "Belrivel.PrimaryButton", click, glyph);

    public static Button Secondary(string label, RoutedEventHandler click, string? glyph = null) =>
        Button(label, "Belrivel.SecondaryButton", click, glyph);

    public static Button Danger(string label, RoutedEventHandler click, string? glyph = null) =>
        Button(label, "Belrivel.DangerButton", click, glyph);

    public static Button Small(string label, RoutedEventHandler click, string? glyph = null)
    {
        var b = Secondary(label, click, glyph);
        // Local values override whatever padding and font size the secondary button style
        // provides, giving a compact variant of that button.
        b.Padding = new Thickness(10, 3, 10, 3);
        b.FontSize = 12;
        return b;
    }

    public static Border Chip(string text, string fgKey, string bgKey)
    {
        var t = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        t.SetResourceReference(TextBlock.ForegroundProperty, fgKey);
        t.SetResourceReference(TextBlock.FontFamilyProperty, "Belrivel.Font");
        // The margin is set locally before Styled, so it wins over any margin in the
        // "Belrivel.Chip" style and spaces consecutive chips 6 units apart.
        var border = new Border { Child = t, Margin = new Thickness(0, 0, 6, 0) }.Styled("Belrivel.Chip");
        border.SetResourceReference(Border.BackgroundProperty, bgKey);
        return border;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    public static StackPanel Column(params UIElement[] children)
    {
        var s = new StackPanel();
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    public static WrapPanel Wrap(params UIElement[] children)
    {
        var w = new WrapPanel();
        foreach (var c in children)
        {
            // Default spacing of 8 right and 6 bottom is applied only to elements whose margin is
            // all zero. For example, a Chip already carries (0,0,6,0) and keeps it, and anything
            // given a Gap keeps its own margin.
            if (c is FrameworkElement fe && fe.Margin == default)
                fe.Margin = new Thickness(0, 0, 8, 6);
            w.Children.Add(c);
        }
        return w;
    }

    public static TextBox Input(string? hint = null, bool multiline = false)
    {
        var b = new TextBox
        {
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        }.Styled("Belrivel.TextBox");
        if (multiline)
        {
            b.AcceptsReturn = true;
            b.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        // The hint appears only as a tooltip; WithPlaceholder is the way to show in-box
        // placeholder text.
        if (hint != null) b.ToolTip = hint;
        return b;
    }

    /// <summary>
    /// Wraps a TextBox in a Grid with a placeholder overlay.
    /// The placeholder hides as soon as the box has text. Bare WPF TextBox has no placeholder.
    /// </summary>
    public static Grid WithPlaceholder(TextBox box, string placeholder)
    {
        var grid = new Grid();
        var ph = new TextBlock
        {
            Text = placeholder,
            IsHitTestVisible = false,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(11, 7, 11, 0),
            FontSize = 13,
        };
        ph.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.TextHint");
        ph.SetResourceReference(TextBlock.FontFamilyProperty, "Belrivel.Font");

        // The box is added before the placeholder so the placeholder draws on top of it in the
        // same cell; IsHitTestVisible = false lets clicks and focus reach the box underneath.
        grid.Children.Add(box);
        grid.Children.Add(ph);
        box.TextChanged += (_, _) => ph.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        // TextChanged fires only on later edits, so the initial visibility is set here for a box
        // that already holds text.
        ph.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        return grid;
    }

    public static CheckBox Check(string label, bool isChecked)
    {
        var c = new CheckBox { Content = label, IsChecked = isChecked, Margin = new Thickness(0, 0, 14, 6), VerticalContentAlignment = VerticalAlignment.Center };
        c.SetResourceReference(CheckBox.ForegroundProperty, "Belrivel.Text");
        c.SetResourceReference(CheckBox.FontFamilyProperty, "Belrivel.Font");
        return c;
    }

    /// <summary>
    /// Disabling horizontal scrolling constrains the content to the viewport width, so wrapping
    /// text wraps instead of widening the page.
    /// </summary>
    public static ScrollViewer ScrollPage(UIElement content) => new ScrollViewer
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Content = new Border { Padding = new Thickness(12), Child = content },
    };

    /// <summary>
    /// Renders a bulleted list, one row per item.
    /// </summary>
    public static void Bullets(Panel into, IEnumerable<string> items, string style = "Belrivel.Body")
    {
        foreach (var line in items)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // The fixed 14-unit first column holds the bullet, and the second column takes the
            // remaining width, so every item's text starts at the same indent.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            var dot = Text("•", style);
            var tb = Text(line, style);
            Grid.SetColumn(tb, 1);
            row.Children.Add(dot);
            row.Children.Add(tb);
            into.Children.Add(row);
        }
    }

    /// <summary>
    /// Opens an https/http URL in the default browser. Silently ignores anything else —
    /// we don't hand non-web schemes to the shell.
    /// </summary>
    public static void OpenUrl(string url)
    {
        // Relative paths and non-http schemes such as file: fail this check and return without
        // logging anything.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try
        {
            // UseShellExecute hands the normalized absolute URI to the shell, which opens it with
            // the default handler; a failure is logged instead of thrown to the caller.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Write("shield.ui", "open url: " + ex.Message); }
    }

    /// <summary>
    /// Clipboard writes can fail transiently when another process owns it (e.g. a
    /// clipboard-history tool). Retries; returns whether it stuck.
    /// </summary>
    public static bool Copy(string text)
    {
        // Makes up to 5 attempts and sleeps 60 ms after each failure, so a clipboard that stays
        // locked blocks the calling thread for about 300 ms before this returns false. Only
        // COMException is retried; any other exception propagates.
        for (int i = 0; i < 5; i++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                Thread.Sleep(60);
            }
        }
        return false;
    }

    /// <summary>
    /// Reusable status line for page actions: hidden until it has text to show.
    /// </summary>
    public static TextBlock Status() => new TextBlock
    {
        Visibility = Visibility.Collapsed,
        Margin = new Thickness(0, 8, 0, 0),
    }.Styled("Belrivel.Muted");

    public static void Show(this TextBlock status, string text, string brush = "Belrivel.TextMuted")
    {
        // Callers clear the line with Show(""), which collapses it again.
        status.Text = text;
        // The brush is reapplied on every call, so an error colour from one message does not carry
        // over to the next message that uses the default muted brush.
        status.SetResourceReference(TextBlock.ForegroundProperty, brush);
        status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
}
