/*
 * Holds one installed application's listing data and derives two things from it: whether the app
 * may be offered for removal, and a one-line summary. Every property is set once at initialisation
 * except SizeBytes, which stays settable so the size can be filled in after the entry is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>One installed application, as shown in the uninstall list.</summary>
internal sealed class AppEntry
{
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";
    public DateTime? InstallDate { get; init; }
    public long SizeBytes { get; set; }
    public bool IsStore { get; init; }
    public string UninstallString { get; init; }
    public string QuietUninstallString { get; init; }
    public string ModifyPath { get; init; }
    public string InstallLocation { get; init; }
    public string PackageFullName { get; init; }
    public string PackageFamilyName { get; init; }
    public string RegistryKey { get; init; }

    /// <summary>Security software and this program itself are never offered for removal.</summary>
    public bool IsProtected =>
        Name.Contains("Belrivel", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("Microsoft Defender", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("Windows Security", StringComparison.OrdinalIgnoreCase)
        || (PackageFamilyName?.StartsWith("Microsoft.SecHealthUI", StringComparison.OrdinalIgnoreCase) ?? false)
        || (PackageFamilyName?.Contains("Belrivel", StringComparison.OrdinalIgnoreCase) ?? false);

    public bool CanUninstall
    {
        get
        {
            // Protection is checked first, so a protected app is refused even when it has a usable
            // uninstall command or package name.
            if (IsProtected) return false;
            if (IsStore) return PackageFullName != null;
            // A desktop entry qualifies with either an uninstall command or a modify path, so an
            // entry that has only a modify path still counts as removable.
            return !string.IsNullOrWhiteSpace(UninstallString) || !string.IsNullOrWhiteSpace(ModifyPath);
        }
    }

    public string Meta
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Publisher)) parts.Add(Publisher);
            if (!string.IsNullOrWhiteSpace(Version)) parts.Add(Version);
            // Uses the invariant culture, so the month abbreviation doesn't change with the user's
            // locale, and the day has no leading zero.
            if (InstallDate is DateTime installed)
                parts.Add("installed " + installed.ToString("d MMM yyyy", CultureInfo.InvariantCulture));
            if (SizeBytes > 0) parts.Add(Fmt.Bytes(SizeBytes));
            // Blank or absent parts are dropped rather than left as empty slots. For example, only
            // a version "1.0" gives "1.0", and nothing set gives "".
            return string.Join(" · ", parts);
        }
    }
}
