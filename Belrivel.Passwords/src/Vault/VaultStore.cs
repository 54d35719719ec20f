using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// The saved logins (vault.bin), sealed with the vault key: every item by id — tombstones included,
/// so a delete syncs — the ids not yet sent (dirty), this vault's device id, its sync clock and the
/// last sync. Every change is written whole before it shows: a failed write leaves the store as it
/// was. Readers get snapshots, so a list being drawn never sees a change half made.
/// </summary>
public sealed class VaultStore
{
    /// <summary>Live logins one vault holds at most.</summary>
    public const int MaxItems = 5000;
    public const int Version = 1;

    private readonly string _path;
    private readonly bool _readOnly;
    private byte[] _key;
    private Dictionary<string, VaultItem> _items;
    private HashSet<string> _dirty;

    private VaultStore(string path, byte[] key, bool readOnly, string deviceId, SyncClock clock, long lastSyncAt,
                       Dictionary<string, VaultItem> items, HashSet<string> dirty)
    {
        _path = path;
        _key = key;
        _readOnly = readOnly;
        DeviceId = deviceId;
        Clock = clock;
        LastSyncAt = lastSyncAt;
        _items = items;
        _dirty = dirty;
    }

    /// <summary>Every item by id, tombstones included.</summary>
    public IReadOnlyDictionary<string, VaultItem> Items => _items;

    /// <summary>Ids changed here and not yet sent.</summary>
    public IReadOnlyCollection<string> Dirty => _dirty;

    /// <summary>This vault's id as a sync device (22 characters); a new vault file gets a new one.</summary>
    public string DeviceId { get; }

    public SyncClock Clock { get; }

    public long LastSyncAt { get; private set; }

    /// <summary>The logins that are not deleted, by title.</summary>
    public IReadOnlyList<VaultItem> Live =>
        _items.Values.Where(i => !i.Deleted)
            .OrderBy(i => i.DisplayTitle, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(i => i.Id, StringComparer.Ordinal)
            .ToList();

    public int LiveCount => _items.Values.Count(i => !i.Deleted);

    /// <summary>Opens the store at <paramref name="path"/>; with no file there, a new empty one
    /// (written at once unless read only, so its device id stays).</summary>
    public static VaultStore Open(string path, IVaultKeyStore keys, Func<long> now, bool readOnly)
    {
        var key = keys.Load();
        try
        {
            VaultStore store;
            if (!File.Exists(path))
            {
                store = new VaultStore(path, key, readOnly, LinkCrypto.RandomB64u(16), new SyncClock(0, now), 0,
                    new Dictionary<string, VaultItem>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal));
                if (!readOnly) store.Commit(store._items, store._dirty, 0);
                return store;
            }
            byte[] file;
            try { file = File.ReadAllBytes(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("read", e); }
            var plain = VaultCipher.Open(key, file);
            try { store = Parse(path, key, readOnly, now, plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }
            // Tombstones past their time are dropped; the store is written only when some were, and a
            // failed write just keeps them until the next open.
            var pruned = new Dictionary<string, VaultItem>(store._items, StringComparer.Ordinal);
            if (!readOnly && SyncMerge.PruneTombstones(pruned, now()) > 0)
                try { store.Commit(pruned, store._dirty, store.LastSyncAt); }
                catch (VaultException) { }
            return store;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }

    private static VaultStore Parse(string path, byte[] key, bool readOnly, Func<long> now, byte[] plain)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(plain); }
        catch (JsonException e) { throw new VaultException("malformed", e); }
        using (doc)
        {
            try
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) throw new VaultException("malformed");
                if (!root.TryGetProperty("v", out var v) || !v.TryGetInt32(out var version) || version < 1)
                    throw new VaultException("version");
                if (version > Version) throw new VaultException("newer");
                var dev = root.GetProperty("dev").GetString() ?? "";
                if (dev.Length != 22 || !SyncCodec.IsValidId(dev)) throw new VaultException("malformed");
                var items = new Dictionary<string, VaultItem>(StringComparer.Ordinal);
                foreach (var el in root.GetProperty("items").EnumerateArray())
                {
                    SyncRecord rec;
                    try { rec = SyncCodec.Decode(JsonMarshal.GetRawUtf8Value(el)); }
                    catch (SyncFormatException e) { throw new VaultException("bad_item:" + e.Message, e); }
                    if (rec.Kind == SyncRecordKind.Newer) throw new VaultException("newer");
                    if (rec.Kind != SyncRecordKind.Login) throw new VaultException("bad_item:kind");
                    items[rec.Item!.Id] = rec.Item;
                }
                var dirty = new HashSet<string>(StringComparer.Ordinal);
                foreach (var id in root.GetProperty("dirty").EnumerateArray()) dirty.Add(id.GetString() ?? "");
                return new VaultStore(path, key, readOnly, dev, new SyncClock(root.GetProperty("clock").GetInt64(), now),
                    root.GetProperty("lastSync").GetInt64(), items, dirty);
            }
            catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException)
            {
                throw new VaultException("malformed", e);
            }
        }
    }

    /// <summary>Saves a new login under a fresh id (or the one it carries), stamped by this device.</summary>
    public VaultItem Add(VaultItem item)
    {
        if (LiveCount >= MaxItems) throw new VaultException("too_many");
        var id = item.Id.Length > 0 ? item.Id : LinkCrypto.RandomB64u(16);
        // An id already in use (a tombstone too) would merge as an edit of that item.
        if (_items.ContainsKey(id)) id = LinkCrypto.RandomB64u(16);
        var stamped = SyncMerge.LocalEdit(null, item with { Id = id }, DeviceId, Clock);
        SyncCodec.Validate(stamped);
        Put(stamped);
        return stamped;
    }

    /// <summary>Saves an edit; the password it replaces goes to the history.</summary>
    public VaultItem Update(VaultItem edited)
    {
        if (!_items.TryGetValue(edited.Id, out var current) || current.Deleted) throw new VaultException("not_found");
        var stamped = SyncMerge.LocalEdit(current, edited, DeviceId, Clock);
        SyncCodec.Validate(stamped);
        Put(stamped);
        return stamped;
    }

    /// <summary>Replaces the login with a tombstone. False when there was no live login.</summary>
    public bool Delete(string id)
    {
        if (!_items.TryGetValue(id, out var current) || current.Deleted) return false;
        Put(SyncMerge.LocalDelete(current, DeviceId, Clock));
        return true;
    }

    private void Put(VaultItem item)
    {
        var items = new Dictionary<string, VaultItem>(_items, StringComparer.Ordinal) { [item.Id] = item };
        var dirty = new HashSet<string>(_dirty, StringComparer.Ordinal) { item.Id };
        Commit(items, dirty, LastSyncAt);
    }

    /// <summary>
    /// Adds a backup's logins. One already here with the same content, or changed here later than
    /// the backup, stays as it is; one deleted here after the backup stays deleted; an older copy is
    /// replaced, its password kept in the history. Written in one save.
    /// </summary>
    public VaultImportResult Import(IEnumerable<VaultItem> incoming)
    {
        var items = new Dictionary<string, VaultItem>(_items, StringComparer.Ordinal);
        var dirty = new HashSet<string>(_dirty, StringComparer.Ordinal);
        int added = 0, updated = 0, unchanged = 0, skipped = 0, invalid = 0;
        foreach (var it in incoming)
        {
            if (!SyncCodec.IsValidId(it.Id) || it.Password.Length == 0) { invalid++; continue; }
            items.TryGetValue(it.Id, out var current);
            if (current is { Deleted: true } && current.Updated >= it.Updated) { skipped++; continue; }
            if (current is { Deleted: false } && (Same(current, it) || current.Updated >= it.Updated)) { unchanged++; continue; }
            VaultItem stamped;
            try
            {
                // A new login keeps its own history: it is its own "current" record.
                stamped = current is { Deleted: false }
                    ? SyncMerge.LocalEdit(current, it, DeviceId, Clock)
                    : SyncMerge.LocalEdit(it with { Deleted = false }, it, DeviceId, Clock);
                SyncCodec.Validate(stamped);
            }
            catch (SyncFormatException) { invalid++; continue; }
            if (current is { Deleted: false }) updated++; else added++;
            items[stamped.Id] = stamped;
            dirty.Add(stamped.Id);
        }
        if (added > 0 && items.Values.Count(i => !i.Deleted) > MaxItems) throw new VaultException("too_many");
        if (added + updated > 0) Commit(items, dirty, LastSyncAt);
        return new VaultImportResult(added, updated, unchanged, skipped, invalid);
    }

    private static bool Same(VaultItem a, VaultItem b) =>
        a.Title == b.Title && a.Username == b.Username && a.Password == b.Password && a.Notes == b.Notes
        && a.Domains.SequenceEqual(b.Domains) && a.Packages.SequenceEqual(b.Packages) && a.Tags.SequenceEqual(b.Tags);

    /// <summary>Sync's write: the merged items, what is still to send, and the last sync.</summary>
    public void ApplySync(IReadOnlyDictionary<string, VaultItem> items, IEnumerable<string> dirty, long lastSyncAt) =>
        Commit(new Dictionary<string, VaultItem>(items, StringComparer.Ordinal),
               new HashSet<string>(dirty, StringComparer.Ordinal), lastSyncAt);

    /// <summary>Search: an empty query matches every login; otherwise the title, user name, sites,
    /// apps and notes are searched, letter case ignored.</summary>
    public static bool Matches(VaultItem item, string? query)
    {
        var q = (query ?? "").Trim();
        if (q.Length == 0) return !item.Deleted;
        bool Has(string s) => s.Contains(q, StringComparison.CurrentCultureIgnoreCase);
        return !item.Deleted && (Has(item.DisplayTitle) || Has(item.Username) || Has(item.Notes)
                                 || item.Domains.Any(Has) || item.Packages.Any(Has));
    }

    /// <summary>Wipes the key held for saving; the store cannot write after this.</summary>
    public void WipeKey() => CryptographicOperations.ZeroMemory(_key);

    /// <summary>Writes the given state, then makes it the store's.</summary>
    private void Commit(Dictionary<string, VaultItem> items, HashSet<string> dirty, long lastSyncAt)
    {
        if (_readOnly) throw new VaultException("read_only");
        var plain = Serialize(items, dirty, lastSyncAt);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.Write(_path, VaultCipher.Seal(_key, plain));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("write", e); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        _items = items;
        _dirty = dirty;
        LastSyncAt = lastSyncAt;
    }

    private byte[] Serialize(Dictionary<string, VaultItem> items, HashSet<string> dirty, long lastSyncAt)
    {
        var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("v", Version);
            w.WriteString("dev", DeviceId);
            w.WriteNumber("clock", Clock.Last);
            w.WriteNumber("lastSync", lastSyncAt);
            w.WriteStartArray("dirty");
            foreach (var id in dirty) w.WriteStringValue(id);
            w.WriteEndArray();
            w.WriteStartArray("items");
            foreach (var it in items.Values)
            {
                // The sync record of the item, without its padding.
                var rec = SyncCodec.Encode(it);
                try { w.WriteRawValue(rec.AsSpan().TrimEnd((byte)' ')); }
                finally { CryptographicOperations.ZeroMemory(rec); }
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        var bytes = ms.ToArray();
        CryptographicOperations.ZeroMemory(ms.GetBuffer());
        return bytes;
    }
}
