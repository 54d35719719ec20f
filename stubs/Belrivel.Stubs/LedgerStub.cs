// Stands in for Belrivel's points ledger (Premium posts to BelrivelHttp.Site + Path; the setting
// services.url names the origin), a billing service that is not rebuilt here. Written from the client
// in Belrivel.Core (Premium.cs: join, sync, register_code, referral_status, resolve_code, install).
// It answers unpaid: a join finds a PC the ledger knows with no points, a sync credits only what a
// test gave with Credit, an install is never counted (so no code has a confirmed friend); codes are
// registered and resolved from what was registered here. Everything is kept in memory.
using System.Text.Json.Nodes;
using static Belrivel.Stubs.StubServer;

namespace Belrivel.Stubs;

public sealed class LedgerStub
{
    public const string Path = "/assets/points/ledger";

    private readonly object _gate = new();
    private readonly Dictionary<string, (string App, string Device)> _codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _credits = new(StringComparer.Ordinal);

    /// <summary>Points for a wallet, handed over at its next sync: a test's own call, the only way
    /// this ledger gives points.</summary>
    public void Credit(string deviceId, int points)
    {
        lock (_gate) _credits[deviceId] = _credits.GetValueOrDefault(deviceId) + points;
    }

    public JsonObject Handle(JsonObject body)
    {
        lock (_gate)
        {
            var app = Str(body, "app") ?? "";
            var device = Str(body, "device_id") ?? "";
            var code = Str(body, "code") ?? "";
            switch (Str(body, "action"))
            {
                case "join":
                    return new JsonObject { ["ok"] = true, ["first"] = false, ["balance"] = 0, ["credited_total"] = 0 };
                case "sync":
                    _credits.Remove(device, out var given);
                    return new JsonObject
                    {
                        ["ok"] = true, ["credited"] = given, ["debited"] = 0,
                        ["balance"] = (Long(body, "balance") ?? 0) + given, ["credited_total"] = (Long(body, "balance_credits") ?? 0) + given,
                    };
                case "register_code":
                    if (device.Length == 0 || code.Length == 0) return Err("bad_request");
                    var owned = _codes.FirstOrDefault(c => c.Value == (app, device)).Key;
                    if (owned != null && owned != code) { var e = Err("device_has_code"); e["code"] = owned; return e; }
                    if (_codes.TryGetValue(code, out var held) && held != (app, device)) return Err("code_taken");
                    _codes[code] = (app, device);
                    return new JsonObject { ["ok"] = true };
                case "referral_status":
                    return new JsonObject { ["ok"] = true, ["confirmed"] = 0 };
                case "resolve_code":
                    var known = _codes.TryGetValue(code, out var entry);
                    return new JsonObject { ["ok"] = true, ["known"] = known, ["app"] = known ? entry.App : null };
                case "install":
                    var self = _codes.TryGetValue(code, out var of) && of.Device == device;
                    return new JsonObject { ["ok"] = true, ["counted"] = false, ["reason"] = self ? "self" : "not_counted" };
                default:
                    return Err("unknown_action");
            }
        }
    }
}
