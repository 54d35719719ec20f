using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Belrivel.Passwords.UI;

/// <summary>
/// One name box for renaming a saved item. Caps the name at <see cref="MaxName"/> characters and rejects the characters a
/// file name cannot hold; anything else the user can type in a normal box.
/// </summary>
internal sealed class RenameDialog : VaultWindow {
    /// <summary>The longest name the box takes.</summary>
    public const int MaxName = 120;

    private readonly TextBox _name = VUi.Box("New name");

    public string NewName { get; private set; } = "";

    /// <summary>
    /// The dialog closes when the Vault locks, and is 460 wide.
    /// </summary>
    public RenameDialog(string current) : base("Rename", true, 460) {
        Body.Children.Add(VUi.Txt("Rename", "Belrivel.CardTitle"));
        _name.Text = current;
        _name.MaxLength = MaxName;
        _name.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; OnOk(); } };
        Body.Children.Add(VUi.Field("Name", _name, top: 10));
        AddButton("Rename", "Belrivel.PrimaryButton", OnOk, primary: true);
        AddButton("Cancel", "Belrivel.SecondaryButton", () => DialogResult = false, cancel: true);
        // Select the part of the name before the last dot, like Explorer's inline rename, so the extension survives
        // typing over the default.
        Loaded += (_, _) => {
            _name.Focus();
            var dot = current.LastIndexOf('.');
            // For "report.final.pdf" this selects "report.final". A name with no dot, or only a
            // leading one like ".env", is selected whole.
            _name.Select(0, dot > 0 ? dot : current.Length);
        };
    }

    private void OnOk() {
        // The trimmed text is what gets checked and stored, so leading and trailing spaces never
        // reach the saved name.
        var n = _name.Text.Trim();
        if (n.Length == 0) { ShowStatus("Type a name.", "Belrivel.Danger"); return; }
        if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { ShowStatus("A name can't contain \\ / : * ? \" < > |", "Belrivel.Danger"); return; }
        // An all-dot name (".", "..", "...") passes the character check above but is not a name at all.
        if (n.Trim('.').Length == 0) { ShowStatus("Type a name.", "Belrivel.Danger"); return; }
        NewName = n;
        DialogResult = true;
    }
}
