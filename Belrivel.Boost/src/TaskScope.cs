namespace Belrivel.Boost;

/// <summary>
/// Decides whether a scheduled task may be stopped, started or turned off at all.
/// </summary>
/// <remarks>
/// This is the one piece of Boost with any real blast radius, so it is kept free of COM and of the
/// task folder entirely: it is told a task's identity and answers yes or no. Tests call in directly,
/// so no test ever has to reach into the machine's real task scheduler.
/// </remarks>
internal static class TaskScope
{
    /// <summary>
    /// No control characters, no traversal, and it has to be rooted, because a task's <i>name</i> on its
    /// own is not unique - two tasks may have it - and is also relative to wherever it was looked up.
    /// </summary>
    public static bool IsWellFormed(string tn) =>
        tn is { Length: >= 2 and < 1024 } &&
        tn[0] == '\\' &&
        !tn.EndsWith('\\') &&
        !tn.Contains('/') &&
        !tn.Contains("\\\\") &&
        !tn.Contains("..") &&
        !tn.Contains('"') &&
        !tn.Any(char.IsControl);

    /// <summary>
    /// A task belongs to Microsoft if it lives under \Microsoft\ or says something we take as Microsoft
    /// telling us so. Disabling or stopping one of these is not impossible, it's just never sensible in
    /// a tunable that is supposed to be safe, so it is refused rather than warned about.
    /// </summary>
    public static bool IsMicrosoft(string taskPath, string author, string uri)
    {
        // Accepts paths with or without the leading backslash, since a URI may omit it.
        static bool UnderMs(string p) =>
            p is not null &&
            (p.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) ||
             p.StartsWith(@"Microsoft\", StringComparison.OrdinalIgnoreCase));

        // Ours are named by the same rule as any third party's: a prefix is a name anyone may choose, so
        // it gets nothing it did not earn. Naming a task "Belrivel" does not make it ours to protect.
        if (UnderMs(taskPath) || UnderMs(uri)) return true;

        foreach (string a in new[] { author, uri })
        {
            // Blank fields say nothing either way, so they are skipped.
            if (string.IsNullOrWhiteSpace(a)) continue;

            string t = a.Trim();

            // A task defined from the system's own resources names itself as "$(@%SystemRoot%\...,-N)".
            if (t.StartsWith("$(@", StringComparison.Ordinal)) return true;

            // Matching the start catches authors such as "Microsoft Corporation" or
            // "Microsoft\...", case ignored.
            if (t.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) return true;
            if (t.Contains("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// The one question the caller has to pass: well formed, not Microsoft's, and listed.
    /// </summary>
    public static bool IsAllowed(string tn, string author, string uri, IEnumerable<string> listed) =>
        IsWellFormed(tn) && !IsMicrosoft(tn, author, uri) && listed.Contains(tn, StringComparer.OrdinalIgnoreCase);
}
