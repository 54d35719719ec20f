/*
 * Tests crash recovery of VaultRekey. Each scenario stores a login under one key, then runs a
 * re-key whose step hook throws at "key_rk", leaving the journal and the re-sealed copy on disk.
 * It then calls Recover on a new VaultRekey and checks which key opens the vault. The temp
 * directory is removed on dispose.
 */
using System.Security.Cryptography;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault;

namespace Belrivel.Tests.Passwords;

public sealed class VaultRekeyTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vault-rekey-").FullName;
    private readonly byte[] _oldKey = RandomNumberGenerator.GetBytes(32);
    private readonly byte[] _newKey = RandomNumberGenerator.GetBytes(32);

    private string VaultPath => Path.Combine(_dir, "vault.bin");
    private string KeyPath => Path.Combine(_dir, "vault2.bin");
    private string JournalPath => Path.Combine(_dir, VaultRekey.JournalName);

    /// <summary>
    /// Each open gets its own copy of the key bytes, and the clock is fixed at 1.
    /// </summary>
    private VaultStore OpenWith(byte[] key) => VaultStore.Open(VaultPath, new MemoryKeyStore(key.ToArray()), () => 1, false);

    private VaultRekey Rekey(Action<string>? hook = null) => new(_dir, KeyPath, _ => { }, hook, () => long.MaxValue);

    /// <summary>A run killed right before the new key file is written: the journal and the
    /// re-sealed copy are left on disk.</summary>
    private void RunUntilKilled(byte[] from, byte[] to)
    {
        // The key file uses fixed field values; the run is stopped before it is ever written.
        var keyFile = new VaultKeyFile(new string('A', 22), new byte[16], 100_000, new byte[16], "", "", 0, 0,
                                       new Dictionary<string, string>());
        // The hook throws only on step key_rk, so every step before it completes.
        var rekey = Rekey(step => { if (step == "key_rk") throw new RekeyCrashForTests(step); });
        Assert.Throws<RekeyCrashForTests>(() => rekey.Run(from, to, keyFile, _ => true, false, () => { }));
        Assert.True(File.Exists(JournalPath));
        Assert.True(File.Exists(VaultPath + VaultRekey.Suffix));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void An_interrupted_rekey_is_undone_before_its_commit_and_finished_after_it()
    {
        var item = OpenWith(_oldKey).Add(new VaultItem { Title = "Mail", Password = "pw" });

        RunUntilKilled(_oldKey, _newKey);
        // The journal is still in the prepare phase, so recovery rolls back: it deletes the
        // journal and the re-sealed copy, and the old key still opens the vault.
        Rekey().Recover(() => { });
        Assert.False(File.Exists(JournalPath));
        Assert.False(File.Exists(VaultPath + VaultRekey.Suffix));
        Assert.Equal("pw", OpenWith(_oldKey).Items[item.Id].Password);

        // The same interruption once the commit record had landed: recovery moves to the new key.
        RunUntilKilled(_oldKey, _newKey);
        // Rewriting the phase to commit in the journal makes recovery roll forward instead.
        File.WriteAllText(JournalPath, File.ReadAllText(JournalPath).Replace("\"prepare\"", "\"commit\""));
        Rekey().Recover(() => { });
        Assert.False(File.Exists(JournalPath));
        Assert.Equal("pw", OpenWith(_newKey).Items[item.Id].Password);
        // After rolling forward, the old key fails with "decrypt".
        Assert.Equal("decrypt", Assert.Throws<VaultException>(() => OpenWith(_oldKey)).Reason);

        // A journal that does not parse is decided from the key files: no new key anywhere, undone.
        RunUntilKilled(_newKey, _oldKey);
        File.WriteAllText(JournalPath, "{\"v\":1,\"phase\":\"prepare\",\"files\":[\"../vault.bin\"]}");
        Rekey().Recover(() => { });
        Assert.False(File.Exists(JournalPath));
        Assert.False(File.Exists(VaultPath + VaultRekey.Suffix));
        // This run went from _newKey back to _oldKey, so after the undo the vault must still open
        // with _newKey, the key it held before the run.
        Assert.Equal("pw", OpenWith(_newKey).Items[item.Id].Password);
    }
}
