using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Belrivel.Passwords.Vault.Format;

namespace Belrivel.Passwords.Sync;

/// <summary>What a sync blob carries: a login this version reads, a record of a newer version, or
/// a kind this version does not know.</summary>
public enum SyncRecordKind { Login, Newer, Unknown }

/// <summary>The decoded result of a sync blob's plaintext.</summary>
/// <param name="Kind">What the blob carries.</param>
/// <param name="Item">The credential when <paramref name="Kind"/> is <see cref="SyncRecordKind.Login"/>.</param>
/// <param name="Version">The blob's <c>v</c> (meaningful for <see cref="SyncRecordKind.Newer"/>).</param>
/// <param name="KindName">The blob's <c>kind</c> string (meaningful for <see cref="SyncRecordKind.Unknown"/>).</param>
public sealed record SyncRecord(SyncRecordKind Kind, VaultItem? Item, int Version, string KindName);

/// <summary>
/// Codec for AEGX records: strict UTF-8 JSON, version 1. Domain/package order is
/// preserved exactly as stored (nothing is sorted), so re-encoding an unchanged
/// item reproduces the same bytes.
/// </summary>
public static class SyncCodec
{
    public const int Version = 1;
    public const string KindLogin = "login";

    /// <summary>
    /// Record ids and device ids share this pattern; Validate also requires a device id to be
    /// exactly 22 characters.
    /// </summary>
    private static readonly Regex IdRe = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Invalid UTF-8 throws instead of being replaced with U+FFFD, so a damaged plaintext is
    /// rejected rather than decoded into a different string.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Relaxed escaping leaves non-ASCII text unescaped, which keeps records smaller against the
    /// 16384-byte limit.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>True if <paramref name="id"/> is a valid sync id (record id or device id).</summary>
    public static bool IsValidId(string? id) => id is not null && IdRe.IsMatch(id);

    /// <summary>
    /// Encode and pad a credential (or tombstone) to the next 256-byte multiple.
    /// Throws <see cref="SyncFormatException"/> if the encoded record exceeds
    /// 16384 bytes.
    /// </summary>
    public static byte[] Encode(VaultItem it)
    {
        Validate(it);

        using var payload = new MemoryStream();
        using (var w = new Utf8JsonWriter(payload, WriterOptions))
        {
            w.WriteStartObject();
            w.WriteNumber("v", Version);
            w.WriteString("kind", KindLogin);
            w.WriteString("id", it.Id);
            w.WriteNumber("updated", it.Updated);
            w.WriteString("dev", it.Dev);
            w.WriteBoolean("deleted", it.Deleted);
            // A tombstone carries only the identifying fields, so none of the deleted entry's
            // content is sent.
            if (!it.Deleted)
            {
                w.WriteString("title", it.Title);
                w.WriteString("username", it.Username);
                w.WriteString("password", it.Password);
                WriteList(w, "domains", it.Domains);
                WriteList(w, "packages", it.Packages);
                w.WriteString("notes", it.Notes);
                w.WriteNumber("created", it.Created);
                w.WriteStartArray("history");
                foreach (var h in it.History)
                {
                    w.WriteStartObject();
                    w.WriteString("password", h.Password);
                    w.WriteNumber("updated", h.Updated);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                // Tags are omitted when empty, so an untagged item encodes to the same bytes as a
                // record written before tags existed.
                if (it.Tags.Count > 0)
                {
                    w.WritePropertyName("tags");
                    VaultTags.WriteArray(w, it.Tags);
                }
            }
            w.WriteEndObject();
        }

        var record = payload.ToArray();
        // The limit is checked before padding, so the padded block is at most 16384 bytes.
        if (record.Length > 16384)
        {
            throw new SyncFormatException("too_large");
        }

        // Rounds up to a 256-byte multiple: 300 bytes becomes 512, and 256 stays 256. This hides
        // the exact length of the record.
        var block = new byte[(record.Length + 256 - 1) / 256 * 256];
        record.CopyTo(block, 0);
        for (var i = record.Length; i < block.Length; i++)
        {
            // Spaces are JSON whitespace, so the padded block still parses without stripping the
            // padding first.
            block[i] = 0x20; // fill the block with spaces
        }

        // Clears the unpadded copy, which holds the password in plaintext; the MemoryStream's own
        // buffer is not cleared here.
        Array.Clear(record, 0, record.Length);
        return block;
    }

    /// <summary>Writes a string list as a JSON array in the given order.</summary>
    private static void WriteList(Utf8JsonWriter w, string name, IReadOnlyList<string> list)
    {
        w.WriteStartArray(name);
        foreach (var s in list)
        {
            w.WriteStringValue(s);
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Strict bounds check applied before encoding, so nothing too large for a
    /// group to open is ever sent.
    /// </summary>
    public static void Validate(VaultItem it)
    {
        if (!IsValidId(it.Id))
        {
            throw new SyncFormatException("bad_id");
        }

        if (!IsValidId(it.Dev) || it.Dev.Length != 22)
        {
            throw new SyncFormatException("bad_dev");
        }

        // The upper bound equals the largest millisecond value DateTimeOffset can represent, the
        // same cap SyncClock applies.
        if (it.Updated <= 0 || it.Updated > 253_402_300_799_999)
        {
            throw new SyncFormatException("bad_stamp");
        }

        // A tombstone's content fields are not checked, and Encode does not write them.
        if (it.Deleted)
        {
            return;
        }

        if (it.Created < 0 || it.Created > 253_402_300_799_999)
        {
            throw new SyncFormatException("bad_stamp");
        }

        if (it.Title.Length > 500 || it.Username.Length > 1000
            || it.Password.Length > 4096 || it.Notes.Length > 10_000)
        {
            throw new SyncFormatException("too_long");
        }

        if (it.Domains.Count > 50 || it.Packages.Count > 50
            || it.Domains.Concat(it.Packages).Any(s => s.Length == 0 || s.Length > 253))
        {
            throw new SyncFormatException("bad_list");
        }

        if (it.History.Count > 5
            || it.History.Any(h => h.Password.Length == 0 || h.Password.Length > 4096
                                    || h.Updated < 0 || h.Updated > 253_402_300_799_999))
        {
            throw new SyncFormatException("bad_history");
        }

        // Tags must already be in normalized form, so an item that would change on
        // re-normalization is rejected.
        if (it.Tags.Count > 20 || !VaultTags.Same(it.Tags, VaultTags.Normalize(it.Tags)))
        {
            throw new SyncFormatException("bad_tags");
        }
    }

    /// <summary>
    /// Decode strict UTF-8 JSON into a <see cref="SyncRecord"/>. A newer version is
    /// reported rather than rejected; an unknown record kind is reported. Any
    /// malformed or oversized input throws <see cref="SyncFormatException"/> with a
    /// machine code: "too_large", "malformed".
    /// </summary>
    public static SyncRecord Decode(ReadOnlySpan<byte> plaintext)
    {
        try
        {
            return DecodeCore(plaintext);
        }
        catch (InvalidOperationException)
        {
            // Type/shape mismatch from JsonElement accessors (e.g. GetInt32 on a string).
            throw new SyncFormatException("malformed");
        }
    }

    private static SyncRecord DecodeCore(ReadOnlySpan<byte> plaintext)
    {
        // 16640 bytes is 16384 plus one 256-byte padding block, a little above the most Encode can
        // produce.
        if (plaintext.Length > 16640)
        {
            throw new SyncFormatException("too_large");
        }

        JsonDocument doc;
        try
        {
            // DecodeCore reaches this only after the length check, so the string built here is
            // bounded by that size.
            doc = JsonDocument.Parse(StrictUtf8.GetString(plaintext));
        }
        catch (Exception ex) when (ex is JsonException or DecoderFallbackException or ArgumentException)
        {
            throw new SyncFormatException("malformed");
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new SyncFormatException("malformed");
            }

            // A missing, non-integer or below-1 version means even the outer shell is unreadable,
            // unlike a newer version, which is reported.
            if (!root.TryGetProperty("v", out var vEl) || vEl.ValueKind != JsonValueKind.Number
                || !vEl.TryGetInt32(out var v) || v < 1)
            {
                throw new SyncFormatException("malformed");
            }

            var kind = Str(root, "kind");
            // Version is checked before kind, so a newer blob is reported as Newer whatever its
            // kind.
            if (v > Version)
            {
                // A newer blob on a valid shell: not something we can read, but not corrupt either.
                return new SyncRecord(SyncRecordKind.Newer, null, v, kind);
            }

            if (kind != KindLogin)
            {
                // A group that added a future record kind.
                return new SyncRecord(SyncRecordKind.Unknown, null, v, kind.Length > 32 ? kind[..32] : kind);
            }

            // Anything other than literal true, including a missing field, is read as not deleted.
            var deleted = root.TryGetProperty("deleted", out var dEl) && dEl.ValueKind == JsonValueKind.True;
            var item = new VaultItem
            {
                Id = Str(root, "id"),
                Updated = Num(root, "updated"),
                Dev = Str(root, "dev"),
                Deleted = deleted,
            };
            if (!deleted)
            {
                item = item with
                {
                    Title = Str(root, "title"),
                    Username = Str(root, "username"),
                    Password = Str(root, "password"),
                    Domains = List(root, "domains"),
                    Packages = List(root, "packages"),
                    Notes = Str(root, "notes"),
                    Created = Num(root, "created"),
                    History = History(root),
                    // "tags" is optional, so a record written before tags parses as untagged.
                    Tags = root.TryGetProperty("tags", out var tEls) ? VaultTags.FromJson(tEls) : Array.Empty<string>(),
                };
            }

            // Decoded input passes the same bounds check as outgoing items, so an oversized or
            // malformed field from the group is rejected here.
            Validate(item);
            return new SyncRecord(SyncRecordKind.Login, item, v, kind);
        }
    }

    /// <summary>
    /// A missing or non-string field becomes "", which makes an absent id fail Validate.
    /// </summary>
    private static string Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString()! : "";

    // A byte-for-byte round trip needs an exact integer. Never read a stamp through
    // double (that silently corrupts values above 2^53).
    private static long Num(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number)
        {
            // A missing stamp reads as 0; for "updated", Validate then rejects it as bad_stamp.
            return 0;
        }

        // Fractional or out-of-range numbers fail TryGetInt64 and are reported as bad_stamp.
        return el.TryGetInt64(out var n) ? n : throw new SyncFormatException("bad_stamp");
    }

    private static IReadOnlyList<string> List(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var list = new List<string>();
        foreach (var item in el.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                throw new SyncFormatException("bad_list");
            }

            // Entries are trimmed and empty or duplicate ones are dropped, so the list keeps the
            // order in which values first appear.
            var s = (item.GetString() ?? "").Trim();
            if (s.Length > 0 && !list.Contains(s))
            {
                list.Add(s);
            }
        }

        return list;
    }

    private static IReadOnlyList<PasswordHistoryEntry> History(JsonElement o)
    {
        if (!o.TryGetProperty("history", out var el) || el.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<PasswordHistoryEntry>();
        }

        var list = new List<PasswordHistoryEntry>();
        foreach (var item in el.EnumerateArray())
        {
            // Each history entry must be a JSON object; reject arrays, strings, etc.
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw new SyncFormatException("bad_history");
            }

            // A missing password reads as "", which Validate then rejects as bad_history.
            list.Add(new PasswordHistoryEntry(Str(item, "password"), Num(item, "updated")));
        }

        return list;
    }
}
