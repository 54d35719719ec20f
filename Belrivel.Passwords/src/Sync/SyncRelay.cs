using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Belrivel.Passwords.Link;

namespace Belrivel.Passwords.Sync;

/// <summary>A non-OK relay answer. <c>Code</c> is the relay's code (docs/sync.md §12.5) or one of
/// our own (<c>offline</c>, <c>bad_response</c>, <c>http_&lt;status&gt;</c>).</summary>
public sealed class SyncRelayException : Exception
{
    public SyncRelayException(string code, string? detail = null) : base(code) { Code = code; Detail = detail; }
    public string Code { get; }
    public string? Detail { get; }
    /// <summary>The raw reply, for callers that need a field besides the code.</summary>
    public JsonObject? Reply { get; init; }

    /// <summary>True for "retry later" codes (docs/sync.md §12.5). The caller classifies a
    /// failure as not-done so it retries; everything else is terminal. Unknown codes are terminal,
    /// EXCEPT <c>http_&lt;status&gt;</c>, which is transient — an unknown 5xx is still an outage.</summary>
    public bool Transient => Code is "offline" or "bad_response" or "rate_limited" or "server_error"
        or "db_unavailable" or "quota_exceeded" or "inbox_full" or "stale" or "replay"
        || Code.StartsWith("http_", StringComparison.Ordinal);

    /// <summary>Any of the three means this device is no longer a known live member.</summary>
    public bool DeviceGone => Code is "unknown_device" or "bad_secret" or "not_member";
}

/// <summary>
/// This device's membership in a group, as produced by <see cref="SyncGroup.DecryptWelcome"/> (or
/// shaped by <see cref="SyncGroup.AddNewDevice"/>). The device KEY is the credential here — there is
/// NO account password on this path. Sensitive: the state file holds it under OS protection.
/// Deliberately device-local data: it never enters the passwords db, never syncs, never leaves the device.
/// </summary>
public sealed record SyncDeviceKey(string DevId, byte[] DevKey, byte[] DevPub)
{
    public override string ToString() => "SyncDeviceKey(" + DevId + ")";
}

/// <summary>
/// The signed-request layer over the sync relay (docs/sync.md §5). Every member call is a
/// device-signed request; this class owns the HTTP transport, the clock-offset loop and the replay
/// retry — the protocol's own primitives (blob building, sealing, merging) stay in
/// <see cref="SyncGroup"/> and the vault layer.
/// <para>Replay handling is uniform (docs/sync.md §12.5): on <c>replay</c> FIRST reload the current
/// blob/slot — the lost request may have LANDED (response lost in transit), and blindly re-signing
/// an overwrite then destroys a peer's newer write — and retry once with a fresh ts/nonce; a second
/// <c>replay</c> is transient.</para>
/// </summary>
public sealed class SyncRelay
{
    public const string DefaultUrl = "https://sync-relay.example/sync/api";
    /// <summary>Domain-separation label for the member-request signature (docs/sync.md §5.2).</summary>
    public const string SigLabel = "belrivel-sync-req-v1|";

    private readonly HttpClient _http;
    private readonly Func<long> _nowMs;
    private long _offsetS;
    public int Requests;

    public SyncRelay(HttpClient http, string? url = null, Func<long>? nowMs = null)
    {
        _http = http;
        Url = string.IsNullOrWhiteSpace(url) ? DefaultUrl : url.Trim();
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public string Url { get; }
    /// <summary>Observed clock offset (relay now − local now), seconds. Informational; never licence or credential.</summary>
    public long ClockOffsetSeconds => Interlocked.Read(ref _offsetS);

    /// <summary>
    /// Local seconds plus the learned relay offset. For example, a local clock at 1000 s with
    /// offset +30 signs ts 1030.
    /// </summary>
    private long NowS => _nowMs() / 1000 + Interlocked.Read(ref _offsetS);

    /// <summary>The member-request signature: HMAC(devKey, <see cref="SigLabel"/> || req), base64url.</summary>
    public static string Sign(ReadOnlySpan<byte> devKey, string req)
        => LinkCrypto.B64u(HMACSHA256.HashData(devKey, Encoding.UTF8.GetBytes(SigLabel + req)));

    /// <summary>
    /// Serialises a signed request body. <c>req</c> travels as A STRING and is signed byte-for-byte
    /// as sent — verification re-parses THAT string, so the two never round-trip through a second
    /// serialiser (docs/sync.md §5.3). Each pair of the object is serialised exactly once.
    /// </summary>
    public static string SignedBody(SyncDeviceKey me, string action, long ts, string nonce, JsonObject? fields)
    {
        var req = new JsonObject { ["action"] = action, ["devId"] = me.DevId, ["ts"] = ts, ["nonce"] = nonce };
        if (fields is not null)
            foreach (var (k, v) in fields) req[k] = v?.DeepClone();
        var reqJson = req.ToJsonString();
        // The signature covers exactly the reqJson string that is sent, so a verifier checks the
        // bytes it received.
        return new JsonObject { ["req"] = reqJson, ["sig"] = Sign(me.DevKey, reqJson) }.ToJsonString();
    }

    /// <summary>
    /// A member call, returning the OK reply or throwing <see cref="SyncRelayException"/>. Signs with
    /// a fresh ts/nonce; on <c>stale</c> learns the relay clock and signs ONCE more; on <c>replay</c>
    /// signs one fresh retry.
    /// </summary>
    public async Task<JsonObject> CallAsync(SyncDeviceKey me, string action, JsonObject? fields, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            // A fresh nonce and the current ts on each pass, so a retry is never a byte-identical
            // replay of the first attempt.
            var json = SignedBody(me, action, NowS, LinkCrypto.RandomB64u(16), fields);
            var r = await PostAsync(json, ct).ConfigureAwait(false);
            if (Ok(r)) { LearnClock(r); return r; }

            var code = Str(r, "error") ?? "bad_response";
            // The relay's "now" is adopted once, only on the first attempt. A second stale reply
            // is thrown, and it is transient, so the caller retries later rather than looping
            // here.
            if (code == "stale" && attempt == 1 && r["now"] is JsonValue nv && nv.TryGetValue(out long now))
            { Interlocked.Exchange(ref _offsetS, now - _nowMs() / 1000); continue; }
            // This retries once without reloading state. Callers whose request overwrites a blob
            // must reload before calling again, per the class note.
            if (code == "replay" && attempt == 1) continue;
            // The "dev" field of the reply travels as the exception detail. The full reply is kept
            // for callers that need other fields.
            throw new SyncRelayException(code, Str(r, "dev")) { Reply = r };
        }
    }

    /// <summary>
    /// POST a prebuilt body (the site-creation `open`, which signs the embedded attestation rather
    /// than a device key — docs/sync.md §3.1). Throws <see cref="SyncRelayException"/> on any non-OK.
    /// </summary>
    public async Task<JsonObject> OpenAsync(JsonObject body, CancellationToken ct)
    {
        var r = await PostAsync(body.ToJsonString(), ct).ConfigureAwait(false);
        if (Ok(r)) return r;
        // Unlike CallAsync, there is no stale or replay retry and no clock learning here, because
        // the body is prebuilt and cannot be re-signed.
        throw new SyncRelayException(Str(r, "error") ?? "bad_response");
    }

    /// <summary>Tracks the relay clock from every OK reply that carries one; the offset is only
    /// replaced when it moves by more than 2 seconds.</summary>
    private void LearnClock(JsonObject r)
    {
        if (r["now"] is JsonValue nv && nv.TryGetValue(out long now))
        {
            // Integer division drops sub-second local time, so the offset is whole seconds.
            var off = now - _nowMs() / 1000;
            // This ignores jitter of 2 s or less, so the offset does not flap on every reply. A
            // move of 3 s or more replaces it.
            if (Math.Abs(off - Interlocked.Read(ref _offsetS)) > 2) Interlocked.Exchange(ref _offsetS, off);
        }
    }

    // ----- transport -----

    private async Task<JsonObject> PostAsync(string json, CancellationToken ct)
    {
        Interlocked.Increment(ref Requests);
        HttpResponseMessage resp;
        try
        {
            resp = await _http.PostAsync(Url, new StringContent(json, Encoding.UTF8, "application/json"), ct)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException) { throw new SyncRelayException("offline"); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new SyncRelayException("offline"); }

        using (resp)
        {
            string text;
            try { text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch (HttpRequestException) { throw new SyncRelayException("offline"); }

            JsonObject? node = null;
            try { node = JsonNode.Parse(text) as JsonObject; } catch (System.Text.Json.JsonException) { }
            // Any JSON object with an "ok" value is returned whatever the HTTP status, so relay
            // error codes on non-200 replies reach the caller.
            if (node is not null && node["ok"] is JsonValue) return node;
            // Only an unparseable or "ok"-less body falls back here. On a 200 it becomes
            // bad_response; otherwise the status becomes http_NNN, which Transient treats as
            // retryable.
            throw new SyncRelayException(resp.StatusCode == HttpStatusCode.OK
                ? "bad_response" : "http_" + (int)resp.StatusCode);
        }
    }

    /// <summary>
    /// A missing, non-boolean or false "ok" all count as not OK.
    /// </summary>
    internal static bool Ok(JsonObject? r) => r?["ok"] is JsonValue v && v.TryGetValue(out bool o) && o;
    internal static string? Str(JsonObject? r, string k)
        => r?[k] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    internal static long Long(JsonObject? r, string k, long fallback = 0)
        => r?[k] is JsonValue v && v.TryGetValue(out long l) ? l : fallback;
    internal static bool Bool(JsonObject? r, string k)
        => r?[k] is JsonValue v && v.TryGetValue(out bool b) && b;
}
