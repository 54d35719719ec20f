using System.Security.Cryptography;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Tests.Passwords.Files;

public sealed class NotesStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belrivel-notes-").FullName;
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private long _clock = 1_700_000_000_000;

    public void Dispose() => Directory.Delete(_dir, true);

    private string NotesPath => Path.Combine(_dir, "notes.bin");

    /// <summary>
    /// Each call moves the clock on by 1000, so an update always gets a later Updated time.
    /// </summary>
    private VaultNotesStore Open() => new(NotesPath, _key.ToArray(), () => _clock += 1000, _ => { });

    [Fact]
    public void Notes_and_their_tags_survive_reopen_and_delete()
    {
        var store = Open();
        var shop = store.Add("Shopping", "milk");
        // With an empty title, DisplayTitle falls back to the first line of the body.
        var plan = store.Add("", "first line\nsecond");
        var edited = store.Update(shop.Id, "Shopping", "milk, bread");
        Assert.True(edited.Updated > shop.Updated);
        // Duplicate tags are removed ignoring case and the rest are trimmed, which leaves ["Home",
        // "Errands"].
        store.SetTags(shop.Id, ["Home", "home", " Errands "]);
        store.SetTags(plan.Id, ["Work"]);
        // A 201-character title is refused.
        Assert.Equal("note_too_long", Assert.Throws<VaultException>(() => store.Add(new string('x', 201), "")).Reason);
        Assert.Equal("not_found", Assert.Throws<VaultException>(() => store.Update("nope", "a", "b")).Reason);

        store = Open();
        // Last changed first.
        Assert.Equal([shop.Id, plan.Id], store.List(null).Select(n => n.Id));
        Assert.Equal("milk, bread", store.List(null)[0].Body);
        Assert.Equal("first line", store.List(null)[1].DisplayTitle);
        Assert.Equal(["Home", "Errands"], store.TagsOf(shop.Id));
        // Tag matching ignores case.
        Assert.Equal([plan.Id], store.List("work").Select(n => n.Id));
        // There is one tag list for each tagged note.
        Assert.Equal(2, store.AllTagLists().Count);

        store.Delete(shop.Id);
        store = Open();
        Assert.Equal([plan.Id], store.List(null).Select(n => n.Id));
        // Deleting a note also drops its tags.
        Assert.Empty(store.TagsOf(shop.Id));
    }

    [Fact]
    public void Unreadable_notes_file_is_kept_and_never_overwritten()
    {
        Open().Add("Secret", "text");
        var bytes = File.ReadAllBytes(NotesPath);
        // A store opened with another key sees the same file as unreadable.
        var other = new VaultNotesStore(NotesPath, RandomNumberGenerator.GetBytes(32), () => 0, _ => { });
        // The store reports the error, lists nothing, refuses to add, and leaves the file's bytes
        // as they were.
        Assert.Equal("notes_unreadable", other.LoadError);
        Assert.Empty(other.List(null));
        Assert.Equal("notes_unreadable", Assert.Throws<VaultException>(() => other.Add("New", "")).Reason);
        Assert.Equal(bytes, File.ReadAllBytes(NotesPath));
    }
}
