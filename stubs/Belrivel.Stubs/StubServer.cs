// Stands in for Belrivel's sync relay (SyncRelay.DefaultUrl, the setting passwords.sync_url), its
// Link API (LinkApi.Url, the setting passwords.link_url) and its points ledger (LedgerStub, under the
// setting services.url): one HttpListener on 127.0.0.1 that answers the three single-POST endpoints,
// and for the update location (UpdateStub, GET /updates/...).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Belrivel.Stubs;

public sealed class StubServer : IDisposable
{
    public const string SyncPath = "/sync/api";
    /// <summary>The path of LinkApi.Path.</summary>
    public const string LinkPath = "/projects/belrivel/link/api";

    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly SyncRelayStub _relay = new();
    private readonly LinkApiStub _link = new();
    public UpdateStub Updates { get; } = new();
    public LedgerStub Ledger { get; } = new();
    private Task? _loop;

    private StubServer(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }
    /// <summary>The origin for the setting services.url, under which the ledger answers.</summary>
    public string SiteUrl => $"http://127.0.0.1:{Port}";
    public string SyncUrl => SiteUrl + SyncPath;
    public string LinkUrl => SiteUrl + LinkPath;
    public string UpdateUrl => SiteUrl + UpdateStub.Path;

    public static StubServer Start(int port)
    {
        var s = new StubServer(port);
        s._listener.Start();
        s._loop = Task.Run(s.LoopAsync);
        return s;
    }

    public void Stop()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _listener.Stop();
        _listener.Close();
    }

    public void Dispose() => Stop();

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        var url = ctx.Request.Url?.AbsolutePath ?? "";
        if (ctx.Request.HttpMethod == "GET" && url.StartsWith(UpdateStub.Path, StringComparison.Ordinal))
        {
            try
            {
                var got = Updates.Get(url[UpdateStub.Path.Length..]);
                ctx.Response.StatusCode = got is null ? 404 : 200;
                if (got is { } g) { ctx.Response.ContentType = g.Type; ctx.Response.ContentLength64 = g.Body.Length; ctx.Response.OutputStream.Write(g.Body); }
                ctx.Response.Close();
            }
            catch (Exception) { /* the client went away */ }
            return;
        }
        int status = 200;
        JsonObject reply;
        try
        {
            var path = ctx.Request.Url?.AbsolutePath ?? "";
            if (ctx.Request.HttpMethod != "POST" || path is not (SyncPath or LinkPath or LedgerStub.Path))
            {
                status = 404;
                reply = Err("not_found");
            }
            else
            {
                string text;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                JsonObject? body = null;
                try { body = JsonNode.Parse(text) as JsonObject; } catch (System.Text.Json.JsonException) { }
                if (body is null) { status = 400; reply = Err("bad_request"); }
                else reply = path == SyncPath ? _relay.Handle(body) : path == LinkPath ? _link.Handle(body) : Ledger.Handle(body);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("stub: " + e.GetType().Name + ": " + e.Message);
            status = 500;
            reply = Err("server_error");
        }
        try
        {
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
        catch (Exception) { /* the client went away */ }
    }

    internal static JsonObject Err(string code) => new() { ["ok"] = false, ["error"] = code };

    internal static string? Str(JsonObject? o, string k) =>
        o?[k] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    internal static long? Long(JsonObject? o, string k) =>
        o?[k] is JsonValue v && v.TryGetValue(out long l) ? l : null;

    internal static string B64u(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static byte[]? B64uDecode(string? s)
    {
        if (s is null || s.Length % 4 == 1 || s.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))) return null;
        var std = s.Replace('-', '+').Replace('_', '/');
        std += (std.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(std);
    }

    internal static string RandomId() => B64u(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
}
