/*
 * Describes one Scam Radar alert and decides which regions it reaches. The region codes "IN"
 * (nationwide) and "WW" (worldwide) are matched case-insensitively. RadarFeed wraps a list of
 * alerts with a version number and an update string.
 */
namespace Belrivel.Shield.Radar;

/// <summary>
/// One alert in Scam Radar.
/// </summary>
public sealed record RadarAlert(
    string        Id,
    string        Since,
    DateTime      SinceDate,
    IReadOnlyList<string> Regions,
    string        Title,
    string        Summary,
    string        HowItWorks,
    IReadOnlyList<string> RedFlags,
    IReadOnlyList<string> WhatToDo,
    string        Severity,
    string        Channel,
    string        Source)
{
    /// <summary>"IN" means nationwide; everything else is a place.</summary>
    public bool Nationwide =>
        Regions.Any(r => r.Equals("IN", StringComparison.OrdinalIgnoreCase));

    /// <summary>"WW" means worldwide, which also reaches everyone.</summary>
    public bool Worldwide =>
        Regions.Any(r => r.Equals("WW", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matching is exact and case-sensitive, so "High" or any unknown value ranks 2 along with
    /// "low". A smaller number means a more severe alert.
    /// </summary>
    public int SeverityRank => Severity switch { "high" => 0, "medium" => 1, _ => 2 };

    /// <summary>
    /// A worldwide alert applies to every region, and a "WW" viewer gets only worldwide alerts. An
    /// "IN" viewer gets every alert. For an alert with Regions ["MH"]: "KA" gives false, "mh" gives
    /// true, "IN" gives true and "WW" gives false.
    /// </summary>
    public bool AppliesTo(string region) =>
        Worldwide || (!region.Equals("WW", StringComparison.OrdinalIgnoreCase)
                      && (Nationwide || region.Equals("IN", StringComparison.OrdinalIgnoreCase)
                          || Regions.Any(r => r.Equals(region, StringComparison.OrdinalIgnoreCase))));
}

public sealed record RadarFeed(int Version, string Updated, IReadOnlyList<RadarAlert> Alerts);
