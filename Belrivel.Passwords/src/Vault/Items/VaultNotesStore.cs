/*
 * Keeps the vault's notes and their tags in memory, loaded once from a sealed file and written
 * back whole on every change. The constructor decrypts and parses the file. If that fails it keeps
 * an empty state and sets LoadError, which blocks every write. Reads and writes share one lock.
 * Each edit goes through Commit, which changes copies, saves them, and only then swaps them in, so
 * a failed save leaves the state as it was. Close wipes the key and ends all later calls with
 * "locked".
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Vault.Format;

namespace Belrivel.Passwords.Vault.Items;

/// <summary>
/// The vault's notes, in <c>notes.bin</c> sealed with the notes key. Inside: the length of the
/// notes (4, big-endian), the notes as <see cref="VaultNotesCodec"/> writes them, then their tags
/// as a JSON object <c>{ "note id": ["tag", …] }</c>, the shape a backup's notes record carries.
/// </summary>
public sealed class VaultNotesStore
{
    public const int MaxTitle = 200;
    public const int MaxBody = 100_000;

    private static readonly byte[] Aad = VaultCryptoCore.Aad("notes", "list");

    private readonly string _path;
    private readonly byte[] _key;
    private readonly Func<long> _now;
    /// <summary>
    /// Called with false after a List and with true after each successful Commit, both times
    /// outside the lock.
    /// </summary>
    private readonly Action<bool> _activity;
    /// <summary>
    /// Guards _notes, _tags and _closed, and the wiping of the key.
    /// </summary>
    private readonly object _gate = new();
    private List<VaultNote> _notes = new();
    /// <summary>
    /// Keyed by note id, compared ordinally. Load, SetTags and Import never store an empty list, so
    /// a note without tags has no entry.
    /// </summary>
    private Dictionary<string, IReadOnlyList<string>> _tags = new(StringComparer.Ordinal);
    private bool _closed;

    public VaultNotesStore(string path, byte[] key, Func<long> now, Action<bool> activity)
    {
        _path = path;
        _key = key;
        _now = now;
        _activity = activity;
        // With no file the store starts empty, and the file is created by the first Commit.
        if (!File.Exists(path)) return;
        byte[]? plain = null;
        try
        {
            plain = SealedFile.Open(_key, File.ReadAllBytes(path), Aad);
            (_notes, _tags) = Parse(plain);
        }
        catch (Exception e) when (e is VaultException or FormatException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Nothing is shown and every write is refused, so the file is never overwritten.
            _notes = new();
            _tags = new(StringComparer.Ordinal);
            LoadError = "notes_unreadable";
        }
        finally { if (plain != null) CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>Set for a read-only (legacy) vault.</summary>
    public bool ReadOnly { get; init; }

    /// <summary>"notes_unreadable" when notes.bin could not be opened, else null.</summary>
    public string? LoadError { get; }

    /// <summary>The notes carrying <paramref name="tag"/> (all for null), last changed first.</summary>
    public IReadOnlyList<VaultNote> List(string? tag)
    {
        List<VaultNote> result;
        lock (_gate)
        {
            RequireOpen();
            // OrderByDescending is stable, so notes with the same Updated value keep their stored
            // order.
            result = _notes.Where(n => VaultTagging.Has(TagsOfLocked(n.Id), tag))
                           .OrderByDescending(n => n.Updated).ToList();
        }
        _activity(false);
        return result;
    }

    public IReadOnlyList<string> TagsOf(string id)
    {
        lock (_gate)
        {
            RequireOpen();
            return TagsOfLocked(id);
        }
    }

    /// <summary>The tag list of every note that has tags.</summary>
    public IReadOnlyList<IReadOnlyList<string>> AllTagLists()
    {
        lock (_gate)
        {
            RequireOpen();
            // Stored lists are never empty, so in practice this returns one list per tagged note.
            return _tags.Values.Where(t => t.Count > 0).ToList();
        }
    }

    public VaultNote Add(string title, string body)
    {
        CheckLength(title, body);
        var now = _now();
        // Both time fields get the same clock reading. The note is returned only if Commit saved
        // it.
        var note = new VaultNote(LinkCrypto.RandomB64u(16), title, body, now, now);
        Commit((notes, _) => notes.Add(note));
        return note;
    }

    public VaultNote Update(string id, string title, string body)
    {
        CheckLength(title, body);
        VaultNote? note = null;
        Commit((notes, _) =>
        {
            int i = IndexOf(notes, id);
            // An unknown id throws not_found from IndexOf inside the edit, before Save, so nothing
            // is written.
            note = notes[i] with { Title = title, Body = body, Updated = _now() };
            notes[i] = note;
        });
        // The edit either assigned note or threw, so it is set here.
        return note!;
    }

    public void Delete(string id) => Commit((notes, tags) =>
    {
        notes.RemoveAt(IndexOf(notes, id));
        // The note's tag entry goes with it. Save would also drop tags that have no note.
        tags.Remove(id);
    });

    public void SetTags(string id, IEnumerable<string> tags)
    {
        var norm = VaultTags.Normalize(tags);
        lock (_gate)
        {
            RequireWritable();
            // Called only for its throw: an unknown id fails before any write.
            IndexOf(_notes, id);
            // An unchanged set returns without writing and without an activity call.
            if (VaultTagging.SameSet(TagsOfLocked(id), norm)) return;
        }
        Commit((_, t) =>
        {
            // An empty normalized list removes the entry rather than storing it.
            if (norm.Count == 0) t.Remove(id);
            else t[id] = norm;
        });
    }

    /// <summary>Every note and the tags of each, for a backup.</summary>
    internal (List<VaultNote> Notes, Dictionary<string, IReadOnlyList<string>> Tags) Snapshot()
    {
        lock (_gate)
        {
            RequireOpen();
            // The list and dictionary are new, but the notes and tag lists in them are the stored
            // ones.
            return (_notes.ToList(), new Dictionary<string, IReadOnlyList<string>>(_tags, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Notes from a backup: a new id is added, a known one is replaced only when the backup's copy
    /// is newer (its tags joined to the ones here). Written once for the whole batch.
    /// </summary>
    internal (int Added, int Updated) Import(IReadOnlyList<VaultNote> incoming, IReadOnlyDictionary<string, IReadOnlyList<string>>? tags)
    {
        int added = 0, updated = 0;
        Commit((notes, t) =>
        {
            foreach (var n in incoming)
            {
                // A backup note with an empty id is added under a fresh id.
                var id = n.Id.Length > 0 ? n.Id : LinkCrypto.RandomB64u(16);
                // Tags are looked up under the backup's own id, so a note that got a fresh id
                // takes its tags from the "" key.
                var theirs = tags != null && tags.TryGetValue(n.Id, out var l) ? l : Array.Empty<string>();
                int i = notes.FindIndex(x => x.Id == id);
                // The search runs on the working copy, so a second note with the same id in one
                // batch replaces the first only if it is newer.
                if (i < 0)
                {
                    notes.Add(n with { Id = id });
                    if (theirs.Count > 0) t[id] = VaultTags.Normalize(theirs);
                    added++;
                }
                else if (n.Updated > notes[i].Updated)
                {
                    notes[i] = n;
                    var merged = VaultTagging.Union(t.TryGetValue(id, out var mine) ? mine : Array.Empty<string>(), theirs);
                    if (merged.Count > 0) t[id] = merged;
                    updated++;
                }
            }
        });
        // If Commit throws, no counts are returned and the state is unchanged.
        return (added, updated);
    }

    /// <summary>Wipes the key; every call after this reports "locked".</summary>
    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            // The constructor kept the caller's array, not a copy, so the caller's key bytes are
            // zeroed too.
            CryptographicOperations.ZeroMemory(_key);
            _notes = new();
            _tags = new(StringComparer.Ordinal);
        }
    }

    /// <summary>Applies the edits to copies, writes them, and only then takes them as the state.</summary>
    private void Commit(Action<List<VaultNote>, Dictionary<string, IReadOnlyList<string>>> edit)
    {
        lock (_gate)
        {
            RequireWritable();
            var notes = _notes.ToList();
            var tags = new Dictionary<string, IReadOnlyList<string>>(_tags, StringComparer.Ordinal);
            // An exception from the edit leaves before Save, so nothing is written and the state
            // is kept.
            edit(notes, tags);
            Save(notes, tags);
            // Reached only after Save returns; a throwing Save leaves the old lists in place.
            _notes = notes;
            _tags = tags;
        }
        _activity(true);
    }

    private void Save(List<VaultNote> notes, Dictionary<string, IReadOnlyList<string>> tags)
    {
        byte[] codec = VaultNotesCodec.Encode(notes);
        using var json = new MemoryStream();
        using (var w = new Utf8JsonWriter(json))
        {
            w.WriteStartObject();
            foreach (var (id, t) in tags)
            {
                // Empty tag lists and tags of ids with no note are left out of the file.
                if (t.Count == 0 || !notes.Any(n => n.Id == id)) continue;
                w.WritePropertyName(id);
                VaultTags.WriteArray(w, t);
            }
            w.WriteEndObject();
        }
        // For example, a 10-byte codec and json "{}" give 16 bytes: the length 10 in bytes 0–3,
        // the codec in bytes 4–13 and the JSON in bytes 14–15.
        var plain = new byte[4 + codec.Length + json.Length];
        BinaryPrimitives.WriteInt32BigEndian(plain, codec.Length);
        codec.CopyTo(plain, 4);
        // GetBuffer may be longer than the data, so only Length bytes are copied.
        json.GetBuffer().AsSpan(0, (int)json.Length).CopyTo(plain.AsSpan(4 + codec.Length));
        // IO and access errors become VaultException "write", which callers already handle.
        try { AtomicFile.Write(_path, SealedFile.Wrap(_key, plain, Aad)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("write", e); }
        finally
        {
            CryptographicOperations.ZeroMemory(codec);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static (List<VaultNote>, Dictionary<string, IReadOnlyList<string>>) Parse(byte[] plain)
    {
        if (plain.Length < 4) throw new FormatException("truncated notes file");
        int len = BinaryPrimitives.ReadInt32BigEndian(plain);
        // A negative length or one past the data is rejected. With 20 bytes, len 16 fits and
        // leaves no tags, and len 17 throws.
        if (len < 0 || len > plain.Length - 4) throw new FormatException("truncated notes file");
        var notes = VaultNotesCodec.Decode(plain.AsSpan(4, len).ToArray());
        var tags = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var rest = plain.AsMemory(4 + len);
        // An empty remainder means there are no tags.
        if (rest.Length > 0)
        {
            using var doc = JsonDocument.Parse(rest);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("bad note tags");
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var t = VaultTags.FromJson(p.Value);
                // Empty tag lists read from the file are dropped, as on write.
                if (t.Count > 0) tags[p.Name] = t;
            }
        }
        return (notes, tags);
    }

    private static void CheckLength(string title, string body)
    {
        // Lengths are counted in UTF-16 chars, not bytes or letters.
        if (title.Length > MaxTitle || body.Length > MaxBody) throw new VaultException("note_too_long");
    }

    private IReadOnlyList<string> TagsOfLocked(string id) =>
        _tags.TryGetValue(id, out var t) ? t : Array.Empty<string>();

    private static int IndexOf(List<VaultNote> notes, string id)
    {
        int i = notes.FindIndex(n => n.Id == id);
        return i >= 0 ? i : throw new VaultException("not_found");
    }

    private void RequireOpen()
    {
        if (_closed) throw new VaultException("locked");
    }

    private void RequireWritable()
    {
        RequireOpen();
        if (ReadOnly) throw new VaultException("read_only");
        // The load error code itself is the reason, so writes fail with "notes_unreadable".
        if (LoadError != null) throw new VaultException(LoadError);
    }
}
