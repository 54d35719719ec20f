using System.Security.Cryptography;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Format;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Tests.Passwords.Files;

public sealed class RekeyFilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belrivel-rekey-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// These use the same HKDF info strings as the vault session, so the stores here read what the
    /// vault would.
    /// </summary>
    private static byte[] FilesKey(byte[] dek) => VaultCryptoCore.Hkdf(dek, null, "belrivel-pc-vault-v1|files", 32);
    private static byte[] NotesKey(byte[] dek) => VaultCryptoCore.Hkdf(dek, null, "belrivel-pc-vault-v1|notes", 32);

    [Fact]
    public void Rekey_work_copies_of_files_and_notes_open_under_the_new_key()
    {
        byte[] oldDek = RandomNumberGenerator.GetBytes(32), newDek = RandomNumberGenerator.GetBytes(32);
        var data = RandomNumberGenerator.GetBytes(300_000);
        var src = Path.Combine(_dir, "plan.pdf");
        File.WriteAllBytes(src, data);
        var files = new VaultFilesStore(_dir, FilesKey(oldDek), () => 1, _ => { });
        var f = files.Add(src);
        files.SetTags(f.Id, ["Work"]);
        var notesPath = Path.Combine(_dir, "notes.bin");
        var notes = new VaultNotesStore(notesPath, NotesKey(oldDek), () => 1, _ => { });
        var n = notes.Add("Wifi", "1234");
        notes.SetTags(n.Id, ["Home"]);

        // The new key file is DPAPI-sealed, so the run is stopped just before it is written:
        // every work copy (.rk) is done and verified by then.
        var rekey = new VaultRekey(_dir, Path.Combine(_dir, "vault2.bin"), _ => { },
            step => { if (step == "key_rk") throw new RekeyCrashForTests(step); }, () => long.MaxValue);
        var keyFile = VaultKeyFile.Build(Vault2fCrypto.NewVaultId(), RandomNumberGenerator.GetBytes(16), 1000,
            RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(16),
            newDek, Vault2fCrypto.NewVaultId(), "phone");
        // The crash has to come out of Run, which proves the run stopped at that step.
        Assert.Throws<RekeyCrashForTests>(() => rekey.Run(oldDek, newDek, keyFile, _ => true, false, () => { }));
        // Moving each work copy over its original lets the stores below open them.
        foreach (var rk in Directory.GetFiles(_dir, "*.rk", SearchOption.AllDirectories))
            File.Move(rk, rk[..^3], true);

        files = new VaultFilesStore(_dir, FilesKey(newDek), () => 1, _ => { });
        var row = Assert.Single(files.All("work"));
        var back = new MemoryStream();
        using (var s = files.OpenRead(row.Id)) s.CopyTo(back);
        Assert.Equal(data, back.ToArray());
        notes = new VaultNotesStore(notesPath, NotesKey(newDek), () => 1, _ => { });
        Assert.Equal(("Wifi", "Home"), (Assert.Single(notes.List("home")).Title, notes.TagsOf(n.Id).Single()));
        // After the move, the old key no longer opens the file list.
        Assert.Equal("files_unreadable", new VaultFilesStore(_dir, FilesKey(oldDek), () => 1, _ => { }).LoadError);
    }
}
