/*
 * Tests that locking and erasing a TestVault session close its logins, notes and files. A small
 * three-byte file, written in the vault's directory, serves as the file to add.
 */
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault;
using Belrivel.Tests.Passwords.Files;

namespace Belrivel.Tests.Passwords;

public sealed class LockEraseTests : IDisposable
{
    private readonly TestVault _vault = new();

    public void Dispose() => _vault.Dispose();

    private string Source()
    {
        var path = Path.Combine(_vault.Dir, "a.txt");
        File.WriteAllBytes(path, [1, 2, 3]);
        return path;
    }

    [Fact]
    public void Locking_closes_every_layer_and_removes_decrypted_copies()
    {
        var s = _vault.Session;
        var files = s.Files!;
        // A decrypted temp copy exists before the lock, so Lock has to delete it.
        var copy = files.OpenTempCopy(files.Add(Source()).Id);

        s.Lock();
        Assert.False(File.Exists(copy));
        Assert.Null(s.Store);
        Assert.Null(s.Files);
        Assert.Equal("locked", Assert.Throws<VaultException>(() => s.Write(v => v.LiveCount)).Reason);
        // The Files object captured before locking still throws "locked", so a reference kept from
        // earlier stays unusable.
        Assert.Equal("locked", Assert.Throws<VaultException>(() => files.All(null)).Reason);
    }

    [Fact]
    public void Erasing_removes_logins_notes_and_files_and_leaves_no_vault()
    {
        var s = _vault.Session;
        s.Write(v => v.Add(new VaultItem { Title = "Mail", Password = "pw" }));
        s.Notes!.Add("Wifi", "1234");
        s.Files!.Add(Source());

        // EraseAll takes the session back to NotSetUp with nothing pending and removes the vault
        // file, the notes file and the files directory.
        s.EraseAll();
        Assert.Equal(VaultState.NotSetUp, s.State);
        Assert.False(s.ErasePending);
        Assert.False(File.Exists(s.VaultPath));
        Assert.False(File.Exists(s.NotesPath));
        Assert.False(Directory.Exists(s.FilesDir));
    }
}
