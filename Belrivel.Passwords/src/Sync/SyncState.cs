using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Belrivel.Core;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Vault;

namespace Belrivel.Passwords.Sync;

/// <summary>This device's place in its group, encrypted at rest.
/// Identity (the two keys) and the paired state (group, shared key,
/// epoch) can be forgotten independently: leaving a pairing must not
/// make this device come back as a new one.</summary>
public sealed class SyncState
{
    public string DevId {
        get; set;
    } = "";
    public byte[] DevKey { get; set; } = [];
    public byte[] DevPriv { get; set; } = [];

    public string GroupId {
        get; set;
    } = "";
    public byte[] Vsk { get; set; } = [];
    public int Epoch { get; set; }
    public Dictionary<string, string> Opaque { get; } = new(StringComparer.Ordinal);

    /// <summary>The other devices' current claims, held so this device can encrypt
    /// its vault key to them.</summary>
    public Dictionary<string, (SyncDeviceInfo Info, string Iid, string Blob)> Peers { get; } = new(StringComparer.Ordinal);

    /// <summary>Every device in the group, for listing and removing. Empty until
    /// this device is paired.</summary>
    public List<SyncPeer> Devices { get; set; } = [];

    public long LastSyncAt {
        get; set;
    }
    public long LastAttemptAt {
        get; set;
    }
    public string LastError { get; set; } = "";
    public int Failures { get; set; }
    public long RetryAt { get; set; }

    /// <summary>This device's last-picked name and premium flag, kept so
    /// the page can show the real value rather than reporting
    /// an unset name on every page load.</summary>
    public string MyRecordName { get; set; } = "";
    public bool MyRecordPremium { get; set; }
    public long MyRecordAt { get; set; }

    /// <summary>A record this device holds but cannot read under the group key,
    /// and what to say about it once.</summary>
    public string Notice { get; set; } = "";

    public string VaultDev { get; set; } = "";

    /// <summary>This device is asking to join its group.</summary>
    public bool JoinPending { get; set; }
    public long JoinAt { get; set; }
    public bool JoinDeferred { get; set; }
    /// <summary>The devices this one has asked to be added.</summary>
    public HashSet<string> JoinOwn { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// 22 base64url characters hold 16 bytes without padding, matching the id made by NewIdentity.
    /// </summary>
    public bool HasIdentity =>
        DevId.Length == 22 && DevKey.Length == 32 && DevPriv.Length > 0;

    /// <summary>
    /// Epoch starts at 1, so 0 always means not paired.
    /// </summary>
    public bool IsPaired =>
        HasIdentity && GroupId.Length == 22 &&
        Vsk.Length == 32 && Epoch >= 1;

    /// <summary>Drop the pairing but keep the device identity: this device
    /// rejoins as itself, not as a stranger.</summary>
    public void ForgetGroup()
    {
        GroupId = "";
        // The old key buffer is wiped before it is replaced, since other references to the same
        // array would still see it.
        if (Vsk.Length > 0)
        {
            CryptographicOperations.ZeroMemory(Vsk);
        }
        Vsk = [];
        Epoch = 0;
        Opaque.Clear();
        Peers.Clear();
        Devices = [];
        MyRecordAt = 0;
        VaultDev = "";
        JoinPending = false;
        JoinAt = 0;
        // A new set is made, not Clear, so a caller holding the old set keeps its own copy.
        JoinOwn = new HashSet<string>(StringComparer.Ordinal);
        JoinDeferred = false;
        Failures = 0;
        RetryAt = 0;
        LastError = "";
    }

    public void ForgetIdentity()
    {
        // Group state is cleared first because a pairing without an identity is never valid.
        ForgetGroup();
        DevId = "";
        if (DevKey.Length > 0)
        {
            CryptographicOperations.ZeroMemory(DevKey);
        }
        DevKey = [];
        // DevPriv is replaced but not zeroed, unlike DevKey and Vsk.
        DevPriv = [];
    }

    /// <summary>This device's key with the public half of its curve key,
    /// derived from the stored private key rather than stored itself.</summary>
    public SyncDeviceKey Key()
    {
        // Fails if DevPriv is empty or malformed; call only when HasIdentity is true.
        using var p = ECDiffieHellman.Create();
        p.ImportECPrivateKey(DevPriv, out _);
        return new SyncDeviceKey(DevId, DevKey, LinkCrypto.RawPublic(p));
    }

    /// <summary>A fresh identity: 16 random bytes become the device id,
    /// 32 more the device key, and a newly-minted curve key the wrap key.</summary>
    public void NewIdentity()
    {
        // 16 random bytes encode to the 22 characters HasIdentity expects.
        DevId = LinkCrypto.RandomB64u(16);
        DevKey = RandomNumberGenerator.GetBytes(32);
        using var p = LinkCrypto.NewKey();
        DevPriv = p.ExportECPrivateKey();
    }

    public static SyncState Load(string path, Action<string> log)
    {
        var s = new SyncState();
        if (!File.Exists(path))
        {
            return s;
        }
        try
        {
            var pt = Secrets.Unprotect(File.ReadAllBytes(path));
            var o = (JsonNode.Parse(Encoding.UTF8.GetString(pt)) as JsonObject)
                    ?? throw new FormatException("not an object");
            // The decrypted plaintext is wiped once parsed; if parsing throws, it is left for the
            // collector.
            CryptographicOperations.ZeroMemory(pt);
            s.DevId = SyncRelay.Str(o, "devId") ?? "";
            s.DevKey = B(o, "devKey");
            s.DevPriv = B(o, "devPriv");
            s.GroupId = SyncRelay.Str(o, "groupId") ?? "";
            s.Vsk = B(o, "vsk");
            // Stored numbers are read as long and narrowed with a plain cast, so an out-of-range
            // epoch or failure count wraps instead of failing the load.
            s.Epoch = (int)SyncRelay.Long(o, "epoch", 0);
            s.LastSyncAt = SyncRelay.Long(o, "lastSyncAt", 0);
            s.LastAttemptAt = SyncRelay.Long(o, "lastAttemptAt", 0);
            s.LastError = SyncRelay.Str(o, "lastError") ?? "";
            s.Failures = (int)SyncRelay.Long(o, "failures", 0);
            s.RetryAt = SyncRelay.Long(o, "retryAt", 0);
            s.MyRecordName = SyncRelay.Str(o, "myName") ?? "";
            s.MyRecordPremium = SyncRelay.Bool(o, "myPremium");
            s.MyRecordAt = SyncRelay.Long(o, "myAt", 0);
            s.Notice = SyncRelay.Str(o, "notice") ?? "";
            s.VaultDev = SyncRelay.Str(o, "vaultDev") ?? "";
            s.JoinPending = SyncRelay.Bool(o, "joinPending");
            s.JoinAt = SyncRelay.Long(o, "joinAt", 0);
            s.JoinDeferred = SyncRelay.Bool(o, "joinDeferred");
            if (o["joinOwn"] is JsonArray joinOwn)
            {
                foreach (var t in joinOwn)
                {
                    if (t is JsonValue v && v.TryGetValue<string>(out var d))
                    {
                        s.JoinOwn.Add(d);
                    }
                }
            }
            if (o["opaque"] is JsonObject opaque)
            {
                foreach (var kv in opaque)
                {
                    if (kv.Value is JsonValue v && v.TryGetValue<string>(out var j))
                    {
                        s.Opaque[kv.Key] = j;
                    }
                }
            }
            if (o["peers"] is JsonArray peers)
            {
                foreach (var t in peers.OfType<JsonObject>())
                {
                    var info = new SyncDeviceInfo(
                        SyncRelay.Str(t, "devId") ?? "", SyncRelay.Str(t, "name") ?? "",
                        SyncRelay.Str(t, "platform") ?? "", SyncRelay.Bool(t, "premium"),
                        SyncRelay.Long(t, "updated", 0));
                    var iid = SyncRelay.Str(t, "iid") ?? "";
                    var blob = SyncRelay.Str(t, "blob") ?? "";
                    // Peers missing a 22-character id, a 22-character iid or a blob are dropped
                    // silently, so one bad entry does not cost the whole file.
                    if (info.DevId.Length == 22 && iid.Length == 22 && blob.Length > 0)
                    {
                        s.Peers[info.DevId] = (info, iid, blob);
                    }
                }
            }
            if (o["devices"] is JsonArray devices)
            {
                foreach (var t in devices.OfType<JsonObject>())
                {
                    // Only the id, platform, join and seen times, and self flag are stored for
                    // devices; name, premium and record time come back empty and are filled from
                    // peer records.
                    s.Devices.Add(new SyncPeer(
                        SyncRelay.Str(t, "devId") ?? "", "", SyncRelay.Str(t, "platform") ?? "",
                        false, 0, SyncRelay.Long(t, "joined", 0),
                        SyncRelay.Long(t, "seen", 0), SyncRelay.Bool(t, "self")));
                }
            }
            // Half an identity is a bug elsewhere, not a state to live in.
            if (!s.HasIdentity)
            {
                // Half an identity is dropped together with any pairing, so the device starts over
                // with a fresh identity rather than keeping stray keys.
                s.ForgetIdentity();
            }
            else if (!s.IsPaired)
            {
                // A valid identity with an incomplete pairing keeps the identity and clears only
                // group fields, matching what leaving a group does.
                s.ForgetGroup();
            }
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException
            or FormatException or System.Text.Json.JsonException
            or InvalidOperationException or ArgumentException)
        {
            // An unreadable file is renamed with a timestamp, not deleted, and an empty state is
            // returned, so the next save writes a fresh file without destroying the old one.
            log("sync state unreadable (" + e.GetType().Name + "), moved aside");
            try
            {
                // Overwrite is allowed so two failures within the same second do not throw here.
                File.Move(path, path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
            }
            catch
            {
                // The aside copy is a nicety.
            }
            // A fresh state, not the half-filled one, so no partly read keys survive.
            return new SyncState();
        }
        return s;
    }

    private static byte[] B(JsonObject o, string k)
    {
        var v = SyncRelay.Str(o, k);
        if (string.IsNullOrEmpty(v))
        {
            return [];
        }
        // A malformed base64url value reads as empty, which then fails HasIdentity or IsPaired and
        // clears that part of the state.
        try { return LinkCrypto.B64uDecode(v); }
        catch (FormatException) { return []; }
    }

    public void Save(string path)
    {
        var o = new JsonObject
        {
            ["v"] = 1,
            ["devId"] = DevId,
            ["devKey"] = LinkCrypto.B64u(DevKey),
            ["devPriv"] = LinkCrypto.B64u(DevPriv),
            ["groupId"] = GroupId,
            ["vsk"] = LinkCrypto.B64u(Vsk),
            ["epoch"] = Epoch,
            ["lastSyncAt"] = LastSyncAt,
            ["lastAttemptAt"] = LastAttemptAt,
            ["lastError"] = LastError,
            ["failures"] = Failures,
            ["retryAt"] = RetryAt,
            ["myName"] = MyRecordName,
            ["myPremium"] = MyRecordPremium,
            ["myAt"] = MyRecordAt,
            ["notice"] = Notice,
            ["vaultDev"] = VaultDev,
            ["joinPending"] = JoinPending,
            ["joinAt"] = JoinAt,
            ["joinDeferred"] = JoinDeferred,
            ["joinOwn"] = new JsonArray([.. JoinOwn.OrderBy(x => x, StringComparer.Ordinal).Select(x => (JsonNode)x!)]),
        };
        // Opaque entries are written back unchanged so state this version cannot read survives a
        // save.
        var opaque = new JsonObject();
        foreach (var kv in Opaque)
        {
            opaque[kv.Key] = kv.Value;
        }
        o["opaque"] = opaque;
        var peers = new JsonArray();
        foreach (var (info, iid, blob) in Peers.Values)
        {
            peers.Add(new JsonObject
            {
                ["devId"] = info.DevId, ["name"] = info.Name, ["platform"] = info.Platform, ["premium"] = info.Premium,
                ["updated"] = info.Updated, ["iid"] = iid, ["blob"] = blob,
            });
        }
        o["peers"] = peers;
        var devices = new JsonArray();
        foreach (var d in Devices)
        {
            devices.Add(new JsonObject
            {
                ["devId"] = d.DevId, ["platform"] = d.Platform, ["joined"] = d.Joined, ["seen"] = d.Seen, ["self"] = d.Self,
            });
        }
        o["devices"] = devices;
        // The plaintext JSON buffer holds keys and is wiped even if the write throws.
        var bytes = Encoding.UTF8.GetBytes(o.ToJsonString());
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written encrypted and atomically, so a crash leaves either the old file or the new
            // one.
            AtomicFile.Write(path, Secrets.Protect(bytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
