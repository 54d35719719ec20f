using System.Security.Cryptography;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Passwords.Vault.Format;

/// <summary>
/// The whole open vault (passwords, notes, photos, videos and files) to and from one
/// <c>.aegixvault</c> file in <see cref="VaultBackupFormat"/>, the format the phone reads too.
/// Import only adds: nothing already in the vault is deleted.
/// </summary>
public static class VaultBackupService
{
    /// <summary>What went into a backup, and the size of the file.</summary>
    public sealed record ExportCounts(int Passwords, int Notes, int Files, long Bytes);

    /// <summary>What an import added or changed; Unusable counts the items that could not be restored.</summary>
    public sealed record ImportCounts(int PasswordsAdded, int PasswordsUpdated, int NotesAdded, int NotesUpdated,
                                      int FilesAdded, int FilesSkipped, int Unusable);

    public static string FileName() => $"belrivel-vault-{DateTime.Now:yyyy-MM-dd}.{VaultBackupFormat.Extension}";

    /// <summary>
    /// Writes the backup to <paramref name="path"/> through a work file, so a failed or cancelled
    /// export leaves nothing behind. Uses up the "vault_backup" export grant.
    /// </summary>
    public static ExportCounts Export(VaultSession session, string path, char[] pass, IProgress<string>? progress,
                                      CancellationToken ct)
    {
        // Checked before the grant is taken, so a short passphrase does not use it up.
        if (pass.Length < VaultBackupFormat.MinPassphrase) throw new VaultException("short_passphrase");
        var files = session.Files ?? throw new VaultException("locked");
        var notes = session.Notes ?? throw new VaultException("locked");
        // A list that did not load would leave its items out of the backup without a word.
        if (files.LoadError != null) throw new VaultException(files.LoadError);
        if (notes.LoadError != null) throw new VaultException(notes.LoadError);
        session.TakeExportGrant("vault_backup");

        var items = session.Read<IReadOnlyList<VaultItem>>(v => v.Live);
        var (noteList, noteTags) = notes.Snapshot();
        var all = files.All(null);
        byte[] json = PhonePasswordsJson.Write(items);
        byte[] notesBin = VaultNotesCodec.Encode(noteList);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var records = new List<VaultBackupFormat.OutRecord>
        {
            new(VaultBackupFormat.TPasswords, new("passwords.json", "application/json", now, json.Length, Sha(json)),
                () => new MemoryStream(json, false)),
        };
        if (noteList.Count > 0)
            records.Add(new(VaultBackupFormat.TNotes,
                new VaultBackupFormat.Meta("notes", "application/octet-stream", now, notesBin.Length, Sha(notesBin)) { NoteTags = noteTags },
                () => new MemoryStream(notesBin, false)));
        foreach (var f in all)
            records.Add(new(TypeOf(f.Kind), new VaultBackupFormat.Meta(f.Name, f.Mime, f.Added, f.Size, f.Sha256) { Tags = f.Tags },
                () => files.OpenRead(f.Id)));

        long total = Math.Max(1, json.Length + notesBin.Length + all.Sum(f => f.Size));
        long lastPct = -1;
        var work = path + ".tmp";
        try
        {
            using (var fs = new FileStream(work, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                VaultBackupFormat.Write(fs, pass, records, done =>
                {
                    long pct = Math.Min(100, done * 100 / total);
                    if (pct == lastPct) return;
                    lastPct = pct;
                    progress?.Report($"Encrypting your Vault… {pct}%");
                }, ct);
                fs.Flush(flushToDisk: true);
            }
            File.Move(work, path, true);
        }
        catch
        {
            try { File.Delete(work); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            CryptographicOperations.ZeroMemory(notesBin);
        }
        return new ExportCounts(items.Count, noteList.Count, all.Count, new FileInfo(path).Length);
    }

    /// <summary>
    /// Adds what the backup holds: logins through the store's import (newer copies replace, with
    /// history), notes by id when the backup's copy is newer, files unless the same contents are
    /// already here. A wrong passphrase throws <see cref="WrongPassphraseException"/> before anything
    /// is added; damage stops the import, keeping what was read before it.
    /// </summary>
    public static ImportCounts Import(VaultSession session, string path, char[] pass, IProgress<string>? progress,
                                      CancellationToken ct)
    {
        var files = session.Files ?? throw new VaultException("locked");
        var notes = session.Notes ?? throw new VaultException("locked");
        if (session.ReadOnly) throw new VaultException("read_only");
        int pwAdded = 0, pwUpdated = 0, notesAdded = 0, notesUpdated = 0, filesAdded = 0, filesSkipped = 0, unusable = 0, read = 0;

        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        using var reader = VaultBackupFormat.Open(fs, pass);
        foreach (var e in reader.Entries(ct))
        {
            progress?.Report($"Restoring your items… {++read}");
            if (e.Type is VaultBackupFormat.TPasswords or VaultBackupFormat.TNotes)
            {
                var bytes = e.ReadAll();
                if (bytes == null) { unusable++; continue; }
                try
                {
                    if (e.Type == VaultBackupFormat.TPasswords)
                    {
                        var items = PhonePasswordsJson.Parse(bytes);
                        var r = session.Write(s => s.Import(items));
                        pwAdded += r.Added;
                        pwUpdated += r.Updated;
                    }
                    else
                    {
                        var (added, updated) = notes.Import(VaultNotesCodec.Decode(bytes), e.Meta.NoteTags);
                        notesAdded += added;
                        notesUpdated += updated;
                    }
                }
                catch (FormatException) { unusable++; }
                finally { CryptographicOperations.ZeroMemory(bytes); }
                continue;
            }
            // The rest of a skipped record is read past when the next one is asked for.
            if (e.Meta.Sha256.Length > 0 && e.Meta.Size >= 0 && files.Contains(e.Meta.Sha256, e.Meta.Size))
            {
                filesSkipped++;
                continue;
            }
            try
            {
                files.Import(e.OpenData(), e.Meta.Name, e.Meta.Mime, KindOf(e.Type), e.Meta.DateAdded, e.Meta.Tags, ct);
                filesAdded++;
            }
            catch (UnusableRecordException) { unusable++; }
            catch (VaultException x) when (x.Reason is "too_large" or "empty" or "verify") { unusable++; }
        }
        return new ImportCounts(pwAdded, pwUpdated, notesAdded, notesUpdated, filesAdded, filesSkipped, unusable);
    }

    private static int TypeOf(VaultFileKind kind) => kind switch
    {
        VaultFileKind.Photo => VaultBackupFormat.TPhoto,
        VaultFileKind.Media => VaultBackupFormat.TMedia,
        _ => VaultBackupFormat.TDocument,
    };

    private static VaultFileKind KindOf(int type) => type switch
    {
        VaultBackupFormat.TPhoto => VaultFileKind.Photo,
        VaultBackupFormat.TMedia => VaultFileKind.Media,
        _ => VaultFileKind.Document,
    };

    private static string Sha(byte[] data) => VaultCryptoCore.Hex(SHA256.HashData(data));
}
