using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;

using Microsoft.Win32;

using Belrivel.Core;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Format;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Passwords.UI;

/// <summary>
/// The three actions a saved file can take outside its own window: add several to the vault, save a decrypted copy to an
/// ordinary folder, open a decrypted copy in the app that handles that type. Each one says why it failed in words the user
/// can act on.
/// </summary>
internal static class VaultFileOps {
    /// <summary>One picker pass adds at most this many files.</summary>
    public const int PickMax = 50;

    /// <summary>Files smaller than this show no percentage while they are encrypted.</summary>
    private const long PctMinBytes = 4L * 1024 * 1024;

    /// <summary>
    /// Added holds the files that went in; Skipped holds one user-facing reason per file left out.
    /// Locked means the run stopped because the vault was or became locked. Capped means the pick
    /// held more than PickMax files, so only the first PickMax were tried.
    /// </summary>
    public sealed record AddResult(List<VaultFile> Added, List<string> Skipped, bool Locked, bool Capped);

    /// <summary>
    /// Adds the files one after another on a worker thread. A file that cannot go in (empty, too big, unreadable, refused by
    /// the store) is set aside with a reason and the rest are still added. A large file shows a rising percentage next to
    /// "Encrypting 3 of 7". <paramref name="tag"/> attaches one tag to everything added.
    /// </summary>
    public static async Task<AddResult> AddAsync(IReadOnlyList<string> paths, Action<string> show, CancellationToken ct, string? tag = null) {
        var added = new List<VaultFile>();
        var skipped = new List<string>();
        var store = VaultService.Session.Files;
        // There is no file store while the vault is locked. The result comes back empty and marked
        // Locked, so Summary asks the user to unlock rather than reporting "Added 0".
        if (store == null) return new AddResult(added, skipped, true, false);
        var files = new List<string>();
        foreach (var p in paths) {
            // A path that is neither a file nor a folder (for example one removed after it was
            // picked) is dropped without a reason.
            if (System.IO.File.Exists(p)) files.Add(p);
            else if (System.IO.Directory.Exists(p)) skipped.Add(System.IO.Path.GetFileName(p.TrimEnd(System.IO.Path.DirectorySeparatorChar)) + " is a folder (add the files inside it)");
        }
        // The cap counts existing files only, so skipped folders and vanished paths do not use up
        // any of the PickMax slots.
        var capped = files.Count > PickMax;
        if (capped) files = files.Take(PickMax).ToList();
        // This is the largest limit over the three kinds, so a file that fits no kind at all is
        // turned away here without being read. A file under this that is still too big for its own
        // kind comes back from the store as "too_large".
        var maxAny = new[] { VaultFileKind.Photo, VaultFileKind.Media, VaultFileKind.Document }.Max(store.MaxBytes);
        // Progress hands the percentage updates back to the thread that started the run.
        IProgress<string> progress = new Progress<string>(show);
        // The files are added one at a time. The index feeds the "Encrypting i of n" heading, so i
        // + 1 always counts against the capped total.
        for (var i = 0; i < files.Count; i++) {
            if (ct.IsCancellationRequested) break;
            var path = files[i];
            var name = System.IO.Path.GetFileName(path);
            long len;
            // The file can vanish or be locked between the pick and this point, so reading its
            // length counts as a read failure for this file only.
            try { len = new FileInfo(path).Length; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped.Add("couldn't read " + name); continue; }
            if (len == 0) { skipped.Add(name + " is empty"); continue; }
            if (len > maxAny) { skipped.Add(name + " is larger than " + VUi.Size(maxAny)); continue; }
            var head = $"Encrypting {i + 1} of {files.Count}";
            show(head);
            var lastPct = -1;
            try {
                VaultFile f = await Task.Run(() => {
                    // This callback runs on the worker thread. Touching the session on every chunk
                    // keeps a long encryption from tripping the auto-lock.
                    var v = store.Add(path, done => {
                        VaultService.Session.Touch();
                        if (len < PctMinBytes) return;           // under that the bar would only flash past
                        // With done = 6,291,456 of len = 8,388,608 the value is 75. The clamp
                        // holds the value at 100 if the store reports more bytes than the length
                        // that was measured.
                        var pct = (int)Math.Clamp(done * 100 / len, 0, 100);
                        if (pct == lastPct) return;              // one report per whole percent
                        lastPct = pct;
                        progress.Report($"{head} · {pct}%");
                    }, ct);
                    // The tag is set inside the same worker task, so a file is never returned as
                    // added with its tag still missing.
                    if (tag != null) store.SetTags(v.Id, new[] { tag });
                    return v;
                }, ct);
                // Both a cancel before this file starts and a cancel inside the store end the
                // loop. Files already added stay in the result.
                added.Add(f);
            } catch (OperationCanceledException) { break; }
            catch (VaultException ex) when (ex.Reason == "locked") { return new AddResult(added, skipped, true, capped); }
            catch (VaultException ex) { skipped.Add(AddError(ex.Reason, name, store)); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException) { skipped.Add("couldn't read " + name); }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 39 or 112) { skipped.Add("not enough free space on this PC to add " + name); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or NotSupportedException) {
                // Only the exception type goes to the log, never the file name or the message.
                Log.Write("vault", "add failed: " + ex.GetType().Name);
                skipped.Add($"couldn't add {name} ({ex.Message.TrimEnd('.')})");
            }
            // The vault locked during this file: the rest are not started. The files already added stay.
            if (VaultService.Session.State != VaultState.Unlocked) return new AddResult(added, skipped, true, capped);
        }
        return new AddResult(added, skipped, false, capped);
    }

    /// <summary>The words for why one file out of a pick-many run was not added.</summary>
    private static string AddError(string reason, string name, VaultFilesStore store) => reason switch {
        "too_large" => name + " is larger than " + VUi.Size(store.MaxBytes(VaultFileKind.Document)),
        "source_unreadable" => "couldn't read " + name,
        "empty" => name + " is empty",
        "verify" => "couldn't verify the encrypted copy of " + name + ", so it was not added",
        "not_a_photo" => name + " is not a photo",
        "write" => "couldn't write " + name + " into the Vault folder",
        "files_unreadable" => "the vault file list could not be read, so nothing was changed",
        _ => $"couldn't add {name} ({reason})"
    };

    /// <summary>The wording for a decrypt/write failure, by the reason it has.</summary>
    public static string ReadError(VaultException ex, VaultFile f) => ex.Reason switch {
        "integrity" => IntegrityText(f),
        "not_found" => "This file is no longer in the Vault.",
        "locked" => "The Vault locked before this finished. Unlock it and try again.",
        "write" => "Couldn't write the copy. Choose another folder, or check the free space on this PC.",
        "reauth" => VaultService.Describe("reauth"),
        _ => "Couldn't decrypt this file (" + ex.Reason + ")."
    };

    /// <summary>What the window says after an add run, from the result and the noun the saved items are.</summary>
    public static string Summary(AddResult r, string noun) {
        // A locked run says nothing about what was added or skipped. The user is only told to
        // unlock and add the rest.
        if (r.Locked) return "The Vault locked before this finished. Unlock it and add the rest again.";
        var n = r.Added.Count;
        // At most four reasons are spelled out: with six skipped files the line lists four and
        // ends with "; …".
        var sum = r.Skipped.Count != 0
            ? $"Added {n}, skipped {r.Skipped.Count}: {string.Join("; ", r.Skipped.Take(4))}{(r.Skipped.Count > 4 ? "; …" : "")}."
            : n switch { 1 => "Added 1 " + noun + " to the Vault.", 0 => "", _ => $"Added {n} {noun}s to the Vault." };
        if (r.Capped) sum += $" Only the first {PickMax} are added at a time. Add the rest in another round.";
        // Trim covers the case where nothing was added and nothing skipped but the pick was
        // capped, which would otherwise start with a space.
        return sum.Trim();
    }

    /// <summary>Decrypts to an ordinary file the user chose, on a worker thread; the warning about what this copy is comes
    /// first.</summary>
    public static async Task<(string Text, string Brush)?> SaveCopyAsync(DependencyObject from, VaultFile f) {
        if (VaultService.Session.Files == null) return ("The Vault is locked. Unlock it and try again.", "Belrivel.Danger");
        var ext = Path.GetExtension(f.Name);
        var dlg = new Microsoft.Win32.SaveFileDialog {
            Title = "Save a copy",
            FileName = f.Name,
            Filter = ext.Length > 1 ? $"{ext.TrimStart('.').ToUpperInvariant()} file (*{ext})|*{ext}|All files (*.*)|*.*" : "All files (*.*)|*.*",
            AddExtension = ext.Length > 1,
            OverwritePrompt = true,
        };
        // Cancelling the file dialog returns null, so the caller shows no status at all.
        if (dlg.ShowDialog(Window.GetWindow(from)) != true) return null;
        var dest = dlg.FileName;
        var warn = VUi.Msg(from,
            $"The copy of \"{f.Name}\" you are about to save is NOT encrypted: anyone and any program that can open \"{Path.GetDirectoryName(dest)}\" can see it. Keep it only as long as you need it.\n\nSave the copy?",
            "Save a copy", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // The unencrypted-copy warning names the chosen folder, so it can only come after the path
        // is picked. Any answer but Yes cancels with nothing written.
        if (warn != MessageBoxResult.Yes) return null;
        if (!VUi.ConfirmExport(from, "file_copy", "saving a copy of \"" + f.Name + "\"")) return null;
        // The session is taken once here, so the worker task always writes through the same
        // session that the checks above saw.
        var session = VaultService.Session;
        try {
            await Task.Run(() => session.ExportFileCopy(f.Id, dest));
            Analytics.Event("vault_file_export", new Dictionary<string, object> { ["kind"] = f.Kind.ToString() });
            return ("Saved a copy as " + dest + ". That copy is not encrypted.", "Belrivel.Safe");
        }
        catch (VaultFormatException) { return (IntegrityText(f), "Belrivel.Danger"); }
        catch (VaultException ex) when (ex.Reason != "write") { return (ReadError(ex, f), "Belrivel.Danger"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException or System.Collections.Generic.KeyNotFoundException) {
            Log.Write("vault", "export failed: " + ex.GetType().Name);
            return ("Couldn't save the copy. The file stays in the Vault.", "Belrivel.Danger");
        }
    }

    /// <summary>
    /// This is static, so it covers every window. The AfterLock hook clears it, so each unlock asks
    /// again before the first open.
    /// </summary>
    private static bool _openWarned;        // asked once per unlock
    private static bool _openWarnHooked;

    /// <summary>Decrypts a view copy for the app Windows has for the type. The store keeps track of the copy; this only
    /// drops it when the vault locked while it was being made. The first open of the unlock says what a decrypted copy
    /// is.</summary>
    public static async Task<string?> OpenInAppAsync(DependencyObject from, VaultFile f) {
        var store = VaultService.Session.Files;
        if (store == null) return "The Vault is locked. Unlock it and try again.";
        // The handler is attached at most once, because adding it on every call would stack up
        // duplicate handlers.
        if (!_openWarnHooked) {
            _openWarnHooked = true;
            VaultService.Session.AfterLock += () => _openWarned = false;
        }
        if (!_openWarned) {
            var r = VUi.Msg(from,
                "To open \"" + f.Name + "\" in another app, Belrivel makes a decrypted copy of it on this PC. The copy stays until you close Belrivel or lock the Vault; then Belrivel deletes it. Changes you make in the other app are not saved back to the Vault.\n\nOpen it?",
                "Open in another app", MessageBoxButton.YesNo, MessageBoxImage.Information);
            // Declining leaves _openWarned false, so the next open asks again.
            if (r != MessageBoxResult.Yes) return null;
            _openWarned = true;
        }
        string path;
        try { path = await Task.Run(() => store.OpenTempCopy(f.Id)); }
        catch (VaultFormatException) { return IntegrityText(f); }
        catch (VaultException ex) when (ex.Reason is "integrity" or "not_found" or "locked") { return ReadError(ex, f); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException or System.Collections.Generic.KeyNotFoundException) {
            Log.Write("vault", "temp copy failed: " + ex.GetType().Name);
            return "Couldn't prepare a copy for the other app.";
        }
        // The auto-lock fired while the copy was being made: nobody is waiting for it, so it is removed rather than started.
        if (VaultService.Session.State != VaultState.Unlocked) { DropTempCopy(path); return "The Vault is locked. Unlock it and try again."; }
        try {
            // UseShellExecute hands the file to whichever app Windows has registered for its
            // extension.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Analytics.Event("vault_file_open_app", null);
            return null;
        } catch (System.ComponentModel.Win32Exception) {
            try {
                // When no app is registered for the type, this shows the Windows "Open with"
                // chooser instead.
                Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path) { UseShellExecute = false });
                return null;
            } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) {
                return "No app on this PC can open this file. Use Save a copy instead.";
            }
        }
    }

    /// <summary>
    /// Removes one view copy: clears its attributes and deletes it and its folder. Best effort; only ever acts on a path
    /// inside the vault's view folder.
    /// </summary>
    public static void DropTempCopy(string? path) {
        if (string.IsNullOrEmpty(path)) return;
        try {
            // The trailing separator stops a sibling folder whose name begins with "view" from
            // passing the prefix check.
            var viewRoot = Path.GetFullPath(Path.Combine(VaultService.Session.Dir, "view")) + Path.DirectorySeparatorChar;
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (dir == null || !dir.StartsWith(viewRoot, StringComparison.OrdinalIgnoreCase)) return;   // never a caller-supplied path
            // The attribute is reset first because Delete fails on a read-only file.
            if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
            // This deletes the copy's whole parent folder, not just the file.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The words for a file that failed its integrity check.</summary>
    public static string IntegrityText(VaultFile f) =>
        f.Kind == VaultFileKind.Photo
            ? "This photo failed its integrity check: its encrypted file was changed outside Belrivel, so it was not opened."
            : "This file failed its integrity check: its encrypted copy was changed outside Belrivel, so it was not opened.";

    /// <summary>The kind word for a file by what kind of thing it is: the rows and the detail window say "Photo" or
    /// "Document" or "Video" or "PDF document" or "File", not the mime type itself.</summary>
    public static string TypeLabel(VaultFile f) {
        var m = f.Mime.ToLowerInvariant();
        if (m.StartsWith("image/")) return "Photo";
        if (m.StartsWith("video/")) return "Video";
        if (m.StartsWith("audio/")) return "Audio";
        if (m == "application/pdf") return "PDF document";
        // Mime types containing "word", "sheet" or "presentation" (office formats) also count as
        // Document. The checks run in order, so image/, video/ and audio/ win first.
        if (m.StartsWith("text/") || m.Contains("word") || m.Contains("document") || m.Contains("sheet") || m.Contains("presentation") || m.Contains("rtf")) return "Document";
        return "File";
    }

    /// <summary>One Segoe MDL2 glyph for a file by kind, for rows that have nothing better to show than "a file".</summary>
    public static string GlyphFor(VaultFile f) {
        var m = f.Mime.ToLowerInvariant();
        if (m.StartsWith("image/")) return "\uE91B"; // Photo
        if (m.StartsWith("video/")) return "\uE714"; // Video
        if (m.StartsWith("audio/")) return "\uE8D6"; // Audio
        if (m == "application/pdf") return "\uEA90";
        if (m.StartsWith("text/") || m.Contains("word") || m.Contains("document")) return "\uE8A5";
        if (m.Contains("zip") || m.Contains("compressed") || m.Contains("archive")) return "\uF012";
        return "\uE7C3"; // the generic file page
    }

    /// <summary>Whether a saved file is a video or an audio recording, by what kind of thing it is rather than by where
    /// it sits on the list.</summary>
    public static bool IsVideoOrAudio(VaultFile f) =>
        f.Mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) || f.Mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase);

    /// <summary>An open-file dialog that can return several files at once, or null when the user cancels.</summary>
    public static string[]? Pick(DependencyObject from, string title, string filter) {
        var dlg = new Microsoft.Win32.OpenFileDialog {
            Title = title,
            Filter = filter, Multiselect = true, CheckFileExists = true
        };
        return dlg.ShowDialog(Window.GetWindow(from)) == true ? dlg.FileNames : null;
    }
}
