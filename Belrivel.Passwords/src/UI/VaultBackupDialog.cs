/*
 * Runs the export or import of an encrypted Vault backup from one dialog. `Run` picks the source
 * file for an import, then opens the dialog. The dialog swaps between three panels: the passphrase
 * form, a progress view and a result view. `StartAsync` validates the passphrase, copies it out of
 * the password boxes into a char array, and hands it to `VaultBackupService` on a worker thread.
 * The `_running` flag and `_cts` let Cancel and window closing stop the work, and the result view
 * reports counts or a failure message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Format;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Passwords.UI;

/// <summary>
/// Exports or imports an encrypted backup (.aegixvault) of the open Vault. The
/// passphrase is wiped whether the operation succeeds, fails or is cancelled.
/// Export decrypts every item, so it asks for confirmation first; import doesn't.
/// </summary>
internal sealed class VaultBackupDialog : VaultWindow
{
    /// <summary>
    /// For an import, the source file is chosen before the dialog exists, so the intro text can
    /// name it. Closing the file picker without choosing a file ends the call and no dialog is
    /// shown.
    /// </summary>
    public static void Run(DependencyObject from, bool export)
    {
        var owner = Window.GetWindow(from);
        string? source = null;
        if (!export)
        {
            var open = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import a Vault backup",
                Filter = "Belrivel Vault backup (*.aegixvault)|*.aegixvault|All files (*.*)|*.*",
                CheckFileExists = true,
            };
            // `ShowDialog` returns a nullable bool, so both false and null count as not chosen.
            if (open.ShowDialog(owner) != true) return;
            source = open.FileName;
        }
        ShowFor(owner, new VaultBackupDialog(export, source));
    }

    private readonly bool _export;
    private readonly string? _source;
    /// <summary>
    /// `_p2` is only placed in the form on export, so for an import it stays empty and is never
    /// checked.
    /// </summary>
    private readonly PasswordBox _p1 = VUi.Pw("Passphrase"), _p2 = VUi.Pw("Repeat the passphrase");
    /// <summary>
    /// Only one of `_ask`, `_busy` and `_done` is visible at a time; the code switches between them
    /// by setting `Visibility` on each panel.
    /// </summary>
    private readonly StackPanel _ask = new();
    private readonly StackPanel _busy = new(), _done = new();
    private readonly TextBlock _progress = VUi.Txt("", "Belrivel.Body");
    private readonly ProgressBar _bar = new() { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button _ok, _cancel;

    private VaultBackupDialog(bool export, string? source)
        : base(export ? "Export encrypted backup" : "Import a backup", true, 540)
    {
        _export = export;
        _source = source;

        Body.Children.Add(VUi.Txt(export ? "Export encrypted backup (.aegixvault)"
                                         : "Import a backup from your phone or PC", "Belrivel.CardTitle"));
        var intro = VUi.Txt(export
            ? "Everything in your Vault — passwords, notes, photos, videos and files — in one file locked with a passphrase you choose (at least 10 characters). Belrivel on your phone can restore it (Vault → ⋮ → Encrypted backup), and so can Belrivel on another PC."
            : $"Adds the items from \"{Path.GetFileName(source)}\" to this Vault. Nothing already here is deleted. Enter the passphrase chosen when this backup was made.",
            "Belrivel.Muted");
        intro.Margin = new Thickness(0, 4, 0, 0);
        _ask.Children.Add(intro);
        _ask.Children.Add(VUi.Field(export ? "Passphrase (at least 10 characters)" : "Passphrase", _p1));
        if (export)
        {
            _ask.Children.Add(VUi.Field("Repeat the passphrase", _p2));
            var keep = VUi.Txt("Keep this passphrase safe — without it the backup cannot be opened, not even by Belrivel.", "Belrivel.Muted");
            keep.Margin = new Thickness(0, 8, 0, 0);
            _ask.Children.Add(keep);
        }
        Body.Children.Add(_ask);

        _progress.Margin = new Thickness(0, 8, 0, 0);
        _busy.Children.Add(_progress);
        _busy.Children.Add(_bar);
        _busy.Visibility = Visibility.Collapsed;
        Body.Children.Add(_busy);
        _done.Visibility = Visibility.Collapsed;
        _done.Margin = new Thickness(0, 6, 0, 0);
        Body.Children.Add(_done);

        // The same button first starts the operation, then becomes "OK" in `ShowDone`, and the
        // check at the top of `StartAsync` makes that second click close the dialog.
        _ok = AddButton(export ? "Choose where to save" : "Import", "Belrivel.PrimaryButton",
            () => StartAsync(), true);
        _cancel = AddButton("Cancel", "Belrivel.SecondaryButton", OnCancel, cancel: true);

        Loaded += (_, _) => _p1.Focus();
        // Closing the window during the operation only requests cancellation and does not hold the
        // window open; `ShowDone` then skips its updates because the window is no longer visible.
        Closing += (_, e) =>
        {
            if (_running) { _cts?.Cancel(); }
        };
    }

    private CancellationTokenSource? _cts;
    private bool _running;

    /// <summary>
    /// While work is running, the first Cancel press only requests a stop and disables itself so it
    /// cannot be pressed again; the dialog closes later through the OK button. When nothing is
    /// running, Cancel closes the dialog with a false result.
    /// </summary>
    private void OnCancel()
    {
        if (_running) { _cts?.Cancel(); _cancel.IsEnabled = false; _progress.Text = "Stopping…"; return; }
        DialogResult = false;
    }

    private async Task StartAsync()
    {
        // A click after the result panel is shown closes the dialog with a true result, whatever
        // the outcome was.
        if (_done.Visibility == Visibility.Visible) { DialogResult = true; return; }

        if (_export)
        {
            // `SecurePassword.Length` counts characters: a 9-character passphrase is rejected and
            // a 10-character one is accepted.
            if (_p1.SecurePassword.Length < 10)
            { ShowStatus("Use at least 10 characters.", "Belrivel.Danger"); _p1.Focus(); return; }
            // On a mismatch only the repeat box is cleared, so the user retypes just that one.
            if (!SameSecret(_p1, _p2))
            { ShowStatus("The two passphrases don't match.", "Belrivel.Danger"); _p2.Clear(); _p2.Focus(); return; }
        }
        else if (_p1.SecurePassword.Length == 0)
        { ShowStatus("Enter the passphrase.", "Belrivel.Danger"); return; }

        string path;
        if (_export)
        {
            var save = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save the encrypted backup",
                Filter = "Belrivel Vault backup (*.aegixvault)|*.aegixvault",
                FileName = VaultBackupService.FileName(),
                AddExtension = true,
                DefaultExt = "aegixvault",
            };
            // Cancelling the save dialog or the confirmation leaves the form as it was, passphrase
            // included.
            if (save.ShowDialog(this) != true) return;
            path = save.FileName;
            // The whole Vault in one portable file.
            if (!VUi.ConfirmExport(this, "vault_backup", "exporting your whole Vault")) return;
        }
        else path = _source!;

        // The passphrase is copied into `pass` before the boxes are cleared, because reading `_p1`
        // afterwards would give an empty string. From here on, `pass` is the only copy, and the
        // `finally` block zeroes it.
        var pass = Chars(_p1);
        _p1.Clear(); _p2.Clear();
        ShowStatus("", "Belrivel.Danger");
        _ask.Visibility = Visibility.Collapsed;
        _busy.Visibility = Visibility.Visible;
        _ok.Visibility = Visibility.Collapsed;
        _progress.Text = _export ? "Locking the backup with your passphrase…" : "Checking the passphrase…";

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var session = VaultService.Session;
        // `Progress<string>` captures the UI synchronization context when it is created here, so
        // the callback runs on the UI thread. The `_running` guard drops reports that arrive after
        // the `finally` block has run.
        var progress = new Progress<string>(s => { if (_running) { _progress.Text = s; session.Touch(); } });
        _running = true;
        try
        {
            if (_export)
            {
                // Passing `ct` to `Task.Run` as well means a stop requested before the worker
                // starts also ends in `OperationCanceledException`.
                var result = await Task.Run(() => VaultBackupService.Export(session, path, pass, progress, ct), ct);
                Analytics.Event("vault_backup_export", new Dictionary<string, object> { ["files"] = result.Files, ["notes"] = result.Notes });
                ShowDone("Backup saved",
                    $"Passwords: {result.Passwords} · Notes: {result.Notes} · Photos, videos and files: {result.Files}",
                    VUi.Size(result.Bytes) + " in " + path,
                    "Only your passphrase opens this file. Keep both somewhere safe.");
            }
            else
            {
                var result = await Task.Run(() => VaultBackupService.Import(session, path, pass, progress, ct), ct);
                Analytics.Event("vault_backup_import", new Dictionary<string, object> { ["files"] = result.FilesAdded, ["notes"] = result.NotesAdded });
                var lines = new List<string>
                {
                    "Added to your Vault:",
                    $"Passwords: {result.PasswordsAdded} new, {result.PasswordsUpdated} updated · Notes: {result.NotesAdded} new, {result.NotesUpdated} updated · Photos, videos and files: {result.FilesAdded}",
                };
                // These extra lines appear only when their counts are above zero; for example, a
                // clean import shows just the two summary lines.
                if (result.FilesSkipped > 0) lines.Add($"Already in your Vault: {result.FilesSkipped}");
                if (result.Unusable > 0) lines.Add($"Could not be restored: {result.Unusable}");
                if (result.PasswordsUpdated > 0) lines.Add("Replaced passwords are kept in each login's password history.");
                ShowDone("Backup restored", lines.ToArray());
            }
        }
        catch (OperationCanceledException)
        {
            ShowDone(_export ? "Backup stopped" : "Import stopped",
                _export ? "Nothing was saved; the incomplete file was removed."
                        : "Items read before you stopped were added; nothing already in your Vault was changed.");
        }
        catch (WrongPassphraseException)
        {
            // A wrong passphrase returns to the form instead of the result panel so the user can
            // retry. Both boxes were already cleared, so the passphrase must be typed again, and
            // the retry creates a new `_cts`.
            _busy.Visibility = Visibility.Collapsed;
            _ask.Visibility = Visibility.Visible;
            _ok.Visibility = Visibility.Visible;
            ShowStatus("Wrong passphrase, or the file was changed. Nothing was restored.", "Belrivel.Danger");
            _p1.Focus();
        }
        catch (NotABackupException) { Failed("This isn't an Belrivel Vault backup (.aegixvault)."); }
        catch (NewerVersionException) { Failed("This backup was made by a newer version of Belrivel. Update Belrivel, then import it."); }
        catch (DamagedBackupException)
        { Failed("This backup file is damaged or incomplete. Items read before the damaged part were added; nothing already in your Vault was changed."); }
        catch (VaultException ex) when (ex.Reason == "locked")
        { Failed("The Vault locked before this finished. Unlock it and try again."); }
        catch (VaultException ex) { Failed(VaultService.Describe(ex.Reason)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception type name is logged, not the message or the path.
            Log.Write("vault", (_export ? "backup export" : "backup import") + " failed: " + ex.GetType().Name);
            Failed(_export ? "Couldn't write the backup file: " + ex.Message.TrimEnd('.') + ". Choose another folder."
                           : "Couldn't read the backup file: " + ex.Message.TrimEnd('.') + ".");
        }
        finally { Array.Clear(pass); _running = false; }
    }

    /// <summary>
    /// The title always ends in "failed", which makes `ShowDone` colour the heading with the danger
    /// style.
    /// </summary>
    private void Failed(string text) => ShowDone(_export ? "Backup failed" : "Import failed", text);

    private void ShowDone(string title, params string[] lines)
    {
        // If the window was closed during the operation, none of the result UI is built.
        if (!IsVisible) return;
        _busy.Visibility = Visibility.Collapsed;
        _done.Children.Clear();
        var head = VUi.Txt(title, "Belrivel.Body");
        head.FontWeight = FontWeights.SemiBold;
        // The colour is chosen from the title's last word: "Import failed" gives Danger, "Backup
        // stopped" gives Warning, and "Backup saved" or "Backup restored" gives Safe.
        head.SetResourceReference(TextBlock.ForegroundProperty,
            title.EndsWith("failed") ? "Belrivel.Danger" : title.EndsWith("stopped") ? "Belrivel.Warning" : "Belrivel.Safe");
        _done.Children.Add(head);
        foreach (var line in lines)
        {
            var t = VUi.Txt(line, "Belrivel.Body");
            t.Margin = new Thickness(0, 4, 0, 0);
            _done.Children.Add(t);
        }
        _done.Visibility = Visibility.Visible;
        // After this, the Cancel button is hidden and OK is the only way to close the dialog from
        // the buttons.
        _ok.Content = "OK"; VUi.Name(_ok, "OK");
        _ok.Visibility = Visibility.Visible;
        _cancel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Copies the secure passphrase into a char array through an unmanaged buffer that is zeroed
    /// and freed in `finally`, even if the copy throws. The array's length equals the passphrase
    /// length. The caller owns the array and must clear it.
    /// </summary>
    private static char[] Chars(PasswordBox p)
    {
        using var secure = p.SecurePassword;
        var ptr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secure);
        try
        {
            var chars = new char[secure.Length];
            System.Runtime.InteropServices.Marshal.Copy(ptr, chars, 0, chars.Length);
            return chars;
        }
        finally { System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
    }

    /// <summary>
    /// Reads both boxes and compares them character by character. Passphrases of different lengths
    /// compare as not equal. Both copies are zeroed before the method returns.
    /// </summary>
    private static bool SameSecret(PasswordBox a, PasswordBox b)
    {
        var x = Chars(a); var y = Chars(b);
        try { return x.AsSpan().SequenceEqual(y.AsSpan()); }
        finally { Array.Clear(x); Array.Clear(y); }
    }
}
