/*
 * Turns a login received over the link into a vault item and files it into a dictionary vault
 * keyed by item id. Each ToItem overload feeds its fields into the first overload, which clips
 * text lengths, sorts the website into a domain or a package name and checks the timestamp. Save
 * then looks for a non-deleted item with the same SyncDomains.DedupeKey. It merges into that item
 * or adds the new one, stamping the stored result through SyncMerge.LocalEdit.
 */
using System.Security.Cryptography;
using System.Text;
using Belrivel.Passwords.Link;

namespace Belrivel.Passwords.Sync;

public static class LinkImport
{
    public static string NewId() => LinkCrypto.B64u(RandomNumberGenerator.GetBytes(12));

    public static VaultItem ToItem(
        string title,
        string username,
        string password,
        string website,
        long sentAtMs)
    {
        var w = (website ?? "").Trim();
        IReadOnlyList<string> domains = Array.Empty<string>();
        IReadOnlyList<string> packages = Array.Empty<string>();
        // A value containing "://" is read as a URL and only its host is kept. Otherwise, a dotted
        // string of at most 253 letters, digits, dots or underscores becomes a package name, so a
        // bare "example.com" also lands in Packages.
        if (w.Contains("://", StringComparison.Ordinal))
        {
            var host = SyncDomains.Host(w);
            if (host.Length > 0) domains = new[] { host };
        }
        else if (w.Length > 0 && w.Length <= 253 && w.Contains('.') && w.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '_'))
            packages = new[] { w };
        return new VaultItem
        {
            Id = NewId(),
            Title = Clip(title, 500),
            Username = Clip(username, 1000),
            Password = Clip(password, 4096),
            Domains = domains,
            Packages = packages,
            Created = sentAtMs is > 0 and <= 253_402_300_799_999 ? sentAtMs : 0
        };
    }

    /// <summary>
    /// Any message kind other than Login throws.
    /// </summary>
    public static VaultItem ToItem(LinkMessage m) =>
        m.Kind == LinkMessageKind.Login
            ? ToItem(m.Title, m.Username, m.Password, m.Website, m.Ts)
            : throw new ArgumentException("not a login message");

    public static VaultItem ToItem(ReceivedLogin login) =>
        ToItem(login.Title, login.Username, login.Password, login.Website, login.SentAt.ToUnixTimeMilliseconds());

    public static (VaultItem Item, bool Duplicate) Save(
        IDictionary<string, VaultItem> vault,
        VaultItem incoming,
        string selfDev,
        SyncClock clock)
    {
        var key = SyncDomains.DedupeKey(incoming);
        VaultItem? match = null;
        // The first live item with an equal key wins; deleted items are skipped, so a tombstone
        // never absorbs a resent login.
        foreach (var v in vault.Values)
        {
            if (v.Deleted) continue;
            if (SyncDomains.DedupeKey(v) == key)
            {
                match = v;
                break;
            }
        }

        if (match is not null)
        {
            // Takes the incoming password and keeps the existing title unless it is empty. Domain
            // and package lists are unioned with existing entries first and capped at 50.
            var merged = match with
            {
                Password = incoming.Password,
                Title = match.Title.Length > 0 ? match.Title : incoming.Title,
                Domains = match.Domains.Concat(incoming.Domains).Distinct().Take(50).ToList(),
                Packages = match.Packages.Concat(incoming.Packages).Distinct().Take(50).ToList()
            };
            // When nothing changed, the stored item is returned unstamped with Duplicate false.
            if (merged.Password == match.Password &&
                merged.Domains.SequenceEqual(match.Domains) &&
                merged.Packages.SequenceEqual(match.Packages))
                return (match, false);
            var stamped = SyncMerge.LocalEdit(match, merged, selfDev, clock);
            vault[stamped.Id] = stamped;
            return (stamped, true);
        }

        var created = SyncMerge.LocalEdit(null, incoming, selfDev, clock);
        vault[created.Id] = created;
        return (created, false);
    }

    /// <summary>
    /// Null becomes empty, and longer text is cut to its first max characters.
    /// </summary>
    private static string Clip(string? s, int max) =>
        s is null ? "" : s.Length <= max ? s : s[..max];
}
