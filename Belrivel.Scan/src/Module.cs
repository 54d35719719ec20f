/*
 * Builds the scan feature for the shell and registers the scan repairs for the elevated process.
 * CreateFeatures registers the daily-scan premium guard and the undo journal before it returns the
 * single ScanFeature, whose StartAsync starts the daily loop in the background.
 */
using Belrivel.Core;

namespace Belrivel.Scan;

/// <summary>Everything the shell needs from the scan domain.</summary>
public static class Module
{
    public static IReadOnlyList<IFeature> CreateFeatures()
    {
        Premium.RegisterLiveGuard("Daily scan", () => ScanService.DailyEnabled);
        // A failed undo registration is logged and swallowed, so the scan feature is still
        // created.
        try { ScanActions.RegisterUndo(); }
        catch (Exception ex) { Log.Error("scan.journal.register", ex); }
        return [new ScanFeature()];
    }

    /// <summary>
    /// Registers the scan's repairs for the elevated side.
    /// </summary>
    public static void RegisterElevated() => ScanActions.Register();
}

public sealed class ScanFeature : IFeature
{
    public string Id => "scan";
    public string Title => "Scan for Threats";
    public string Glyph => "\uE721";
    public int Order => 20;

    /// <summary>
    /// Built once per feature instance, so every read of ProtectionSources returns the same source
    /// object.
    /// </summary>
    private readonly IReadOnlyList<IProtectionSource> _sources = [new ScanProtectionSource()];
    public IReadOnlyList<IProtectionSource> ProtectionSources => _sources;

    public System.Windows.FrameworkElement CreatePage() => new ScanPage();

    public Task StartAsync(CancellationToken ct)
    {
        // The loop runs in the background; StartAsync returns at once, and the token is the only
        // way to stop the loop.
        _ = Task.Run(() => ScanService.DailyLoopAsync(ct), ct);
        return Task.CompletedTask;
    }
}
