using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Belrivel.Passwords.Sync;

/// <summary>
/// A group member's device record (docs/sync.md §2.7). Device-signed, so it travels through ANY
/// relay (the hub is untrusted for it) and <c>devId</c> rides in an r or RM slot. One slot per device.
/// <para>Like <see cref="SyncTombstone"/> this record has NO timestamp trust of its own: the slot's
/// own <c>posted</c>/<c>expires</c> clocks are the relay's. A fake <c>updated</c> buys an attacker
/// nothing — every receiver recomputes staleness from <c>r.posted</c>, not from this field (which
/// exists for display only).</para>
/// </summary>
/// <remarks>The identity public key needed to VERIFY the signature comes from the signed group
/// roster, never from this (attacker-controlled) slot. DevId must equal <c>"dev-" + SHA-256(idPub)[..12]</c>
/// — recomputed, never trusted from the wire.</remarks>
public sealed record SyncDeviceInfo(string DevId, string Name, string Platform, bool Premium, long Updated)
{
    public const string Kind = "device";
    /// <summary>Hard cap on the name length, enforced by <see cref="Encode"/>. 64 characters keeps a
    /// typical record inside a single 256-byte slot with comfortable headroom.</summary>
    public const int MaxName = 64;
    /// <summary>Informational freshness: a member whose record says Premium but was last seen this
    /// long ago is shown as "premium (stale)" rather than trusted. Current truth is the live
    /// <c>stat</c>/<c>stateProbe</c>, never this record alone (docs/sync.md §2.7).</summary>
    public const long PremiumFreshMs = 48L * 3600_000;

    // Fixed key order == canonical (docs/sync.md §2.7).
    private static readonly JsonWriterOptions WriterOptions =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Canonical plaintext padded with spaces to whole 256-byte slots (whitespace == insignificant).</summary>
    public byte[] Encode()
    {
        using var ms = new MemoryStream();
        // The writer is disposed, and so flushed, before ms.ToArray() reads the stream. Reading
        // inside this block could miss buffered bytes.
        using (var w = new Utf8JsonWriter(ms, WriterOptions))
        {
            // The keys are written in one fixed order. Changing the order or adding a key changes
            // the canonical bytes.
            w.WriteStartObject();
            w.WriteNumber("v", 1);
            w.WriteString("kind", Kind);
            w.WriteString("id", DevId);
            w.WriteNumber("updated", Updated);
            // Truncation counts UTF-16 chars, not bytes, so a name of 64 multi-byte characters can
            // still take the record past one slot.
            w.WriteString("name", Name.Length > MaxName ? Name[..MaxName] : Name);
            w.WriteString("platform", Platform);
            w.WriteBoolean("premium", Premium);
            w.WriteEndObject();
        }
        var raw = ms.ToArray();
        // Rounds up to a whole number of 256-byte slots: a 130-byte record pads to 256 and a
        // 300-byte record to 512. An empty array yields zero bytes, but a written object is never
        // empty.
        var padded = new byte[(raw.Length + 256 - 1) / 256 * 256];
        raw.CopyTo(padded, 0);
        // Spaces count as JSON whitespace, so the padded bytes still parse to the same object.
        for (var i = raw.Length; i < padded.Length; i++) padded[i] = 0x20; // fills the slot
        return padded;
    }

    /// <summary>The record back from <see cref="Encode"/>'s bytes (padding included); null when
    /// it is not a version-1 device record with every field in its type.</summary>
    public static SyncDeviceInfo? Decode(byte[] plaintext)
    {
        try
        {
            using var doc = JsonDocument.Parse(plaintext);
            var o = doc.RootElement;
            if (o.ValueKind != JsonValueKind.Object
                || !o.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || v.GetDouble() != 1
                || !o.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String || kind.GetString() != Kind
                || !o.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String
                || !o.TryGetProperty("updated", out var updated) || updated.ValueKind != JsonValueKind.Number
                || !updated.TryGetInt64(out var at)
                || !o.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String
                || !o.TryGetProperty("platform", out var platform) || platform.ValueKind != JsonValueKind.String
                || !o.TryGetProperty("premium", out var premium)
                || premium.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return null;
            var devId = id.GetString()!;
            // A device id is 22 characters, as SyncState keeps them.
            if (devId.Length != 22 || !SyncCodec.IsValidId(devId)) return null;
            var n = name.GetString()!;
            return new SyncDeviceInfo(devId, n.Length > MaxName ? n[..MaxName] : n, platform.GetString()!,
                premium.GetBoolean(), at);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
