using System.Security.Cryptography;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Format;

namespace Belrivel.Tests.Passwords.Files;

public sealed class BackupTests : IDisposable
{
    /// <summary>
    /// Two separate vaults: exports are read from the first and imported into the second.
    /// </summary>
    private readonly TestVault _from = new(), _to = new();
    private readonly string _out = Directory.CreateTempSubdirectory("belrivel-backup-").FullName;

    public void Dispose()
    {
        _from.Dispose();
        _to.Dispose();
        Directory.Delete(_out, true);
    }

    private static readonly VaultItem Mail = new() { Title = "Mail", Username = "me@mail.example", Password = "first-pass", Domains = ["mail.example"], Tags = ["Work"] };
    private static readonly VaultItem Bank = new() { Title = "Bank", Username = "me", Password = "second-pass", Domains = ["bank.example"] };

    private string Source(string name, byte[] data)
    {
        var path = Path.Combine(_out, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void Whole_vault_backup_restores_passwords_notes_and_files_into_an_empty_vault()
    {
        var s = _from.Session;
        s.Write(v => v.Add(Mail));
        var note = s.Notes!.Add("Wifi", "the code is 1234");
        s.Notes.SetTags(note.Id, ["Home"]);
        // The JPEG header makes the store take this file as a photo.
        var photo = s.Files!.Add(Source("cat.jpg", [0xFF, 0xD8, 0xFF, 0xE0, .. RandomNumberGenerator.GetBytes(300_000)]));
        var doc = s.Files.Add(Source("tax.pdf", RandomNumberGenerator.GetBytes(1000)));
        s.Files.SetTags(doc.Id, ["Tax"]);
        var path = Path.Combine(_out, VaultBackupService.FileName());
        var pass = "a long passphrase".ToCharArray();

        // The export needs a fresh confirmation, used up by the export itself.
        Assert.Equal("reauth", Assert.Throws<VaultException>(() => VaultBackupService.Export(s, path, pass, null, default)).Reason);
        // This grants the confirmation named for this export, and the export then uses it up.
        _from.Confirm("vault_backup");
        var sent = VaultBackupService.Export(s, path, pass, null, default);
        // One login, one note and two files.
        Assert.Equal((1, 1, 2), (sent.Passwords, sent.Notes, sent.Files));
        Assert.Equal(new FileInfo(path).Length, sent.Bytes);
        // Bytes equals the final file size, and no .tmp file is left behind.
        Assert.False(File.Exists(path + ".tmp"));

        var t = _to.Session;
        // A wrong passphrase throws before anything is imported, so the target stays empty.
        Assert.Throws<WrongPassphraseException>(() => VaultBackupService.Import(t, path, "wrong passphrase".ToCharArray(), null, default));
        Assert.Equal(0, t.Store!.LiveCount);

        var got = VaultBackupService.Import(t, path, pass, null, default);
        // Everything is added, with nothing updated, skipped or unusable.
        Assert.Equal((1, 0, 1, 0, 2, 0, 0), (got.PasswordsAdded, got.PasswordsUpdated, got.NotesAdded, got.NotesUpdated,
            got.FilesAdded, got.FilesSkipped, got.Unusable));
        var login = Assert.Single(t.Store!.Live);
        Assert.Equal((Mail.Title, Mail.Username, Mail.Password, "Work"), (login.Title, login.Username, login.Password, login.Tags.Single()));
        var n = Assert.Single(t.Notes!.List(null));
        Assert.Equal(("Wifi", "the code is 1234", "Home"), (n.Title, n.Body, t.Notes.TagsOf(n.Id).Single()));
        var files = t.Files!.All(null);
        // Ordered by name, cat.jpg comes before tax.pdf, and the content hashes match the
        // originals.
        Assert.Equal([photo.Sha256, doc.Sha256], files.OrderBy(f => f.Name).Select(f => f.Sha256));
        var tax = files.Single(f => f.Name == "tax.pdf");
        // Tags and the Added time carry over from the source vault.
        Assert.Equal(("Tax", doc.Added), (tax.Tags.Single(), tax.Added));
        Assert.Equal(Read(s, doc.Id), Read(t, tax.Id));

        // The same backup again adds nothing.
        var again = VaultBackupService.Import(t, path, pass, null, default);
        // Both files are counted as skipped, and the file count stays at 2.
        Assert.Equal((0, 0, 2), (again.PasswordsAdded, again.NotesAdded, again.FilesSkipped));
        Assert.Equal(2, t.Files.All(null).Count);
    }

    private static byte[] Read(VaultSession s, string id)
    {
        using var stream = s.Files!.OpenRead(id);
        var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    [Fact]
    public void Passwords_backup_round_trip_and_wrong_passphrase()
    {
        _from.Session.Write(v => v.Add(Mail));
        _from.Session.Write(v => v.Add(Bank));
        var path = Path.Combine(_out, "p.aegixpw");
        _from.Confirm("passwords_backup");
        // This export needs its own confirmation and returns the number of logins written, here 2.
        Assert.Equal(2, _from.Session.ExportPasswordsBackup(path, "correct horse battery"));

        // As the Vault card imports it.
        var items = PwBackup.ParseExport(PwBackup.Open(File.ReadAllBytes(path), "correct horse battery"));
        var r = _to.Session.Write(v => v.Import(items));
        Assert.Equal((2, 0), (r.Added, r.Updated));
        // Ids are kept as well, so the imported items are the same items as in the source.
        Assert.Equal(_from.Session.Store!.Live.Select(i => (i.Id, i.Title, i.Username, i.Password, string.Join(",", i.Tags))),
            _to.Session.Store!.Live.Select(i => (i.Id, i.Title, i.Username, i.Password, string.Join(",", i.Tags))));
        Assert.Equal("wrong_passphrase", Assert.Throws<BackupException>(() => PwBackup.Open(File.ReadAllBytes(path), "wrong horse battery")).Reason);
    }
}
