using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>The default-browser watch on the Protection screen: which browser opens links, and a warning when it changed without you.</summary>
internal sealed class DefaultBrowserProtectionSource : IProtectionSource
{
    public string Name => "Default browser";

    public Task<IReadOnlyList<ProtectionItem>> CheckAsync(CancellationToken ct) => Task.Run<IReadOnlyList<ProtectionItem>>(() =>
    {
        var now = DefaultBrowser.Current();
        // Nothing to report until Windows names a browser for links.
        if (now.ProgId.Length == 0) return [];
        if (!DefaultBrowser.ChangedWithoutUser)
            return [new ProtectionItem("boost.browser", "Default browser",
                now.Name + " opens your links. Belrivel tells you if an app changes it.", Severity.Good, 5)];
        return [new ProtectionItem("boost.browser", "Your default browser changed",
            $"It is now {now.Name} (was {DefaultBrowser.Baseline?.Name ?? "another browser"}).", Severity.Warn, 10)
        {
            FixLabel = "Review",
            Fix = _ => { Navigator.Go("apps"); return Task.FromResult(false); },
            Advice = "If you didn't change it, open Default apps in Windows Settings and choose your browser again. If you did, press Keep this browser.",
        }];
    }, ct);
}
