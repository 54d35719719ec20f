using System.Globalization;
using Belrivel.Core;

namespace Belrivel.Shield;

/// <summary>
/// Where the user appears to be, and whether India-specific lists apply.
/// The "radar.region" setting overrides the detected region.
/// </summary>
internal static class Region
{
    /// <summary>
    /// Lower-case ISO country code ("in", "us", ...), taken from the current region.
    /// The India time zone also counts as India.
    /// </summary>
    public static string CountryCode
    {
        get
        {
            try
            {
                var byRegion = RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLowerInvariant();
                // The India time zone takes precedence: a non-"in" region with that zone still
                // yields "in".
                if (byRegion == "in" || IndiaTimeZone) return "in";
                return byRegion;
            }
            catch { return IndiaTimeZone ? "in" : ""; }
        }
    }

    private static bool IndiaTimeZone
    {
        get
        {
            try { return TimeZoneInfo.Local.Id == "India Standard Time"; }
            catch { return false; }
        }
    }

    public static bool IsIndia
    {
        get
        {
            var forced = Settings.Get<string>("radar.region", (string?)null);
            // Any override other than "WW" (case-insensitive) means India, whatever country code
            // it names.
            if (forced != null) return !forced.Equals("WW", StringComparison.OrdinalIgnoreCase);
            var cc = CountryCode;
            // An empty code, meaning detection failed with no India time zone, is treated as
            // India.
            return cc == "in" || cc == "";
        }
    }
}
