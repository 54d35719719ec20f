using System.Windows;
using System.Windows.Controls;

namespace Belrivel.Passwords.UI;

/// <summary>
/// The row of tags over the Vault's sections: "All" and one button per tag in use. Choosing one shows
/// only what carries it; hidden while the Vault has no tags.
/// </summary>
internal sealed class TagFilterBar : WrapPanel
{
    /// <summary>The chosen tag; null shows everything.</summary>
    public string? Selected { get; private set; }

    /// <summary>Raised when the user chooses another tag (not by Refresh or Clear).</summary>
    public event Action? SelectionChanged;

    public TagFilterBar()
    {
        Margin = new Thickness(0, 0, 0, 10);
        Visibility = Visibility.Collapsed;
    }

    /// <summary>Reads the tags in use again; a chosen tag that nothing carries any more is let go.</summary>
    public void Refresh()
    {
        IReadOnlyList<(string Tag, int Count)> all = VTags.All();
        if (Selected != null && !all.Any(t => VTags.Same(t.Tag, Selected))) Selected = null;
        Children.Clear();
        Visibility = all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (all.Count == 0) return;
        Children.Add(Chip("All", null));
        foreach ((string tag, int count) in all) Children.Add(Chip($"{tag} ({count})", tag));
    }

    /// <summary>Back to no filter, with no tags drawn (the Vault locked).</summary>
    public void Clear()
    {
        Selected = null;
        Children.Clear();
        Visibility = Visibility.Collapsed;
    }

    private Button Chip(string label, string? tag)
    {
        bool on = tag == null ? Selected == null : Selected != null && VTags.Same(Selected, tag);
        Button b = VUi.Btn(label, on ? "Belrivel.PrimaryButton" : "Belrivel.SecondaryButton", () =>
        {
            if (on) return;
            Selected = tag;
            Refresh();
            SelectionChanged?.Invoke();
        }, (tag == null ? "Show everything" : "Show only what is tagged " + tag) + (on ? ", selected" : ""));
        b.Margin = new Thickness(0, 0, 6, 6);
        return b;
    }
}
