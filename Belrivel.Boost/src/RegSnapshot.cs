using System.Text.Json.Serialization;

namespace Belrivel.Boost;

/// <summary>
/// The captured content of one registry key: the named values and the sub-key trees under
/// Hive\KeyPath. <see cref="RegBackup"/> encodes it as JSON and checks it on the way back.
/// </summary>
internal sealed class RegSnapshot
{
    /// <summary>Format version; Decode accepts only 1.</summary>
    public int V { get; set; } = 1;
    /// <summary>"HKCU" or "HKLM".</summary>
    public string Hive { get; set; } = "";
    public string KeyPath { get; set; } = "";
    public List<RegValue> Values { get; set; } = [];
    public List<RegTree> SubKeys { get; set; } = [];

    /// <summary>Nothing was found to capture.</summary>
    [JsonIgnore]
    public bool IsEmpty => Values.Count == 0 && SubKeys.Count == 0;
}

/// <summary>One value exactly as stored: its name ("" is the default value), registry type code
/// and raw bytes.</summary>
internal sealed record RegValue(string Name, uint Type, byte[] Data)
{
    /// <summary>Same name (ignoring case, as the registry does), type and bytes.</summary>
    public bool SameAs(RegValue other) =>
        Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase)
        && Type == other.Type && Data.AsSpan().SequenceEqual(other.Data);
}

/// <summary>A captured sub-key with all its values and sub-keys.</summary>
internal sealed class RegTree
{
    public string Name { get; set; } = "";
    public List<RegValue> Values { get; set; } = [];
    public List<RegTree> SubKeys { get; set; } = [];
}
