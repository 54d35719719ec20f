using Belrivel.Core;

namespace Belrivel.Boost;

// One start-page finding for a browser, with where it was read and the verdict on it.
internal sealed record StartPageEntry(string BrowserKey, string BrowserName,
    string Where,
    StartPageKind Kind, string Url,
    StartPageSource Source,
    Severity Severity, string Verdict);

// A browser that can be checked: its user-data folder, executable, reset URL and policy key.
internal sealed record BrowserTarget(
    string Key, string Name, string? UserData, string? Exe, string? ResetUrl,
    string? PolicyKey, bool Firefox);
