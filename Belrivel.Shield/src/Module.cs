/*
 * Builds the Shield feature list and hooks Shield into shared app services. CreateFeatures runs
 * Wire first, so the analyzer callbacks, the journal handler and the premium-pause watcher exist
 * before the four features are returned. RegisterElevated maps elevated action and undo names to
 * their handlers.
 */
using Belrivel.Core;
using Belrivel.Shield.Checker;
using Belrivel.Shield.Radar;
using Belrivel.Shield.SafePay;

namespace Belrivel.Shield;

public static class Module
{
    // Wired once per process - running it again would double the handlers.
    private static int _wired;

    public static IReadOnlyList<IFeature> CreateFeatures()
    {
        Wire();
        // One paywall switch for the threat-feed auto-update.
        Premium.RegisterLiveGuard("Web Shield updates", () => WebShield.Wanted && WebShield.State.Present);
        return [ new WebShieldFeature(), new SafePayFeature(), new ScamRadarFeature(), new ScamCheckerFeature() ];
    }

    /// <summary>Registers the elevated actions and their undo handlers.</summary>
    public static void RegisterElevated()
    {
        Elevation.Register("shield.hosts", HostsEditor.HandleElevated);
        Elevation.Register("shield.dns",   SafeDns.HandleElevated);
        Elevation.RegisterUndo("shield.hosts_undo", HostsEditor.HandleUndo);
        Elevation.RegisterUndo("shield.dns_undo",   SafeDns.HandleUndo);
        Elevation.RegisterUndo("shield.uninstall_undo", WebShield.HandleUninstallUndo);
    }
    public static void Wire()
    {
        // Exchange sets the flag and returns its old value atomically, so only the first caller
        // gets past this line.
        if (Interlocked.Exchange(ref _wired, 1) == 1) return;
        ScamAnalyzer.ThreatLookup = host => ThreatFeed.Current?.Lookup(host);
        ScamAnalyzer.IsIndia      = () => Region.IsIndia;
        ScamAnalyzer.Country      = () => Region.IsIndia ? "in" : Region.CountryCode;
        SystemChanges.Changed += WebShield.OnJournalChanged;
        bool wasPaused = Premium.IsPaused;
        // wasPaused lives in the closure and is updated on each change, so only a switch from not
        // paused to paused starts the removal, and that task is not awaited.
        Premium.Changed += (_, _) =>
        {
            bool p = Premium.IsPaused;
            if (p && !wasPaused) _ = WebShield.RemoveBlockIfPremiumLapsedAsync();
            wasPaused = p;
        };
    }
}
