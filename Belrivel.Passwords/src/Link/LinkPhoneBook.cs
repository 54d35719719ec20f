/*
 * Keeps the PC's record of paired phones and converts it to JSON bytes and back. A phone can be on
 * the legacy list, have a 32-byte v2 key, or both. Serialize and Parse round-trip the three
 * fields, and Clone gives an independent copy for callers that change it.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belrivel.Passwords.Link;

/// <summary>
/// PC 的电话簿，两态可同时共存：
/// <list type="bullet">
/// <item>手机列在 <c>legacy</c> → 走旧通道。</item>
/// <item>手机在 <c>keys</c> 里有 32 字节配对密钥 → 走 v2。</item>
/// </list>
/// <c>legacyInit</c> 标记「曾经初始化成空簿」。</summary>
public sealed class LinkPhoneBook
{
    /// <summary>值语义克隆。</summary>
    public LinkPhoneBook Clone()
    {
        var c = new LinkPhoneBook { LegacyInit = LegacyInit };
        c.Legacy.UnionWith(Legacy);
        foreach (var kv in Keys)
        {
            // Key arrays are copied, so changes to the clone's bytes never reach this book.
            c.Keys[kv.Key] = kv.Value.ToArray();
        }
        return c;
    }

    public HashSet<string> Legacy { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, byte[]> Keys { get; } = new(StringComparer.Ordinal);

    /// <summary>该电话簿被初始化成空簿后为 true。</summary>
    public bool LegacyInit { get; set; }

    public static LinkPhoneBook NewEmpty() => new() { LegacyInit = true };

    public byte[] Serialize()
    {
        var keysJson = new JsonObject();
        // Keys and legacy ids are sorted ordinally, so the same book always serializes to the same
        // bytes.
        foreach (var kv in Keys.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            keysJson[kv.Key] = LinkCrypto.B64u(kv.Value);
        }
        var obj = new JsonObject
        {
            ["v"] = 1,
            ["legacyInit"] = LegacyInit,
            ["legacy"] = new JsonArray(Legacy.OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => (JsonNode)JsonValue.Create(x)).ToArray()),
            ["keys"] = keysJson,
        };
        return Encoding.UTF8.GetBytes(obj.ToJsonString());
    }

    public static LinkPhoneBook? Parse(byte[] raw)
    {
        try
        {
            if (JsonNode.Parse(raw) is not JsonObject obj)
            {
                return null;
            }
            var book = new LinkPhoneBook
            {
                LegacyInit = (obj["legacyInit"] as JsonValue)?.TryGetValue<bool>(out var li) == true && li
            };
            if (obj["legacy"] is JsonArray legacy)
            {
                foreach (var node in legacy)
                {
                    // Ids must be 22 characters long. Other entries are dropped silently and do
                    // not fail the parse.
                    if (node is JsonValue v && v.TryGetValue<string>(out var id) && id.Length == 22)
                    {
                        book.Legacy.Add(id);
                    }
                }
            }
            if (obj["keys"] is JsonObject keys)
            {
                foreach (var entry in keys)
                {
                    // An entry is skipped if its id is not 22 characters long or its decoded value
                    // is not KeyBytes long. The rest of the book still loads.
                    if (entry.Key.Length != 22)
                    {
                        continue;
                    }
                    if (entry.Value is JsonValue v && v.TryGetValue<string>(out var s))
                    {
                        var bytes = LinkCrypto.B64uDecode(s);
                        if (bytes.Length == LinkCryptoV2.KeyBytes)
                        {
                            book.Keys[entry.Key] = bytes;
                        }
                    }
                }
            }
            return book;
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        {
            // Malformed JSON or values of the wrong kind give null, not a partial book.
            return null;
        }
    }
}
