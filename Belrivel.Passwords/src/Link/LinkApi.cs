using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belrivel.Core;

namespace Belrivel.Passwords.Link;

public sealed class LinkApiException(string code, int status = 200) : Exception(code)
{
    public string Code { get; } = code;
    public int Status { get; } = status;

    /// <summary>Worth a scheduled backoff and a later retry rather than a hard
    /// failure.</summary>
    public bool IsBackoff => Code is "rate_limited" or "db_unavailable" or "server_error" or "network" || Status == 429 || Status >= 500;
}

/// <summary>The sync server's single POST endpoint: every request is a JSON
/// action, answered by a JSON object.</summary>
public static class LinkApi
{
    public const string Path = "/projects/belrivel/link/api";

    public const string UrlKey = "passwords.link_url";

    public static string Url { get; set; } = Settings.Get(UrlKey, "https://service.example/projects/belrivel/link/api");

    /// <summary>The reply object, or a <see cref="LinkApiException"/>. <paramref name="fields"/>
    /// are the named arguments; the action goes in last so one cannot shadow it.</summary>
    public static async Task<JsonObject> PostAsync(
        string action, IDictionary<string, string> fields, CancellationToken ct)
    {
        // The action is set after the fields are copied, so a field named "action" is overwritten.
        var body = JsonSerializer.Serialize(new Dictionary<string, string>(fields) { ["action"] = action });
        HttpResponseMessage r;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            r = await BelrivelHttp.Client.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        // No connection: the ordinary offline, reported as whatever the
        // handler threw.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            // Every transport failure becomes the one "network" code, which IsBackoff treats as
            // retryable.
            throw new LinkApiException("network");
        }
        using (r)
        {
            var status = (int)r.StatusCode;
            string text;
            try { text = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch (Exception e) when (e is HttpRequestException or IOException) { throw new LinkApiException("network", status); }
            JsonObject? o = null;
            try { o = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { }
            if (o is null)
            {
                // A non-object body on a 200 is "bad_reply"; on any other status it becomes
                // "http_" plus the status, for example "http_502".
                throw new LinkApiException(status == 200 ? "bad_reply" : "http_" + status, status);
            }
            // Success requires ok to be the boolean true; a missing or string ok counts as an
            // error.
            if (o["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) && ok)
            {
                return o;
            }
            var code = o["error"] is JsonValue e2 && e2.TryGetValue<string>(out var c) && c.Length > 0 ? c : "server_error";
            // A 429 is always reported as rate_limited, even when the body names another error.
            throw new LinkApiException(status == 429 ? "rate_limited" : code, status);
        }
    }
}
