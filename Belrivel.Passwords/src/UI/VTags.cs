using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Belrivel.Core;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Items;

using System.IO;
using System.Windows.Automation;

namespace Belrivel.Passwords.UI;

/// <summary>
/// Shared helpers for the vault item tags: the chips a row carries, and the sheet that edits them. A tag is matched as the
/// same text regardless of letter case, so a tag typed "doctor" on one item and "Doctor" on another read as one label
/// everywhere.
/// </summary>
internal static class VTags {
    public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null tag means no filter, so every item matches.
    /// </summary>
    public static bool Has(IReadOnlyList<string>? tags, string tag) => tag == null || (tags != null && tags.Any(t => Same(t, tag)));

    public static bool Matches(IReadOnlyList<string>? tags, string q) {
        // A leading "#" lets a user search "#doc" the same as "doc". An empty or all-space query
        // matches nothing.
        q = q.Trim().TrimStart('#');
        // This is a substring match, so "doc" matches a "doctor" tag.
        return q.Length > 0 && tags != null && tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A quiet label chip, for the rows: 11.5px like the vault's other caption text, and no hover brush (a tag chip
    /// is not a control). onDark draws white text on a translucent black fill, for a chip shown over a photo.</summary>
    public static Border Chip(string tag, bool onDark = false) {
        var t = new TextBlock { Text = tag, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 160 };
        if (onDark) { t.Foreground = Brushes.White; }
        else { t.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Primary"); }
        t.SetResourceReference(TextBlock.FontFamilyProperty, "Belrivel.Font");
        // Text is capped at 160px with an ellipsis, so a long tag cannot widen a row. Screen
        // readers get the full text from the strip's name.
        var b = new Border { Child = t, CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 1, 7, 2), Margin = new Thickness(0, 2, 4, 0) };
        if (onDark) { b.Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)); }
        else { b.SetResourceReference(Border.BackgroundProperty, "Belrivel.NavSelected"); }
        return b;
    }

    /// <summary>A row's tags as chips, at most <paramref name="max"/> of them and a "+N" chip for the rest; null for a row
    /// with no tags. onDark is for chips drawn over a photo.</summary>
    public static WrapPanel? Chips(IReadOnlyList<string>? tags, bool onDark = false, int max = 6) {
        if (tags == null || tags.Count == 0) return null;
        var wp = new WrapPanel();
        foreach (var t in tags.Take(max)) wp.Children.Add(Chip(t, onDark));
        // With 9 tags and max 6, six chips are shown and then "+3".
        if (tags.Count > max) wp.Children.Add(Chip("+" + (tags.Count - max), onDark));
        AutomationProperties.SetName(wp, "Tags: " + string.Join(", ", tags));   // one label for the whole strip, not one per chip
        return wp;
    }

    /// <summary>Every tag the vault already uses, with how many items carry each one; empty when the vault is not unlocked
    /// or the list could not be read.</summary>
    public static IReadOnlyList<(string Tag, int Count)> All() {
        try {
            // A vault that is not unlocked returns empty rather than calling AllTags.
            return VaultService.Session.State != VaultState.Unlocked ? Array.Empty<(string, int)>() : VaultService.Session.AllTags();
        } catch (Exception ex) when (ex is VaultException or IOException or UnauthorizedAccessException) {
            Log.Write("vault", "tags list failed: " + ex.GetType().Name);
            return Array.Empty<(string, int)>();
        }
    }

    /// <summary>The tag-editor sheet, for <paramref name="itemName"/>; the caller saves the returned tags. Null when closed.</summary>
    public static IReadOnlyList<string>? Edit(DependencyObject from, string itemName, IReadOnlyList<string>? current) {
        var w = new TagEditorDialog(itemName, current);
        // Tags is read only when the dialog returned true. A closed or cancelled sheet gives null,
        // which is not the same as an empty list.
        return VaultWindow.ShowFor(Window.GetWindow(from), w) == true ? w.Tags : null;
    }
}
