/*
 * Tests VaultStore directly. Each open reads vault.bin in a temp directory with a random key held
 * in a MemoryKeyStore and a clock that reads _now. The tests move that clock forward to order
 * their edits. Opening again reads the file back, so checks on the second store show what was
 * saved.
 */
using System.Security.Cryptography;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault;

namespace Belrivel.Tests.Passwords;

public sealed class VaultStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vault-store-").FullName;
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Milliseconds; tests add 1000 so that later edits get later timestamps.
    /// </summary>
    private long _now = 1_700_000_000_000;

    private string FilePath => Path.Combine(_dir, "vault.bin");

    /// <summary>
    /// With no key given, a copy of the test key is used.
    /// </summary>
    private VaultStore Open(byte[]? key = null) =>
        VaultStore.Open(FilePath, new MemoryKeyStore((key ?? _key).ToArray()), () => _now, false);

    /// <summary>
    /// Returns the reason of the VaultException the open throws.
    /// </summary>
    private string Refused(Func<VaultStore> open) => Assert.Throws<VaultException>(() => open()).Reason;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Logins_added_edited_and_deleted_read_back_after_reopening_with_tombstones()
    {
        var s = Open();
        var mail = s.Add(new VaultItem { Title = "Mail", Username = "ann", Password = "one", Domains = new[] { "mail.example.com" } });
        _now += 1000;
        // Update keeps the replaced password "one" as the only history entry.
        var edited = s.Update(mail with { Password = "two" });
        Assert.Equal("one", Assert.Single(edited.History).Password);
        var bank = s.Add(new VaultItem { Title = "Bank", Password = "secret" });
        Assert.True(s.Delete(bank.Id));
        // A second delete returns false, because the item is already a tombstone.
        Assert.False(s.Delete(bank.Id));
        // Updating a deleted item throws not_found.
        Assert.Equal("not_found", Assert.Throws<VaultException>(() => s.Update(bank with { Password = "again" })).Reason);

        var back = Open();
        // The device id survives a reopen.
        Assert.Equal(s.DeviceId, back.DeviceId);
        Assert.Equal(mail.Id, Assert.Single(back.Live).Id);
        Assert.Equal("two", back.Items[mail.Id].Password);
        Assert.Equal("one", back.Items[mail.Id].History[0].Password);
        // The delete is kept as a tombstone that carries nothing secret, and waits to be synced.
        var tomb = back.Items[bank.Id];
        Assert.True(tomb.Deleted);
        Assert.Equal("", tomb.Password);
        Assert.Contains(bank.Id, back.Dirty);
        // After a reopen, the clock moves past the tombstone's timestamp, so new writes order
        // after it.
        Assert.True(back.Clock.Next() > tomb.Updated);

        // Search: empty shows all, otherwise any field, letter case ignored; tombstones never.
        Assert.True(VaultStore.Matches(back.Items[mail.Id], ""));
        // "EXAMPLE" matches mail.example.com with letter case ignored.
        Assert.True(VaultStore.Matches(back.Items[mail.Id], "EXAMPLE"));
        Assert.False(VaultStore.Matches(back.Items[mail.Id], "bank"));
        Assert.False(VaultStore.Matches(tomb, ""));
    }

    [Fact]
    public void A_wrong_key_or_a_damaged_file_is_refused_with_its_code()
    {
        Open().Add(new VaultItem { Title = "Mail", Password = "pw" });
        // A wrong key is refused with "decrypt".
        Assert.Equal("decrypt", Refused(() => Open(RandomNumberGenerator.GetBytes(32))));

        var bytes = File.ReadAllBytes(FilePath);
        // Flipping one bit of the last byte is refused the same way as a wrong key.
        bytes[^1] ^= 1;
        File.WriteAllBytes(FilePath, bytes);
        Assert.Equal("decrypt", Refused(() => Open()));

        File.WriteAllBytes(FilePath, "not a vault at all, not even close"u8.ToArray());
        // Bytes that are not a sealed vault give not_a_vault.
        Assert.Equal("not_a_vault", Refused(() => Open()));

        File.WriteAllBytes(FilePath, VaultCipher.Seal(_key, "{\"v\":2}"u8.ToArray()));
        // Validly sealed but version 2 gives "newer".
        Assert.Equal("newer", Refused(() => Open()));

        File.WriteAllBytes(FilePath, VaultCipher.Seal(_key, "[1,2"u8.ToArray()));
        // Sealed, but the content does not parse as JSON, gives "malformed".
        Assert.Equal("malformed", Refused(() => Open()));

        File.WriteAllBytes(FilePath, VaultCipher.Seal(_key, """
            {"v":1,"dev":"AAAAAAAAAAAAAAAAAAAAAA","clock":0,"lastSync":0,"dirty":[],
             "items":[{"v":1,"kind":"login","id":"x","updated":0,"dev":"AAAAAAAAAAAAAAAAAAAAAA","deleted":true}]}
            """u8.ToArray()));
        // An item the store rejects gives a reason that begins with bad_item, so more text may
        // follow.
        Assert.StartsWith("bad_item", Refused(() => Open()));
    }

    [Fact]
    public void Import_adds_new_logins_keeps_current_and_deleted_ones_and_skips_damaged_ones()
    {
        var s = Open();
        var same = s.Add(new VaultItem { Title = "Same", Password = "s" });
        var gone = s.Add(new VaultItem { Title = "Gone", Password = "g" });
        var older = s.Add(new VaultItem { Title = "Older", Password = "old" });
        _now += 1000;
        s.Delete(gone.Id);

        // Six inputs: one identical, one already deleted in the store, one newer by 500 ms, one
        // new with history, and two the store skips.
        var r = s.Import(new[]
        {
            same,
            gone,
            older with { Password = "new", Updated = older.Updated + 500 },
            new VaultItem { Id = "fromphone", Title = "Phone", Password = "p", Created = 5, Updated = 5,
                            History = new[] { new PasswordHistoryEntry("earlier", 4) } },
            new VaultItem { Id = "not an id!", Password = "x" },
            new VaultItem { Id = "nopassword", Title = "Empty" },
        });

        // The five counts add up to the six inputs.
        Assert.Equal(new VaultImportResult(1, 1, 1, 1, 2), r);
        var back = Open();
        // The store's delete wins over the live copy being imported.
        Assert.True(back.Items[gone.Id].Deleted);
        Assert.Equal("new", back.Items[older.Id].Password);
        // The newer import replaces the password and keeps the old one in history.
        Assert.Equal("old", back.Items[older.Id].History[0].Password);
        Assert.Equal("earlier", back.Items["fromphone"].History[0].Password);
        // The imported item is marked dirty so it gets synced.
        Assert.Contains("fromphone", back.Dirty);
    }

    [Fact]
    public void The_vault_holds_at_most_5000_logins()
    {
        var s = Open();
        // The import fills the store to exactly MaxItems.
        s.Import(Enumerable.Range(0, VaultStore.MaxItems).Select(i => new VaultItem { Id = "i" + i, Password = "p" }));
        Assert.Equal(VaultStore.MaxItems, Open().LiveCount);
        // One more login is refused with too_many, whether by Add or by Import.
        Assert.Equal("too_many", Assert.Throws<VaultException>(() => s.Add(new VaultItem { Password = "p" })).Reason);
        Assert.Equal("too_many", Assert.Throws<VaultException>(() => s.Import(new[] { new VaultItem { Id = "more", Password = "p" } })).Reason);
    }
}
