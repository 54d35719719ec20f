using Belrivel.Core.Theme;

namespace Belrivel.Shield;

/// A list row for a blocked site (or, when Allowed, an entry you allowed).
public sealed class BlockedRow
{
    public BlockedRow(string domain, string kind, bool allowed)
    {
        Domain = domain;
        Kind = kind;
        Allowed = allowed;
    }

    public string Domain { get; }
    public string Kind { get; }
    public bool Allowed { get; }

    /// <summary>
    /// Allowed rows keep their threat label and add a note, so the user sees what kind of site was
    /// let through.
    /// </summary>
    public string KindLabel => Allowed ? ThreatFeed.Label(Kind) + " · allowed by you" : ThreatFeed.Label(Kind);
    public string ActionLabel => Allowed ? "Block again" : "Allow";
}
