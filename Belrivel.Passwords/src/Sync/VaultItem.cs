/*
 * Holds one synced login as an immutable record whose non-null defaults make a blank item valid;
 * its tombstone form keeps only Id, Updated, Dev and Deleted. Sync checks use SameContent rather
 * than record equality, because SameContent compares the lists element by element, with history
 * entries matched by password and time as records. ToString prints only Id, Updated and Deleted.
 */
namespace Belrivel.Passwords.Sync;

/// <summary>One login in the vault, or a tombstone that marks it as deleted.</summary>
public sealed record VaultItem
{
    public string Id { get; init; } = "";

    public string Title { get; init; } = "";

    public string Username { get; init; } = "";

    public string Password { get; init; } = "";

    public IReadOnlyList<string> Domains { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Packages { get; init; } = Array.Empty<string>();

    public string Notes { get; init; } = "";

    public long Created { get; init; }

    /// <summary>
    /// This is the main ordering key in SyncMerge.Compare; Dev, Deleted and then the canonical
    /// encoding only break ties.
    /// </summary>
    public long Updated { get; init; }

    public string Dev { get; init; } = "";

    public bool Deleted { get; init; }

    public IReadOnlyList<PasswordHistoryEntry> History { get; init; } = Array.Empty<PasswordHistoryEntry>();

    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>The title, else the first domain, else the first package, else "Login".</summary>
    public string DisplayTitle
    {
        get
        {
            if (Title.Length > 0)
            {
                return Title;
            }
            if (Domains.Count > 0)
            {
                return Domains[0];
            }
            if (Packages.Count > 0)
            {
                return Packages[0];
            }
            return "Login";
        }
    }

    /// <summary>
    /// Every other field goes back to its default, so the password, history, notes and Created are
    /// all dropped.
    /// </summary>
    public VaultItem ToTombstone(long stamp, string dev) =>
        new() { Id = Id, Updated = stamp, Dev = dev, Deleted = true };

    /// <summary>Field-by-field comparison, lists compared element by element.</summary>
    public bool SameContent(VaultItem o) =>
        Id == o.Id
        && Title == o.Title
        && Username == o.Username
        && Password == o.Password
        && Notes == o.Notes
        && Created == o.Created
        && Updated == o.Updated
        && Dev == o.Dev
        && Deleted == o.Deleted
        && Domains.SequenceEqual(o.Domains)
        && Packages.SequenceEqual(o.Packages)
        && History.SequenceEqual(o.History)
        && Tags.SequenceEqual(o.Tags);

    public override string ToString() => $"VaultItem({Id}, updated={Updated}, deleted={Deleted})";
}
