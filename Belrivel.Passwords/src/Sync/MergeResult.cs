/*
 * A container for one merge's outcome: the items, the keys to push, and counts and flags that only
 * this assembly can set.
 */
namespace Belrivel.Passwords.Sync;

/// <summary>Result of folding a remote snapshot with the local vault.</summary>
public sealed class MergeResult
{
    /// <summary>
    /// Keys compare ordinally, so keys differing only in case stay separate entries.
    /// </summary>
    public Dictionary<string, VaultItem> Items { get; } = new(StringComparer.Ordinal);
    public HashSet<string> ToPush { get; } = new(StringComparer.Ordinal);
    public int Conflicts { get; internal set; }
    public int Added { get; internal set; }
    public int Updated { get; internal set; }
    public int Deleted { get; internal set; }
    public bool SafetyStop { get; internal set; }
    public List<string> MissingOnServer { get; } = new();
}
