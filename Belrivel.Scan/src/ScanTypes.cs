using System.Text.Json.Serialization;
using Belrivel.Core;

namespace Belrivel.Scan;

// Everything the scan produces.

public sealed class Finding
{
    public string Id { get; set; } = "";
    public FindingKind Kind { get; set; }
    public string Category { get; set; } = "";
    public Severity Severity { get; set; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Advice { get; set; } = "";
    public string? Path { get; set; }
    public FindingActions Actions { get; set; }
    public Dictionary<string, string> Data { get; set; } = new();

    /// <summary>
    /// High and anything above count as threats; Medium and lower are only for review.
    /// </summary>
    public bool IsThreat => Severity >= Severity.High;
}

public sealed class ScanResult
{
    public DateTime StartedAt { get; set; }
    public long DurationMs { get; set; }
    public bool Daily { get; set; }
    public bool DefenderScanRan { get; set; }
    public bool Cancelled { get; set; }
    public int FilesChecked { get; set; }
    public int StartupChecked { get; set; }
    public int ExtensionsChecked { get; set; }
    public List<Finding> Items { get; set; } = new();
    public List<string> Notes { get; set; } = new();

    /// <summary>
    /// Counts are derived from Items on each read and not serialized, so they always match the
    /// saved list.
    /// </summary>
    [JsonIgnore] public int Critical => Items.Count(i => i.Severity == Severity.Critical);
    [JsonIgnore] public int High => Items.Count(i => i.Severity == Severity.High);
    /// <summary>
    /// Medium and Low share one count; Info and lower go to InfoCount, so the four totals cover
    /// every severity.
    /// </summary>
    [JsonIgnore] public int Review => Items.Count(i => i.Severity is Severity.Medium or Severity.Low);
    [JsonIgnore] public int InfoCount => Items.Count(i => i.Severity <= Severity.Info);
}

public sealed record ScanProgress(int Percent, int? SecondsLeft, string Step);

public sealed class ScanOptions
{
    public bool Daily { get; set; }
    public bool StartDefenderScan { get; set; } = true;
    public bool ReadDefenderHistory { get; set; } = true;
    /// <summary>
    /// The file pass stops at whichever comes first, this time budget or FileLimit.
    /// </summary>
    public TimeSpan FileBudget { get; set; } = TimeSpan.FromSeconds(90);
    public int FileLimit { get; set; } = 50_000;
}

/// <summary>What a finding is about; it decides how Disable, Restore and retention treat it. Saved by name.</summary>
public enum FindingKind
{
    Note,
    Defender,
    RunValue,
    StartupFile,
    File,
    ScheduledTask,
    Proxy,
    Hosts,
    Policy,
    Extension,
}

/// <summary>The buttons a finding's row offers.</summary>
[Flags]
public enum FindingActions
{
    None = 0,
    MarkSafe = 1,
    Disable = 2,
    Restore = 4,
    Delete = 8,
    OpenLocation = 16,
    OpenWindowsSecurity = 32,
    OpenBrowserExtensions = 64,
    OpenAppsFeatures = 128,
    OpenNetworkSettings = 256,
}

/// <summary>Something Belrivel disabled, with what Restore needs to put it back (saved in disabled.json).</summary>
public sealed class DisabledEntry
{
    public string Id { get; set; } = "";
    public FindingKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public DateTime At { get; set; }
    public Dictionary<string, string> Data { get; set; } = new();
}

/// <summary>One step of the scan. ScanEngine runs the checks in turn; each writes into the shared context.</summary>
public interface IScanCheck
{
    /// <summary>Shown under the progress bar while the step runs.</summary>
    string StepText { get; }
    /// <summary>The step's share of the overall percentage, relative to the other steps.</summary>
    double Weight { get; }
    Task RunAsync(ScanContext ctx);
}
