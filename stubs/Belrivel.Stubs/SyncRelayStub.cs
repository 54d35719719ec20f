// Stands in for the Belrivel sync relay (SyncRelay.DefaultUrl; the client reads the setting
// passwords.sync_url). Written from the clients in Belrivel.Passwords: SyncRelay.cs (signed
// requests, stale/replay), SyncClient.Core.cs (devices, groups, invites, records with ack, snapshots),
// SyncMailbox.cs and SyncTransport.cs (pairing mailboxes), VaultLease.cs (the vault lease) and
// VaultPhoneRequest.cs (the phone's answers in a mailbox). Everything is kept in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static Belrivel.Stubs.StubServer;

namespace Belrivel.Stubs;

public sealed class SyncRelayStub
{
    private const string SigLabel = "belrivel-sync-req-v1|";
    private const long SkewS = 300;
    private const int MaxRecs = 100;
    private const int InboxCap = 20_000;
    private const int MaxBoxMsgs = 64;
    private const int MaxBoxBody = 16_384;
    private const long BoxTtlS = 15 * 60;
    private const long InviteTtlS = 10 * 60;
    private const int MaxLeaseTtl = 300;
    private const int MaxMembers = 10;

    private sealed class Device
    {
        public required string Id;
        public required byte[] Key;
        public string Pub = "", Platform = "";
        public string? Group;
        public long Joined, Seen;
        public readonly List<Rec> Inbox = [];
        public readonly Dictionary<string, long> Nonces = new(StringComparer.Ordinal);
    }

    private sealed class Group
    {
        public required string Id;
        public readonly HashSet<string> Members = new(StringComparer.Ordinal);
        public readonly HashSet<string> Resync = new(StringComparer.Ordinal);
        public Lease? Lease;
    }

    private sealed record Rec(long Id, string Iid, string Blob, string From);
    private sealed record Invite(string Group, long Expires);
    private sealed record Lease(string Dev, string Id, long Expires);

    private sealed class Box
    {
        public long Created, Next;
        public readonly List<(long Id, string Body)> Msgs = [];
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Device> _devices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Group> _groups = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Invite> _invites = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Box> _boxes = new(StringComparer.Ordinal);
    private long _seq;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public JsonObject Handle(JsonObject body)
    {
        lock (_gate)
        {
            Prune();
            var reply = Str(body, "req") is { } req ? Signed(req, Str(body, "sig") ?? "") : Open(body);
            if (reply["ok"] is JsonValue v && v.GetValue<bool>()) reply["now"] = Now;
            return reply;
        }
    }

    private void Prune()
    {
        var now = Now;
        foreach (var k in _boxes.Where(b => now - b.Value.Created > BoxTtlS).Select(b => b.Key).ToList()) _boxes.Remove(k);
        foreach (var k in _invites.Where(i => i.Value.Expires <= now).Select(i => i.Key).ToList()) _invites.Remove(k);
    }

    // ----- the pairing mailboxes: unsigned, anyone holding the id may post and read -----

    private JsonObject Open(JsonObject body)
    {
        var jid = Str(body, "jid");
        if (jid is not { Length: 22 }) return Err("bad_request");
        switch (Str(body, "action"))
        {
            case "mbox_post":
                var text = Str(body, "body");
                if (text is null || text.Length > MaxBoxBody) return Err("bad_request");
                if (!_boxes.TryGetValue(jid, out var box)) _boxes[jid] = box = new Box { Created = Now };
                if (box.Msgs.Count >= MaxBoxMsgs) return Err("mbox_full");
                box.Msgs.Add((++box.Next, text));
                return Ok(new JsonObject { ["id"] = box.Next });
            case "mbox_poll":
                var after = Long(body, "after") ?? 0;
                var msgs = new JsonArray();
                if (_boxes.TryGetValue(jid, out var b))
                    foreach (var (id, t) in b.Msgs.Where(m => m.Id > after))
                        msgs.Add(new JsonObject { ["id"] = id, ["body"] = t });
                return Ok(new JsonObject { ["msgs"] = msgs });
            default:
                return Err("bad_request");
        }
    }

    // ----- member requests: {req, sig}, sig = HMAC(devKey, label || req) -----

    private JsonObject Signed(string reqJson, string sig)
    {
        JsonObject? req = null;
        try { req = JsonNode.Parse(reqJson) as JsonObject; } catch (System.Text.Json.JsonException) { }
        var action = Str(req, "action");
        var devId = Str(req, "devId");
        var ts = Long(req, "ts");
        var nonce = Str(req, "nonce");
        if (req is null || action is null || devId is not { Length: 22 } || ts is null || nonce is not { Length: > 0 })
            return Err("bad_request");

        _devices.TryGetValue(devId, out var dev);
        byte[]? key;
        if (action == "dev_register")
        {
            // A first registration is signed with the key it brings.
            key = B64uDecode(Str(req, "devKey"));
            if (key is not { Length: 32 }) return Err("bad_request");
            if (dev != null && !CryptographicOperations.FixedTimeEquals(dev.Key, key)) return Err("bad_secret");
        }
        else
        {
            if (dev is null) return Err("unknown_device");
            key = dev.Key;
        }

        var given = B64uDecode(sig);
        var want = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(SigLabel + reqJson));
        if (given is null || !CryptographicOperations.FixedTimeEquals(given, want)) return Err("bad_secret");

        var now = Now;
        if (Math.Abs(ts.Value - now) > SkewS)
        {
            var stale = Err("stale");
            stale["now"] = now;
            return stale;
        }

        if (dev is null)
        {
            dev = new Device { Id = devId, Key = key };
            _devices[devId] = dev;
        }
        foreach (var old in dev.Nonces.Where(n => now - n.Value > 2 * SkewS).Select(n => n.Key).ToList()) dev.Nonces.Remove(old);
        if (!dev.Nonces.TryAdd(nonce, now)) return Err("replay");
        dev.Seen = now;

        switch (action)
        {
            case "dev_register":
                dev.Pub = Str(req, "devPub") ?? "";
                dev.Platform = Str(req, "platform") ?? "";
                return Ok();
            case "group_create":
                Leave(dev);
                var g = new Group { Id = RandomId() };
                _groups[g.Id] = g;
                Enter(dev, g);
                return Ok(new JsonObject { ["groupId"] = g.Id });
            case "group_join":
                var gid = Str(req, "groupId") ?? "";
                var token = Str(req, "token") ?? "";
                if (!_invites.TryGetValue(token, out var inv) || inv.Group != gid || !_groups.TryGetValue(gid, out var join))
                    return Err("bad_token");
                if (dev.Group != gid && join.Members.Count >= MaxMembers) return Err("group_full");
                _invites.Remove(token);
                if (dev.Group != gid) { Leave(dev); Enter(dev, join); }
                return Ok();
        }

        // Everything else is for a live member only.
        if (dev.Group is null || !_groups.TryGetValue(dev.Group, out var group)) return Err("not_member");
        switch (action)
        {
            case "invite_create":
                var t = RandomId();
                _invites[t] = new Invite(group.Id, now + InviteTtlS);
                return Ok(new JsonObject { ["token"] = t });
            case "send":
                return Send(dev, group, req);
            case "recv":
                return Recv(dev, group, req);
            case "ack":
                var upTo = Long(req, "upTo") ?? 0;
                dev.Inbox.RemoveAll(r => r.Id <= upTo);
                return Ok();
            case "snapshot_request":
                group.Resync.Add(dev.Id);
                return Ok();
            case "devices":
                var list = new JsonArray();
                foreach (var m in group.Members.Select(id => _devices[id]).OrderBy(d => d.Joined))
                    list.Add(new JsonObject
                    {
                        ["devId"] = m.Id, ["platform"] = m.Platform, ["joined"] = m.Joined, ["seen"] = m.Seen,
                        ["self"] = m.Id == dev.Id,
                    });
                return Ok(new JsonObject { ["devices"] = list });
            case "device_remove":
                var target = Str(req, "target") ?? "";
                if (!group.Members.Contains(target)) return Err("unknown_target");
                Leave(_devices[target]);
                return Ok();
            case "group_delete":
                foreach (var m in group.Members.ToList()) Leave(_devices[m]);
                return Ok();
            case "lease_acquire":
                var ttl = (int)Math.Clamp(Long(req, "ttl") ?? 45, 1, MaxLeaseTtl);
                var leaseId = Str(req, "leaseId") ?? "";
                if (leaseId.Length == 0) return Err("bad_request");
                if (group.Lease is { } held && held.Expires > now && held.Dev != dev.Id)
                {
                    var e = Err("lease_held");
                    e["holder"] = held.Dev;
                    e["expires"] = held.Expires;
                    return e;
                }
                group.Lease = new Lease(dev.Id, leaseId, now + ttl);
                return Ok();
            case "lease_renew":
                if (group.Lease is not { } l || l.Expires <= now || l.Dev != dev.Id || l.Id != Str(req, "leaseId"))
                    return Err("lease_lost");
                group.Lease = l with { Expires = now + (int)Math.Clamp(Long(req, "ttl") ?? 45, 1, MaxLeaseTtl) };
                return Ok();
            case "lease_release":
                if (group.Lease is { } mine && mine.Dev == dev.Id && mine.Id == Str(req, "leaseId")) group.Lease = null;
                return Ok();
            case "lease_revoke":
                var r = Ok();
                if (group.Lease is { } live && live.Expires > now)
                {
                    r["holder"] = live.Dev;
                    r["expires"] = live.Expires;
                }
                group.Lease = null;
                return r;
            default:
                return Err("unknown_action");
        }
    }

    private JsonObject Send(Device dev, Group group, JsonObject req)
    {
        if (req["recs"] is not JsonArray arr || arr.Count > MaxRecs) return Err("bad_request");
        var recs = new List<(string Iid, string Blob)>();
        foreach (var n in arr)
        {
            var o = n as JsonObject;
            var iid = Str(o, "iid");
            var blob = Str(o, "blob");
            if (iid is not { Length: 22 } || blob is not { Length: > 0 }) return Err("bad_request");
            recs.Add((iid, blob));
        }

        // A snapshot goes to the one device that asked; anything else to every other member.
        var to = Str(req, "to");
        List<Device> targets;
        if (to != null)
        {
            if (!group.Members.Contains(to)) return Err("unknown_target");
            targets = [_devices[to]];
        }
        else targets = group.Members.Where(m => m != dev.Id).Select(m => _devices[m]).ToList();

        if (targets.Any(d => d.Inbox.Count + recs.Count > InboxCap)) return Err("inbox_full");
        foreach (var d in targets)
            foreach (var (iid, blob) in recs)
                d.Inbox.Add(new Rec(++_seq, iid, blob, dev.Id));
        if (to != null && req["last"] is JsonValue last && last.GetValue<bool>()) group.Resync.Remove(to);
        return Ok();
    }

    private static JsonObject Recv(Device dev, Group group, JsonObject req)
    {
        var after = Long(req, "after") ?? 0;
        var max = (int)Math.Clamp(Long(req, "max") ?? 200, 1, 200);
        var pending = dev.Inbox.Where(r => r.Id > after).ToList();
        var recs = new JsonArray();
        foreach (var r in pending.Take(max))
            recs.Add(new JsonObject { ["id"] = r.Id, ["iid"] = r.Iid, ["blob"] = r.Blob, ["from"] = r.From });
        var resync = new JsonArray();
        foreach (var id in group.Resync.Where(id => id != dev.Id)) resync.Add(id);
        // Nothing is ever dropped here unread, so an inbox never runs out ("expired").
        return Ok(new JsonObject
        {
            ["recs"] = recs, ["more"] = pending.Count > max, ["expired"] = false, ["resync"] = resync,
        });
    }

    private void Enter(Device dev, Group g)
    {
        g.Members.Add(dev.Id);
        dev.Group = g.Id;
        dev.Joined = Now;
    }

    /// <summary>The device is no longer a member: its inbox, snapshot request and lease go, and an
    /// empty group with them.</summary>
    private void Leave(Device dev)
    {
        if (dev.Group != null && _groups.TryGetValue(dev.Group, out var g))
        {
            g.Members.Remove(dev.Id);
            g.Resync.Remove(dev.Id);
            if (g.Lease?.Dev == dev.Id) g.Lease = null;
            if (g.Members.Count == 0)
            {
                _groups.Remove(g.Id);
                foreach (var k in _invites.Where(i => i.Value.Group == g.Id).Select(i => i.Key).ToList()) _invites.Remove(k);
            }
        }
        dev.Group = null;
        dev.Inbox.Clear();
    }

    private static JsonObject Ok(JsonObject? fields = null)
    {
        var o = new JsonObject { ["ok"] = true };
        if (fields != null)
            foreach (var (k, v) in fields.ToList())
            {
                fields.Remove(k);
                o[k] = v;
            }
        return o;
    }
}
