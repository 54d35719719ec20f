using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Belrivel.Passwords.Vault.Format;

namespace Belrivel.Passwords.UI;

/// <summary>
/// The tag sheet of one item: its tags with a remove button each, a box to add one, and the tags the
/// Vault already uses to pick from. <see cref="Tags"/> is the edited set, read when the sheet returns true.
/// </summary>
internal sealed class TagEditorDialog : VaultWindow
{
    private readonly List<string> _tags;
    private readonly WrapPanel _current = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly WrapPanel _known = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBox _box = VUi.Box("New tag");
    private readonly TextBlock _knownLabel = VUi.Txt("Tags you already use", "Belrivel.SectionLabel");

    public IReadOnlyList<string> Tags { get; private set; } = Array.Empty<string>();

    public TagEditorDialog(string itemName, IReadOnlyList<string>? current) : base("Tags", true, 480)
    {
        _tags = (current ?? Array.Empty<string>()).ToList();
        Body.Children.Add(VUi.Txt("Tags", "Belrivel.CardTitle"));
        TextBlock help = VUi.Txt($"Tags of \"{itemName}\": labels of your own, to find things by. Up to {VaultTags.Max}.", "Belrivel.Muted");
        help.Margin = new Thickness(0, 4, 0, 0);
        Body.Children.Add(help);
        Body.Children.Add(_current);

        _box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; AddTyped(); } };
        Body.Children.Add(VUi.Field("Add a tag", VUi.Row(_box, VUi.Btn("Add", "Belrivel.SecondaryButton", AddTyped, "Add this tag")), 12));

        _knownLabel.Margin = new Thickness(0, 12, 0, 0);
        Body.Children.Add(_knownLabel);
        Body.Children.Add(_known);

        AddButton("Save", "Belrivel.PrimaryButton", OnOk, primary: true);
        AddButton("Cancel", "Belrivel.SecondaryButton", () => DialogResult = false, cancel: true);
        Draw();
        Loaded += (_, _) => _box.Focus();
    }

    private void Draw()
    {
        _current.Children.Clear();
        if (_tags.Count == 0) _current.Children.Add(VUi.Txt("No tags yet.", "Belrivel.Muted"));
        foreach (string t in _tags)
        {
            string tag = t;
            Button remove = VUi.Btn(tag + "  ✕", "Belrivel.SecondaryButton", () => { _tags.RemoveAll(x => VTags.Same(x, tag)); Draw(); }, "Remove the tag " + tag);
            remove.Margin = new Thickness(0, 0, 6, 6);
            _current.Children.Add(remove);
        }
        _known.Children.Clear();
        foreach ((string tag, int count) in VTags.All())
        {
            // Only tags this item does not carry yet are offered.
            if (_tags.Any(x => VTags.Same(x, tag))) continue;
            Button add = VUi.Btn($"{tag} ({count})", "Belrivel.SecondaryButton", () => Add(tag), "Add the tag " + tag);
            add.Margin = new Thickness(0, 0, 6, 6);
            _known.Children.Add(add);
        }
        // Hidden when there is nothing left to pick.
        _knownLabel.Visibility = _known.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddTyped()
    {
        if (Add(_box.Text)) _box.Clear();
        _box.Focus();
    }

    /// <summary>Adds one tag unless it is blank or already there; false (and why) when it cannot.</summary>
    private bool Add(string text)
    {
        string tag = text.Trim();
        if (tag.Length == 0) return false;
        ShowStatus("");
        if (_tags.Any(x => VTags.Same(x, tag))) return true;
        if (_tags.Count >= VaultTags.Max) { ShowStatus($"An item has at most {VaultTags.Max} tags. Remove one first."); return false; }
        _tags.Add(tag);
        Draw();
        return true;
    }

    private void OnOk()
    {
        // A tag still typed in the box counts too, so Save right after typing does not lose it.
        if (_box.Text.Trim().Length > 0 && !Add(_box.Text)) return;
        Tags = VaultTags.Normalize(_tags);
        DialogResult = true;
    }
}
