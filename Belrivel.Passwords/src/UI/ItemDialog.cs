// ItemDialog.cs — create / edit one login. Title / username / password / websites / notes / tags;
// Generate fills the password; Delete asks first. Explicit Save.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Tools;
using Belrivel.Passwords.Vault;

namespace Belrivel.Passwords.UI;

/// <summary>
/// Shows a form for adding a login or editing one and writes the result to the vault session only
/// when Save is pressed. The password sits in two boxes sharing one cell: a masked box and a plain
/// text box. The `_shown` flag says which of the two is visible and current, and `CurrentPassword`
/// reads from that one. Tags are kept in a working list that the tag editor replaces and Save
/// stores with the login. After Save or Delete succeeds the dialog closes with a true result.
/// `Saved` or `DeletedIt` then tells the caller what happened.
/// </summary>
internal sealed class ItemDialog : VaultWindow
{
    /// <summary>
    /// Fixed text shown in place of each earlier password until that row's Reveal is pressed.
    /// </summary>
    private const string Mask = "••••••••••";
    private readonly VaultItem? _item;                  // null = a new login
    private readonly TextBox _title, _user, _pwText, _sites, _notes;
    private readonly PasswordBox _pw;
    private readonly Button _reveal;
    private bool _shown;
    /// <summary>
    /// Working copy of the tags: `EditTags` replaces it, and `OnSave` writes it into the login.
    /// </summary>
    private IReadOnlyList<string> _tags;
    private readonly ContentControl _tagChips;

    /// <summary>The item as saved (after Save); null on cancel / delete.</summary>
    public VaultItem? Saved { get; private set; }
    /// <summary>True when the user deleted it.</summary>
    public bool DeletedIt { get; private set; }

    /// <summary>
    /// <paramref name="item"/> null adds a new login, which starts with <paramref name="tags"/>;
    /// an existing login keeps its own tags.
    /// </summary>
    public ItemDialog(VaultItem? item, string[]? tags) : base(item is null ? "Add a login" : "Edit login", true, 520)
    {
        _item = item;
        // An existing login's own tags win over the passed-in ones, so `tags` only seeds a new
        // login. A null item with null tags starts with no tags.
        _tags = item?.Tags ?? tags ?? Array.Empty<string>();
        Body.Children.Add(VUi.Txt(item is null ? "Add a login" : item.DisplayTitle, "Belrivel.CardTitle"));

        _title = VUi.Box("Title");
        _title.Text = item?.Title ?? "";
        Body.Children.Add(VUi.Field("Title", _title));
        _user = VUi.Box("Username");
        _user.Text = item?.Username ?? "";
        Body.Children.Add(VUi.Field("Username or e-mail", _user));

        // Both password boxes share one cell; ToggleReveal shows one and collapses the other.
        _pw = VUi.Pw("Password");
        _pw.Password = item?.Password ?? "";
        _pwText = VUi.Box("Password");
        // Starts collapsed to match `_shown` being false, so the masked box is visible first.
        _pwText.Visibility = Visibility.Collapsed;
        Grid pwCell = new();
        pwCell.Children.Add(_pw);
        pwCell.Children.Add(_pwText);
        _reveal = VUi.Btn("Reveal", "Belrivel.SecondaryButton", ToggleReveal, "Reveal password");
        Button generate = VUi.Btn("Generate", "Belrivel.SecondaryButton", Generate, "Generate a strong password");
        Body.Children.Add(VUi.Field("Password", VUi.Row(pwCell, _reveal, generate)));

        _sites = VUi.Box("Websites", multiline: true);
        _sites.Text = string.Join(Environment.NewLine, item?.Domains ?? Array.Empty<string>());
        Body.Children.Add(VUi.Field("Websites (one per line)", _sites));
        _notes = VUi.Box("Notes", multiline: true);
        _notes.Text = item?.Notes ?? "";
        Body.Children.Add(VUi.Field("Notes", _notes));

        _tagChips = new ContentControl { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        Button editTags = VUi.Btn("Tags…", "Belrivel.SecondaryButton", EditTags, "Edit the tags of this login");
        Body.Children.Add(VUi.Field("Tags", VUi.Row(_tagChips, editTags)));
        DrawTags();

        // The history panel appears only for an existing login that has at least one earlier
        // password.
        if (item is { History.Count: > 0 }) Body.Children.Add(HistoryPanel(item.History));

        // Only an existing login can be deleted.
        if (item is not null) AddButton("Delete", "Belrivel.DangerButton", OnDelete);
        AddButton("Save", "Belrivel.PrimaryButton", OnSave, primary: true);
        AddButton("Cancel", "Belrivel.SecondaryButton", () => DialogResult = false, cancel: true);
        Loaded += (_, _) => _title.Focus();
    }

    /// <summary>
    /// Only the visible box is current. Hiding copies the text box back into the masked box, and
    /// revealing copies the other way.
    /// </summary>
    private string CurrentPassword => _shown ? _pwText.Text : _pw.Password;

    private void EditTags()
    {
        // When the title is blank, the editor names the login "this login" instead.
        IReadOnlyList<string>? tags = VTags.Edit(this, _title.Text.Trim() is { Length: > 0 } t ? t : "this login", _tags);
        // Null is a cancelled editor; the tags are saved with the login on Save.
        if (tags is null) return;
        _tags = tags;
        DrawTags();
    }

    private void DrawTags() => _tagChips.Content = (FrameworkElement?)VTags.Chips(_tags, false, 20) ?? VUi.Txt("No tags", "Belrivel.Muted");

    private void ToggleReveal()
    {
        // On hide, the plain text box is emptied after its value moves to the masked box, so the
        // password does not stay readable in the collapsed box.
        if (_shown) { _pw.Password = _pwText.Text; _pwText.Text = ""; }
        else { _pwText.Text = _pw.Password; }
        _shown = !_shown;
        _pw.Visibility = _shown ? Visibility.Collapsed : Visibility.Visible;
        _pwText.Visibility = _shown ? Visibility.Visible : Visibility.Collapsed;
        _reveal.Content = _shown ? "Hide" : "Reveal";
        VUi.Name(_reveal, _shown ? "Hide password" : "Reveal password");
    }
    private void Generate()
    {
        string g = Belrivel.Passwords.Tools.PasswordGenerator.Generate(
            new GeneratorOptions(Length: 16, Lower: true, Upper: true, Digits: true, Symbols: true, AvoidLookAlikes: false));
        // Reveals before writing, because revealing copies the masked box into `_pwText` and would
        // overwrite a value set earlier. The generated password then lands in the box
        // `CurrentPassword` reads.
        if (!_shown) ToggleReveal();
        _pwText.Text = g;
    }

    // ---------------- password history ----------------
    private FrameworkElement HistoryPanel(IReadOnlyList<PasswordHistoryEntry> history)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(VUi.Txt("Password history", "Belrivel.SectionLabel"));
        var sub = VUi.Txt("Earlier passwords of this login, newest first (kept so a change is never lost).", "Belrivel.Muted");
        sub.Margin = new Thickness(0, 0, 0, 6);
        panel.Children.Add(sub);
        foreach (PasswordHistoryEntry h in history)
        {
            var value = VUi.Mono(Mask);
            bool shown = false;
            Button? reveal = null;
            // `reveal` is declared first so the lambda can set its label. Each loop pass gets its
            // own `shown` flag and `value` text, so rows toggle independently.
            reveal = VUi.Btn("Reveal", "Belrivel.SecondaryButton", () => { shown = !shown; value.Text = shown ? h.Password : Mask; reveal!.Content = shown ? "Hide" : "Reveal"; }, "Reveal earlier password from " + VUi.When(h.Updated));
            Button copy = VUi.Btn("Copy", "Belrivel.SecondaryButton", () => { }, "Copy earlier password from " + VUi.When(h.Updated));
            // The copy action is attached after `copy` is assigned because the lambda needs the
            // button for `Flash`. The action passed to `Btn` is a no-op.
            copy.Click += (_, _) => VUi.Flash(copy, SecureClipboard.Copy(h.Password) ? "Copied" : "Copy failed");
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(VUi.Txt("Until " + VUi.When(h.Updated), "Belrivel.Muted"));
            left.Children.Add(value);
            var row = VUi.Row(left, reveal, copy);
            row.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(row);
        }
        return panel;
    }

    private void OnSave()
    {
        string pw = CurrentPassword;
        string title = _title.Text.Trim();
        string user = _user.Text.Trim();
        var hosts = new List<string>();
        // Trimming each entry also strips the carriage return of CRLF lines, so "a.com\r\nb.com"
        // gives "a.com" and "b.com". Blank lines are dropped.
        foreach (string line in _sites.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string host = SyncDomains.Host(line);
            // An entry with no host stops the save. Entries over 60 characters are cut to 60 plus
            // an ellipsis in the message.
            if (host.Length == 0) { ShowStatus("\"" + (line.Length > 60 ? line[..60] + "…" : line) + "\" is not a website address.", "Belrivel.Danger"); return; }
            // Duplicates are dropped and first-seen order is kept, so two lines with the same host
            // count once toward the limit of 50.
            if (!hosts.Contains(host)) hosts.Add(host);
        }
        if (hosts.Count > 50) { ShowStatus($"Use at most {50} websites.", "Belrivel.Danger"); return; }
        if (pw.Length == 0) { ShowStatus("Type a password, or use Generate.", "Belrivel.Danger"); return; }
        // A username alone also passes this check. A login is refused only when title, websites
        // and username are all empty.
        if (title.Length == 0 && hosts.Count == 0 && user.Length == 0) { ShowStatus("Give the login a title or a website.", "Belrivel.Danger"); return; }

        // `with` on an existing item keeps its Id and every field not listed here. A new item
        // starts from a default `VaultItem`.
        VaultItem edited = (_item ?? new VaultItem()) with
        {
            Title = title, Username = user, Password = pw, Domains = hosts, Notes = _notes.Text,
            Tags = _tags,   // keep the label set the user edited, so saving never drops tags
        };
        try
        {
            // `Saved` holds the value returned by the session write, not `edited` itself. On
            // either caught exception the dialog stays open with a status message, and `Saved`
            // remains null.
            Saved = Belrivel.Passwords.Vault.VaultService.Session.Write(s => _item is null ? s.Add(edited) : s.Update(edited));
            Analytics.Event(_item is null ? "pw_vault_add" : "pw_vault_edit");
            DialogResult = true;
        }
        catch (VaultException e) { ShowStatus(VaultService.Describe(e.Reason), "Belrivel.Danger"); }
        catch (SyncFormatException) { ShowStatus("Something in this login is too long to save.", "Belrivel.Danger"); }
    }

    private void OnDelete()
    {
        if (_item is null) return;
        if (VUi.Msg(this, "Delete \"" + _item.DisplayTitle + "\" from this PC?",
            "Delete login", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // `DeletedIt` is set only after the write returns. If the delete throws, the dialog
            // stays open and both `Saved` and `DeletedIt` stay unset.
            Belrivel.Passwords.Vault.VaultService.Session.Write(s => s.Delete(_item.Id));
            Analytics.Event("pw_vault_delete");
            DeletedIt = true;
            DialogResult = true;
        }
        catch (VaultException e) { ShowStatus(VaultService.Describe(e.Reason), "Belrivel.Danger"); }
    }
}
