using System.Windows;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.Shield.SafePay;

/// <summary>Safe Pay: one-click paths to the bank, UPI, card and tax sites people use most,
/// each opened in a sealed browser window with protections on.</summary>
public sealed class SafePayFeature : IFeature
{
    public string Id => "safepay";
    public string Title => "Safe Pay";
    public string Glyph => "\uE825";
    public int Order => 35;

    public FrameworkElement CreatePage() => new SafePayPage();

    public Task StartAsync(CancellationToken ct)
    {
        // Clear session folders stranded by a crash; recent and open sessions are left alone.
        _ = Task.Run(SafePaySession.CleanLeftovers, ct);
        return Task.CompletedTask;
    }

    /// <param name="site">The verified record behind the tile, or null for a site the
    /// user added.</param>
    internal static void Open(SafeSite? site, string url)
    {
        try
        {
            new SafeBrowserWindow(site, url).Show();
            // Only the category, or "custom" for user-added sites, is recorded, never the URL.
            Analytics.Event("safepay_open", new Dictionary<string, object> { ["cat"] = site?.Category ?? "custom" });
        }
        catch (Exception ex)
        {
            // Any failure creating or showing the window is reported instead of being thrown into
            // the tile's click handler.
            Log.Error("safepay.open", ex);
            BelrivelDialog.Show(null, "Safe Pay could not open. The details were saved to the log.", "Safe Pay",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public IReadOnlyList<IProtectionSource> ProtectionSources { get; } = Array.Empty<IProtectionSource>();
}
