namespace Belrivel.Boost;

// Apps that people keep open for a reason: browsers, and call and meeting apps.
// Matched by process name, with or without ".exe".
internal static class ProtectedApps
{
    // Case-insensitive, so "MSEdge" and "msedge" match the same entry.
    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome",                // Google Chrome
        "msedge",                // Microsoft Edge
        "msedgewebview2",        // Edge WebView2 runtime: Teams, Outlook and many other apps render with it
        "firefox",               // Mozilla Firefox
        "brave",                 // Brave
        "opera", "opera_gx", "opera_crashreporter", "opera_autoupdate", // Opera family
        "vivaldi",               // Vivaldi
        "iexplore",              // Internet Explorer
    };

    private static readonly HashSet<string> CallApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "WhatsApp", "WhatsApp.Root",                                     // WhatsApp Desktop (UWP)
        "ms-teams", "Teams", "msteams",                                  // Microsoft Teams
        "Zoom", "CptHost", "ZoomWebviewHost",                            // Zoom
        "CiscoCollabHost", "webex", "webexmta", "atmgr",
        "CiscoWebExStart",                                               // Webex
        "Skype", "lync",                                                 // Skype, Skype for Business
        "Discord",                                                       // Discord
        "slack",                                                         // Slack
        "Telegram",                                                      // Telegram Desktop
        "Signal",                                                        // Signal Desktop
        "obs64", "obs32", "obs",                                         // OBS Studio
    };

    /// <summary>
    /// Null, empty or whitespace names never match.
    /// </summary>
    public static bool IsBrowser(string? processName) =>
        Normalize(processName) is { } n && Browsers.Contains(n);

    public static bool IsCallApp(string? processName) =>
        Normalize(processName) is { } n && CallApps.Contains(n);

    /// <summary>
    /// One normalization for both sets; equivalent to IsBrowser(name) || IsCallApp(name).
    /// </summary>
    public static bool IsCallOrBrowser(string? processName) =>
        Normalize(processName) is { } n && (Browsers.Contains(n) || CallApps.Contains(n));

    private static string? Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        // Strips one trailing ".exe" in any case, so "Zoom.EXE" and " zoom " both become a key
        // that matches "Zoom". Other extensions are kept, so "Zoom.bat" does not match.
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
