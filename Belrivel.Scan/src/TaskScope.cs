namespace Belrivel.Scan;

// Shared "is this scheduled task a legitimate Microsoft-owned one?" logic, so every caller
// applies the same rules when deciding which scheduled tasks may be acted on.

static class TaskScope
{
    /// <summary>Only plain, well-formed Task Scheduler paths are acted on — never overly long
    /// paths, forward slashes, doubled backslashes, traversal (".."), quotes or control characters.</summary>
    public static bool IsWellFormed(string? tn)
        => tn is { Length: >= 2 and < 1024 } and ['\\', ..]
           && tn![^1] != '\\'
           && !tn.Contains('/') && !tn.Contains(@"\\") && !tn.Contains("..") && !tn.Contains('"')
           && !tn.Any(char.IsControl);

    /// <summary>True when the task lives under \Microsoft\ or declares Microsoft as its author /
    /// URI, or uses a resource string there.</summary>
    public static bool IsMicrosoft(string? taskPath, string? author, string? uri)
    {
        static bool UnderMs(string?p) => p is not null
            && (p.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) || p.StartsWith(@"Microsoft\", StringComparison.OrdinalIgnoreCase));
        if (UnderMs(taskPath) || UnderMs(uri)) return true;
        foreach (var v in (string?[])[author, uri])
        {
            if (string.IsNullOrWhiteSpace(v)) continue;
            var t = v.Trim();
            // Text starting "$(@" is a resource reference and is treated as Microsoft's.
            if (t.StartsWith("$(@", StringComparison.Ordinal)) return true; // resource string => Microsoft's task
            if (t.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) return true;
            if (t.Contains("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>True only for a well-formed non-Microsoft task the user explicitly allowed.</summary>
    public static bool IsAllowed(string? tn, string? author, string? uri, IEnumerable<string> listed)
        => IsWellFormed(tn) && !IsMicrosoft(tn, author, uri)
           && listed.Contains(tn!, StringComparer.OrdinalIgnoreCase);
}
