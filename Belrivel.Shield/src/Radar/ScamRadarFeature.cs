using System.Windows;
using Belrivel.Core;

namespace Belrivel.Shield.Radar;

/// <summary>
/// The Scam Radar as an AppHost feature. It is not a protection control,
/// so it contributes no protection sources. Its two surfaces: the radar
/// inbox, and one optional tray notice when a high-severity scam first
/// circulates near the user.
/// </summary>
public sealed class ScamRadarFeature : IFeature
{
    public string Id => "radar";
    public string Title => "Scam Radar";
    public string Glyph => "\uE7BA"; // a plain warning sign
    public int Order => 40;

    public FrameworkElement CreatePage() => new ScamRadarPage();

    // No synchronous work runs here: the feed is loaded in the background
    // so a slow network cannot hold up startup.
    public Task StartAsync(CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The first check waits 30 seconds so it stays out of startup.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                while (!ct.IsCancellationRequested)
                {
                    // A failed tick is logged and the loop carries on; only cancellation ends it.
                    try { await ScamRadar.TickAsync(ct); }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex) { Log.Error("radar.tick", ex); }
                    // 12 hours, the same as the feed's cache age.
                    await Task.Delay(ScamRadar.MaxAge, ct);
                }
            }
            catch (OperationCanceledException) { }
        }, ct);
        return Task.CompletedTask;
    }

    public IReadOnlyList<IProtectionSource> ProtectionSources { get; } = Array.Empty<IProtectionSource>();
}
