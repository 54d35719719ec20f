using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belrivel.Core;

namespace Belrivel.Shield;

/// <summary>
/// Immutable snapshot of a verified feed; Current is swapped whole, so readers never see a
/// half-loaded list.
/// </summary>
public sealed class ThreatFeed
{
    public const string File = "threat_domains.json";
    public const string SigFile = "threat_domains.json.sig";
    private const string VerifiedName = "threat_domains.verified.json";

    private ThreatFeed(int version, string updated, Dictionary<string, string> kinds, DateTime? fetched)
    {
        Version = version; Updated = updated; Kinds = kinds; FetchedAt = fetched;
    }

    public int Version { get; }
    public string Updated { get; }
    public IReadOnlyDictionary<string, string> Kinds { get; }   // host -> kind (MALWARE / PHISHING / SCAM / ADS ...)
    public DateTime? FetchedAt { get; }
    /// <summary>The exact feed bytes the signature was verified against.</summary>
    internal byte[]? RawJson { get; private set; }
    /// <summary>The matching signature bytes for <see cref="RawJson"/>.</summary>
    internal byte[]? RawSig { get; private set; }

    /// <summary>
    /// Volatile so Lookup on other threads sees the newly published instance without taking Gate.
    /// </summary>
    private static volatile ThreatFeed? _current;
    /// <summary>
    /// Serialises LoadAsync, so two refreshes never download or write the cache at the same time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static ThreatFeed? Current => _current;
    /// <summary>How the last download attempt went.</summary>
    public static FeedCheck LastCheck { get; private set; }
    /// <summary>When <see cref="LastCheck"/> was made (any outcome), or null if it never was.</summary>
    public static DateTime? LastCheckAt { get; private set; }
    public static event EventHandler? Loaded;

    private static string VerifiedPath => Path.Combine(AppPaths.Cache, VerifiedName);
    private static string VerifiedSigPath => VerifiedPath + ".sig";
    /// <summary>When the verified copy was last written - drives the <see cref="MaxAge"/> refresh, so a relaunch inside the window doesn't download again.</summary>
    public static DateTime? VerifiedAt =>
        System.IO.File.Exists(VerifiedPath) ? System.IO.File.GetLastWriteTime(VerifiedPath) : null;

    /// <summary>Verify and parse a downloaded pair - null unless the signature checks out. Public so tests can exercise the real path.</summary>
    public static ThreatFeed? FromSigned(byte[] json, byte[] sig, DateTime? fetched = null)
    {
        // The signature is checked before any JSON parse, so unsigned bytes are never parsed.
        if (!FeedSignature.Verify(json, sig)) return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            var f = Parse(o, fetched);
            f.RawJson = json; f.RawSig = sig;    // keep the verified bytes
            return f;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// The feed is fetched at most once per <see cref="MaxAge"/>: <paramref name="force"/> bypasses that and
    /// re-downloads. A version older than the current one keeps the current feed rather than downgrading.
    /// </summary>
    public static async Task<ThreatFeed?> LoadAsync(CancellationToken ct = default, bool force = false)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // On first call the on-disk verified copy is loaded before any network access, so an
            // offline start still has a list.
            if (_current is null) Publish(await Task.Run(ReadVerifiedCache, ct).ConfigureAwait(false));
            // The age comes from the cache file's write time; a 12 h window means a relaunch 3 h
            // after a fetch reuses the cache unless force is set.
            if (VerifiedAt is { } v && DateTime.Now - v < MaxAge && _current is not null && !force) return _current;
            (byte[]? json, byte[]? sig) = await DownloadAsync(ct).ConfigureAwait(false);
            LastCheckAt = DateTime.Now;
            if (json is null) { LastCheck = FeedCheck.Offline; return _current; }          // not reachable - verified feed, or none
            // sig! below is safe only because parsed is non-null only when sig was non-null.
            ThreatFeed? parsed = sig is null ? null : FromSigned(json, sig, DateTime.Now); // unverifiable - never used
            if (parsed is null)
            {
                LastCheck = FeedCheck.Unverified;
                Log.Write("shield.feed", $"{File}: signature missing or invalid - keeping the last verified list");
                // Raised even though no new feed was published, so listeners can show the
                // Unverified state.
                Loaded?.Invoke(null, EventArgs.Empty);
                return _current;
            }
            // A feed with no entries never replaces one that has them.
            if (parsed.Kinds.Count is 0 && _current?.Kinds is { Count: > 0 })
            {
                LastCheck = FeedCheck.Older;
                Log.Write("shield.feed", $"{File}: v{parsed.Version} ({parsed.Kinds.Count} entries) not newer than v{_current?.Version} - kept");
                return _current;
            }
            if (_current is not null && parsed.Version < _current.Version)
            {
                LastCheck = FeedCheck.Older;
                Log.Write("shield.feed", $"{File}: v{parsed.Version} ({parsed.Kinds.Count} entries) not newer than v{_current?.Version} - kept");
                return _current;
            }
            LastCheck = FeedCheck.Ok;
            // A failed cache write is logged, but the verified feed is still published in memory.
            try { WriteVerifiedCache(json, sig!); } catch (Exception ex) { Log.Write("shield.feed", "verified copy not saved: " + ex.Message); }
            Publish(parsed);
            return parsed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Log.Error("shield.feed", ex); return _current; }
        finally { Gate.Release(); }
    }

    private static void Publish(ThreatFeed? parsed)
    {
        if (parsed is null) return;
        // Listeners fire only when version or entry count differs, so re-verifying the same cached
        // feed raises no event.
        bool changed = _current is null || _current.Version != parsed.Version || _current.Kinds.Count != parsed.Kinds.Count;
        _current = parsed;
        if (changed) Loaded?.Invoke(null, EventArgs.Empty);
    }

    private static ThreatFeed? ReadVerifiedCache()
    {
        try
        {
            // Both files must exist; a lone feed without its signature is treated as no cache.
            if (!System.IO.File.Exists(VerifiedPath) || !System.IO.File.Exists(VerifiedSigPath)) return null;
            // A cache over the size caps is ignored.
            if (new FileInfo(VerifiedPath).Length > FeedSignature.MaxFeedBytes ||
                new FileInfo(VerifiedSigPath).Length > FeedSignature.MaxSigBytes) return null;
            // The cache is re-verified on every read, so an edited file on disk is rejected.
            ThreatFeed? f = FromSigned(System.IO.File.ReadAllBytes(VerifiedPath), System.IO.File.ReadAllBytes(VerifiedSigPath), VerifiedAt);
            if (f is null) Log.Write("shield.feed", "the saved list no longer verifies - ignored");
            return f;
        }
        catch (Exception ex) { Log.Write("shield.feed", "saved list unreadable: " + ex.Message); return null; }
    }

    /// <summary>
    /// Both files are written to .tmp first and then moved over, so a crash mid-write never leaves
    /// a truncated file under the real name. The two moves are separate, though, and a crash
    /// between them can leave a mismatched pair, which then fails verification and is ignored.
    /// </summary>
    private static void WriteVerifiedCache(byte[] json, byte[] sig)
    {
        System.IO.File.WriteAllBytes(VerifiedPath + ".tmp", json);
        System.IO.File.WriteAllBytes(VerifiedSigPath + ".tmp", sig);
        System.IO.File.Move(VerifiedPath + ".tmp", VerifiedPath, overwrite: true);
        System.IO.File.Move(VerifiedSigPath + ".tmp", VerifiedSigPath, overwrite: true);
    }

    /// <summary>
    /// Download feed + signature - both null when the feed can't be fetched, the signature alone null when only it can't be.
    /// </summary>
    private static async Task<(byte[]? json, byte[]? sig)> DownloadAsync(CancellationToken ct)
    {
        byte[]? json = await GetCappedAsync(File, FeedSignature.MaxFeedBytes, ct).ConfigureAwait(false);
        // The signature is skipped when the feed fails, so (null, null) means offline.
        if (json is null) return (null, null);
        byte[]? sig = await GetCappedAsync(SigFile, FeedSignature.MaxSigBytes, ct).ConfigureAwait(false);
        return (json, sig);
    }

    private static async Task<byte[]?> GetCappedAsync(string file, int max, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage resp =
                await BelrivelHttp.Client.GetAsync("https://torrimex.com/projects/belrivel/feed/" + file, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) { Log.Write("shield.feed", $"{file}: HTTP {(int)resp.StatusCode}"); return null; }
            // The header check rejects early, but ContentLength may be absent or wrong; the loop
            // below enforces the cap on actual bytes.
            if (resp.Content.Headers.ContentLength > max) { Log.Write("shield.feed", file + ": too large"); return null; }
            await using Stream s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buf = new byte[81920]; int n;
            while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                if (ms.Length + n > max) { Log.Write("shield.feed", file + ": too large"); return null; }
                ms.Write(buf, 0, n);
            }
            return ms.ToArray();
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        { Log.Write("shield.feed", file + ": " + ex.Message); return null; }
    }

    public static ThreatFeed Parse(JsonObject o, DateTime? fetched = null)
    {
        var kinds = new Dictionary<string, string>(4096, StringComparer.Ordinal);
        if (o["domains"] is JsonArray arr)
            foreach (JsonNode? node in arr)
                if (node is JsonObject d)
                {
                    string? host;
                    string kind;
                    try
                    {
                        // A missing "d" or a non-string value either gives null or throws and is
                        // skipped; malformed entries never abort the whole feed.
                        host = HostName.Normalise(d["d"]?.GetValue<string>());
                        if (host is null) continue;
                        string k = (d["k"]?.GetValue<string>() ?? "").Trim().ToUpperInvariant();
                        // "AD", "TRACKER" and "TRACKERS" all become "ADS"; an empty kind becomes
                        // "OTHER"; anything else is kept upper-cased.
                        kind = k is "AD" or "TRACKER" or "TRACKERS" ? "ADS" : (k.Length == 0 ? "OTHER" : k);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or FormatException) { continue; }
                    // On duplicate hosts the later entry wins.
                    kinds[host] = kind;
                }
        // A missing or non-integer version becomes 0, which ranks below any real version in the
        // downgrade check.
        int version = 0; try { version = o["version"]?.GetValue<int>() ?? 0; } catch { }
        string updated = ""; try { updated = o["updated"]?.GetValue<string>() ?? ""; } catch { }
        return new ThreatFeed(version, updated, kinds, fetched);
    }

    /// <summary>Exact host first, then walk up the suffix chain (subdomains inherit). Null = not on the list.</summary>
    public string? Lookup(string host)
    {
        var h = HostName.Normalise(host, lenient: true);
        if (h is null) return null;
        // Exact host, then parents, stopping before a bare TLD: "a.b.example.com" tries itself,
        // "b.example.com", then "example.com", but never "com".
        do { if (Kinds.TryGetValue(h, out string? kind)) return kind; int dot = h.IndexOf('.'); if (dot < 0) break; h = h[(dot + 1)..]; }
        while (h.IndexOf('.') >= 0);
        return null;
    }

    /// <summary>The feed entry <see cref="Lookup"/> matches - the host itself or the parent it inherits from.</summary>
    public string? MatchedEntry(string host)
    {
        var h = HostName.Normalise(host, lenient: true);
        if (h is null) return null;
        // Same walk as Lookup, so the entry returned here is the one that gave Lookup its kind.
        do { if (Kinds.ContainsKey(h)) return h; int dot = h.IndexOf('.'); if (dot < 0) break; h = h[(dot + 1)..]; }
        while (h.IndexOf('.') >= 0);
        return null;
    }

    public static string Label(string kind) => kind.ToUpperInvariant() switch
    {
        "MALWARE" => "Malware", "PHISHING" => "Phishing", "SCAM" => "Scam", "ADS" => "Ads & trackers",
        _ => "Suspicious",
    };

    /// <summary>Re-fetch once the cached copy is this old.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);
}

/// <summary>How the last feed download went; Ok until one has been tried.</summary>
public enum FeedCheck { Ok, Offline, Unverified, Older }
