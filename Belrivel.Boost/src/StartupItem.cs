namespace Belrivel.Boost;

/// <summary>A per-user startup entry: a program that launches when Windows starts.</summary>
internal sealed class StartupItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    /// <summary>"Startup folder" or "Run registry key".</summary>
    public string Location { get; init; } = "";
    /// <summary>"High" / "Medium" / "Low" / "Not measured".</summary>
    public string Impact { get; init; } = "Not measured";
    /// <summary>
    /// Null when no executable path is available for this entry.
    /// </summary>
    public string? ExePath { get; init; }
    public bool Enabled { get; set; }
    /// <summary>True when the entry lives in the all-users scope: toggling it needs admin.</summary>
    public bool NeedsAdmin { get; init; }
    /// <summary>Restore context for a mutation recorded against this entry (blank means folder).</summary>
    public string Scope { get; init; } = "";
    /// <summary>Registry value name, when this entry is a Run key.</summary>
    public string ValueName { get; init; } = "";
    /// <summary>
    /// Size of the executable file in bytes.
    /// </summary>
    public long FileBytes { get; init; }
    public string Publisher { get; init; } = "";
    /// <summary>Blank-command entries cannot be toggled without losing their launch command.</summary>
    public bool CanToggle { get; init; } = true;
}
