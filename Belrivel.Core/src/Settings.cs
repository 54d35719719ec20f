using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belrivel.Core;

/// <summary>File-backed preferences for the user's own session: a plain read/merge/write of
/// settings.json in the app's data folder.</summary>
public static class Settings
{
    private static readonly string FilePath = Path.Combine(AppPaths.Data, "settings.json");
    private static readonly object Gate = new();

    // One named mutex guards the whole read-modify-write. It keeps a concurrent writer in another
    // process from overwriting the other's change: every writer reloads first and holds the lock
    // across load, set and save. The name carries the test sandbox, so tests never share a lock
    // with a live instance.
    private static Mutex CreateFileLock()
    {
        // The fallback is an unnamed mutex, which only serializes callers within this process.
        try { return new Mutex(false, @"Local\TorriMex.Belrivel.Settings" + TestSandbox.Tag); }
        catch { return new Mutex(false); }
    }
    private static readonly Mutex FileLock = CreateFileLock();

    // Last-write time and length of the file when we last read it. Every memory hit re-checks it,
    // because more than one process can share this one file.
    private static (DateTime Write, long Length) _stamp;

    // Cached contents; read again only when the file has changed on disk.
    private static JsonObject? _root;

    /// <summary>Raised after a Set, with the key that changed, so a view can react immediately.</summary>
    public static event EventHandler<string>? Changed;

    /// <summary>
    /// A missing file stamps as (MinValue, -1), so its later creation reads as a change. If the
    /// stat itself fails, the last stamp is returned and the file looks unchanged.
    /// </summary>
    private static (DateTime Write, long Length) Stamp()
    {
        try
        {
            var info = new FileInfo(FilePath);
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (DateTime.MinValue, -1L);
        }
        catch { return _stamp; }
    }

    // A read failure is never a valid answer to cache. Reading when the file cannot be opened falls to
    // an empty root, and caching that as if it had succeeded would mask the real settings, and then
    // lose the next save: the next merge would write the empty memory over the file it never read.
    private static bool _readFailed;
    private static DateTime _readFailedAt;

    // Values set in this process that are re-applied after every reload until a write succeeds.
    private static readonly Dictionary<string, JsonNode?> _pending = new();

    private static JsonObject Root
    {
        get
        {
            // Fast path without the file lock: the cache is reused only while the file's time and
            // length match.
            if (_root != null && Stamp() == _stamp) return _root;

            // While the file cannot be read, answer from memory for two seconds without taking
            // the file lock. Past that the file is re-read as usual, which is the only way to
            // notice a change later made in another process.
            if (_root != null && _readFailed && DateTime.UtcNow - _readFailedAt < TimeSpan.FromSeconds(2))
                return _root;

            // Reload runs even if the wait timed out; the lock is released only when it was
            // actually obtained.
            bool locked = Acquire();
            try { Reload(); }
            finally { if (locked) FileLock.ReleaseMutex(); }
            return _root ?? new JsonObject();
        }
    }

    private static void Reload()
    {
        var stamp = Stamp();
        string? text = null;
        // Three attempts in all, with sleeps of 30 then 60 ms between them.
        for (int attempt = 1; text == null; attempt++)
        {
            try { text = File.Exists(FilePath) ? File.ReadAllText(FilePath) : ""; }
            // Another process may be replacing the file right now. Retry briefly instead of
            // silently dropping the user's saved preferences.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only the first failure in a run is logged. An existing cache is kept, otherwise
                // an empty root is used.
                if (attempt >= 3) { if (!_readFailed) Log.Error("settings", e); _readFailed = true; _readFailedAt = DateTime.UtcNow; _root ??= new JsonObject(); return; }
                Thread.Sleep(30 * attempt);
            }
        }
        _readFailed = false;
        // Remember the signature taken before this read.
        _stamp = stamp;
        try
        {
            // Empty text, a non-object document or a parse error keeps the previous root, or an
            // empty one if there was none.
            if (text.Length > 0 && JsonNode.Parse(text) is JsonObject parsed) _root = parsed;
        }
        catch (Exception e) { Log.Error("settings", e); }
        _root ??= new JsonObject();
        // Clones are needed because a JsonNode can have only one parent, and _pending keeps its
        // own copy.
        foreach (var (key, node) in _pending) _root[key] = node?.DeepClone();
    }

    // Returns whether this thread owns the lock. A wait that times out means the
    // caller proceeds WITHOUT owning it, and must not release it (see Set).
    private static bool Acquire()
    {
        // A timeout returns false after 3 s. An abandoned mutex is still owned by this thread, so
        // it counts as acquired.
        try { return FileLock.WaitOne(TimeSpan.FromSeconds(3)); }
        catch (AbandonedMutexException) { return true; }
        catch { return false; }
    }

    public static T Get<T>(string key, T fallback)
    {
        lock (Gate)
        {
            try
            {
                // A missing key, a JSON null, a null result or a failed conversion all yield the
                // fallback.
                var node = Root[key];
                return node != null ? node.Deserialize<T>() ?? fallback : fallback;
            }
            catch { return fallback; }
        }
    }

    public static void Set<T>(string key, T value)
    {
        lock (Gate)
        {
            bool locked = Acquire();
            try
            {
                // Reload unless the cached root still matches the file on disk.
                if (_root == null || Stamp() != _stamp) Reload();
                var node = JsonSerializer.SerializeToNode(value);
                _root![key] = node;
                // Kept until a write succeeds, so a reload before then still shows this value.
                _pending[key] = node?.DeepClone();
                if (Elevation.IsElevatedTask)
                {
                    // Under a different account: never create files in another user's data directory.
                    Log.Write("settings", $"'{key}' not saved: elevated helper");
                }
                else if (_readFailed)
                {
                    // The file on disk could not be read, so the memory holds only the defaults plus
                    // this value. Keep this change in memory for this process rather than writing that
                    // back and clobbering settings we could not read.
                    Log.Write("settings", $"'{key}' kept in memory for now: settings.json could not be read");
                }
                else
                {
                    WriteFile();
                }
            }
            catch (Exception e) { Log.Error("settings:" + key, e); }
            finally { if (locked) FileLock.ReleaseMutex(); }
        }
        // Fired outside both locks, and also when the value was only kept in memory or the save
        // failed.
        Changed?.Invoke(null, key);
    }

    private static void WriteFile()
    {
        string json = _root!.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // Per-process temp names: a shared .tmp lets a second writer overwrite and then
        // rename the text of the first one mid-flight.
        string tmp = FilePath + "." + Environment.ProcessId + ".tmp";
        // Replace the destination only once the complete file exists under its own name.
        // Another writer's rename can still collide with our move; retry on such a sharing violation.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.WriteAllText(tmp, json);
                // Up to four attempts, with sleeps of 40, 80 and 120 ms. The last failure deletes
                // the temp file and rethrows to Set, which logs it and leaves _pending in place.
                File.Move(tmp, FilePath, overwrite: true);
                // We wrote the file, so its signature is current: a later external edit then shows
                // as a change and the next read reloads.
                _stamp = Stamp();
                // These values are now inside the file, so a later reload must not add them back
                // from memory over newer ones written by another process.
                _pending.Clear();
                return;
            }
            catch (IOException) when (attempt < 4)
            {
                // Another instance can hold the destination or the temp name for a fraction of a
                // second; the lock already prevents lost updates, so a bounded retry suffices.
                Thread.Sleep(40 * attempt);
            }
            catch (UnauthorizedAccessException) when (attempt < 4)
            {
                // A file another instance is replacing can report access denied instead.
                Thread.Sleep(40 * attempt);
            }
            catch
            {
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }
    }
}
