/*
 * Holds the one shared HttpClient and the configurable services origin, and builds a cached feed
 * fetcher on them. PostJsonAsync serialises a body, posts it to the origin plus a path, and
 * returns the reply parsed as a JSON object, or null. FeedClient keeps one cache file per feed
 * name under the app cache folder. It refetches that file when stale or forced, and falls back to
 * the cached copy when the fetch fails.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belrivel.Core;

/// <summary>The one HTTP client Belrivel shares, and the origin of Belrivel's own services.</summary>
public static class BelrivelHttp
{
    public const string SiteSetting = "services.url";

    /// <summary>Belrivel's own services origin (the setting services.url).</summary>
    public static string Site => Settings.Get(SiteSetting, "https://belrivel-services.example");

    public static HttpClient Client { get; } = Create();

    /// <summary>
    /// The twenty-second timeout covers every request through the shared client, and the user agent
    /// carries the app version.
    /// </summary>
    static HttpClient Create()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        c.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("BelrivelWindows", AppInfo.Version));
        return c;
    }

    public static async Task<JsonObject?> PostJsonAsync(string path, object body, CancellationToken ct)
    {
        string json = JsonSerializer.Serialize(body);
        using var resp = await Client.PostAsync(Site + path,
            new StringContent(json, System.Text.Encoding.UTF8, "application/json"), ct);
        string text = await resp.Content.ReadAsStringAsync(ct);
        // A valid JSON reply that is not an object, such as an array, also yields null but without
        // the log line; the status code plays no part here.
        try { return JsonNode.Parse(text) as JsonObject; }
        catch { Log.Write("http", $"POST {path} -> {(int)resp.StatusCode}, non-JSON body"); return null; }
    }
}

public static class AppInfo
{
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}

public static class FeedClient
{
    public static string FeedBase => BelrivelHttp.Site + "/projects/belrivel/feed/";

    /// <summary>Fetches a feed file, caching it. A fresh cache wins unless force is set.
    /// Network failure falls back to a stale cache rather than failing.</summary>
    public static async Task<byte[]?> GetBytesAsync(string file, TimeSpan maxAge, CancellationToken ct, bool force = false)
    {
        string cachePath = Path.Combine(AppPaths.Cache, file);
        // The cache counts as fresh while its UTC write time is younger than maxAge: with one
        // hour, a file written 40 minutes ago is served without a request.
        if (File.Exists(cachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) < maxAge && !force)
            return await File.ReadAllBytesAsync(cachePath, ct);
        try
        {
            using var resp = await BelrivelHttp.Client.GetAsync(FeedBase + file, ct);
            if (resp.IsSuccessStatusCode)
            {
                byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct);
                // Writing to a .tmp file first keeps a failed or cancelled write from truncating
                // the existing cache file.
                string tmp = cachePath + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes, ct);
                File.Move(tmp, cachePath, overwrite: true);
                return bytes;
            }
            else
            {
                Log.Write("feed", $"{file}: HTTP {(int)resp.StatusCode}, keeping cache");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Write("feed", $"{file}: {ex.Message}, keeping cache");
        }
        // Reached after a non-success status or a caught error, including an HttpClient timeout; a
        // cancellation of ct propagates instead.
        return File.Exists(cachePath) ? await File.ReadAllBytesAsync(cachePath, ct) : null;
    }

    public static async Task<JsonObject?> GetJsonAsync(string file, TimeSpan maxAge, CancellationToken ct, bool force = false)
    {
        byte[]? bytes = await GetBytesAsync(file, maxAge, ct, force);
        if (bytes is null) return null;
        try { return JsonNode.Parse(bytes) as JsonObject; }
        catch (Exception ex) { Log.Error("feed", ex); return null; }
    }

    /// <summary>Cache modified time (the local time the feed was last refreshed).</summary>
    public static DateTime? CachedAt(string file)
    {
        string p = Path.Combine(AppPaths.Cache, file);
        // Reports local time, unlike the UTC freshness check in GetBytesAsync.
        return File.Exists(p) ? File.GetLastWriteTime(p) : null;
    }
}
