/*
 * Keeps the last scan result, the allowed finding ids and the disabled entries as JSON files in
 * the scan folder. The allowed and disabled collections are loaded lazily on first use, then
 * cached and changed in memory. Every change rewrites the whole file through a temporary file. One
 * lock serialises all file access and all cache access.
 */
namespace Belrivel.Scan;

using System.Text.Json;
using System.Text.Json.Serialization;
using Belrivel.Core;

/// <summary>Local persistence for scan results, mark-safe list and exclusions. No cloud.</summary>
static class ScanStore
{
    public static string Dir => AppPaths.For("scan");
    static string LastPath => Path.Combine(Dir, "last_scan.json");
    static string AllowPath => Path.Combine(Dir, "allow.json");
    static string DisabledPath => Path.Combine(Dir, "disabled.json");

    /// <summary>
    /// Enums are written by name instead of number.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// One gate covers the three files and both cached collections.
    /// </summary>
    static readonly object Gate = new();

    public static ScanResult? LoadLast()
    {
        lock (Gate) return Read<ScanResult>(LastPath);
    }

    public static void SaveLast(ScanResult? r)
    {
        lock (Gate)
        {
            // Passing null deletes the stored result, and a failed delete is ignored.
            if (r is null) { try { File.Delete(LastPath); } catch { } return; }
            Write(LastPath, r);
        }
    }

    static HashSet<string>? _allow;
    /// <summary>
    /// Ids are compared case-insensitively. A missing or unreadable file starts an empty set.
    /// </summary>
    static HashSet<string> Allow => _allow ??= new(Read<List<string>>(AllowPath) ?? [], StringComparer.OrdinalIgnoreCase);

    public static bool IsAllowed(string id) { lock (Gate) return Allow.Contains(id); }
    public static int AllowCount { get { lock (Gate) return Allow.Count; } }
    public static void AddAllowed(string id)
    {
        lock (Gate) { Allow.Add(id); Write(AllowPath, Allow.ToList()); }
    }
    public static void ClearAllowed()
    {
        lock (Gate) { Allow.Clear(); Write(AllowPath, new List<string>()); }
    }

    static List<DisabledEntry>? _disabled;
    static List<DisabledEntry> Disabled => _disabled ??= Read<List<DisabledEntry>>(DisabledPath) ?? [];

    public static IReadOnlyList<DisabledEntry> DisabledEntries { get { lock (Gate) return Disabled.ToList(); } }
    public static void AddDisabled(DisabledEntry e)
    {
        // Removing entries first keeps one entry per Id, and the newest entry moves to the end.
        lock (Gate) { Disabled.RemoveAll(x => x.Id == e.Id); Disabled.Add(e); Write(DisabledPath, Disabled); }
    }
    public static void RemoveDisabled(string id)
    {
        lock (Gate) { Disabled.RemoveAll(x => x.Id == id); Write(DisabledPath, Disabled); }
    }

    internal static T? Read<T>(string path) where T : class
    {
        // A missing file or bad JSON yields null, and callers treat null as empty.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null; }
        catch (Exception e) { Log.Error("scan.store", e); return null; }
    }

    internal static void Write<T>(string path, T value)
    {
        try
        {
            // The temporary file is moved over the target so the target never holds a half-written
            // file. A failed write is only logged, so the in-memory cache can differ from the
            // file.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) { Log.Error("scan.store", e); }
    }
}
