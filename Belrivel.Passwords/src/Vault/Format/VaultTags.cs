using System.Text.Json;

namespace Belrivel.Passwords.Vault.Format;

/// <summary>
/// The one tag rule for logins, files and notes: trimmed, no empty tags, one of each regardless
/// of letter case (the first spelling wins), at most <see cref="Max"/>.
/// </summary>
public static class VaultTags
{
    public const int Max = 20;

    public static IReadOnlyList<string> Normalize(IEnumerable<string?>? tags)
    {
        var list = new List<string>();
        if (tags == null) return list;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in tags)
        {
            var t = raw?.Trim();
            if (string.IsNullOrEmpty(t) || !seen.Add(t)) continue;
            list.Add(t);
            if (list.Count == Max) break;
        }
        return list;
    }

    /// <summary>The same tags in the same order, spelled exactly alike.</summary>
    public static bool Same(IReadOnlyList<string>? a, IReadOnlyList<string>? b) =>
        (a ?? Array.Empty<string>()).SequenceEqual(b ?? Array.Empty<string>(), StringComparer.Ordinal);

    public static void WriteArray(Utf8JsonWriter w, IEnumerable<string> tags)
    {
        w.WriteStartArray();
        foreach (var t in tags) w.WriteStringValue(t);
        w.WriteEndArray();
    }

    /// <summary>The string entries of a JSON array, normalized; anything else reads as no tags.</summary>
    public static IReadOnlyList<string> FromJson(JsonElement el) =>
        el.ValueKind != JsonValueKind.Array ? Array.Empty<string>()
            : Normalize(el.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()));
}
