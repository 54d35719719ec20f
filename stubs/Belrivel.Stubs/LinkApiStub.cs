// Stands in for the Belrivel Link API (LinkApi.Url, path LinkApi.Path), the server between a PC
// and its paired phones. Written from the PC client in Belrivel.Passwords (LinkApi.cs,
// LinkService.cs: pc_register, pc_poll, pair_start, unpair). The phone's two calls, phone_pair
// (claims a pairing code) and phone_send (leaves a sealed message for the PC), are this stand-in's
// own, since the phone app is not in this repository. Everything is kept in memory; every field
// is a string, as LinkApi.PostAsync sends them.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static Belrivel.Stubs.StubServer;

namespace Belrivel.Stubs;

public sealed class LinkApiStub
{
    private const long CodeTtlS = 300;
    private const long MsgTtlS = 600;
    private const int MaxQueued = 50;
    private const int MaxCt = 10_923;

    private sealed class Pc
    {
        public required string Secret;
        public string Pub = "", Name = "";
        public readonly Dictionary<string, (string Name, long At)> Pairs = new(StringComparer.Ordinal);
        public readonly List<(string PhoneId, string Epk, string Iv, string Ct, long At)> Queue = [];
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Pc> _pcs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _phoneSecrets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string PcId, long Expires)> _codes = new(StringComparer.Ordinal);

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public JsonObject Handle(JsonObject body)
    {
        lock (_gate)
        {
            var now = Now;
            foreach (var k in _codes.Where(c => c.Value.Expires <= now).Select(c => c.Key).ToList()) _codes.Remove(k);
            foreach (var pc in _pcs.Values) pc.Queue.RemoveAll(m => now - m.At > MsgTtlS);

            var action = Str(body, "action");
            if (action is "phone_pair" or "phone_send") return Phone(action, body, now);

            var pcId = Str(body, "pcId") ?? "";
            var pcSecret = Str(body, "pcSecret") ?? "";
            if (B64uDecode(pcId) is not { Length: 16 } || B64uDecode(pcSecret) is not { Length: 32 })
                return Err("bad_request");
            _pcs.TryGetValue(pcId, out var me);
            if (action == "pc_register")
            {
                if (me != null && !Same(me.Secret, pcSecret)) return Err("bad_secret");
                me ??= _pcs[pcId] = new Pc { Secret = pcSecret };
                me.Pub = Str(body, "pcPub") ?? "";
                me.Name = Str(body, "name") ?? "";
                return Ok();
            }
            if (me is null) return Err("unknown_pc");
            if (!Same(me.Secret, pcSecret)) return Err("bad_secret");

            switch (action)
            {
                case "pc_poll":
                    var pairs = new JsonArray();
                    foreach (var (phoneId, p) in me.Pairs.OrderBy(p => p.Value.At))
                        pairs.Add(new JsonObject { ["phoneId"] = phoneId, ["phoneName"] = p.Name, ["at"] = p.At });
                    // A poll hands the waiting messages over once.
                    var msgs = new JsonArray();
                    foreach (var m in me.Queue)
                        msgs.Add(new JsonObject { ["phoneId"] = m.PhoneId, ["epk"] = m.Epk, ["iv"] = m.Iv, ["ct"] = m.Ct });
                    me.Queue.Clear();
                    var r = Ok();
                    r["pairs"] = pairs;
                    r["msgs"] = msgs;
                    return r;
                case "pair_start":
                    string code;
                    do code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"); while (_codes.ContainsKey(code));
                    _codes[code] = (pcId, now + CodeTtlS);
                    var s = Ok();
                    s["code"] = code;
                    s["expires"] = now + CodeTtlS;
                    return s;
                case "unpair":
                    var phone = Str(body, "phoneId") ?? "";
                    me.Pairs.Remove(phone);
                    me.Queue.RemoveAll(m => m.PhoneId == phone);
                    return Ok();
                default:
                    return Err("unknown_action");
            }
        }
    }

    /// <summary>The phone side. A phone is known by its id and the secret it first paired with.</summary>
    private JsonObject Phone(string action, JsonObject body, long now)
    {
        var phoneId = Str(body, "phoneId") ?? "";
        var phoneSecret = Str(body, "phoneSecret") ?? "";
        if (B64uDecode(phoneId) is not { Length: 16 } || B64uDecode(phoneSecret) is not { Length: 32 })
            return Err("bad_request");
        if (_phoneSecrets.TryGetValue(phoneId, out var known) && !Same(known, phoneSecret)) return Err("bad_secret");

        if (action == "phone_pair")
        {
            // The code stays valid for its full five minutes, as the PC's page says.
            if (!_codes.TryGetValue(Str(body, "code") ?? "", out var c) || !_pcs.TryGetValue(c.PcId, out var pc))
                return Err("bad_code");
            _phoneSecrets[phoneId] = phoneSecret;
            var name = Str(body, "phoneName") ?? "";
            pc.Pairs[phoneId] = (name.Length > 64 ? name[..64] : name, now);
            var r = Ok();
            r["pcId"] = c.PcId;
            r["pcPub"] = pc.Pub;
            r["name"] = pc.Name;
            return r;
        }

        if (!_pcs.TryGetValue(Str(body, "pcId") ?? "", out var to) || !to.Pairs.ContainsKey(phoneId) || known is null)
            return Err("not_paired");
        var epk = Str(body, "epk") ?? "";
        var iv = Str(body, "iv") ?? "";
        var ct = Str(body, "ct") ?? "";
        if (epk.Length == 0 || iv.Length == 0 || ct.Length == 0 || ct.Length > MaxCt) return Err("bad_request");
        if (to.Queue.Count >= MaxQueued) return Err("rate_limited");
        to.Queue.Add((phoneId, epk, iv, ct, now));
        return Ok();
    }

    private static bool Same(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static JsonObject Ok() => new() { ["ok"] = true };
}
