using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>One line of a health report. A finding the user can fix carries its own fix.</summary>
internal sealed class HealthItem
{
    public string Title { get; init; } = "";
    public string Detail { get; set; } = "";
    /// <summary>Label on the button that carries this item's fix.</summary>
    public string? ActionLabel { get; set; }
    /// <summary>A line shown before the fix runs. Null means it runs on the button alone.</summary>
    public string? Confirm { get; init; }
    /// <summary>The fix itself, returning whether it worked and a line describing the result.</summary>
    public Func<Task<(bool Ok, string Detail)>>? Action { get; set; }
    /// <summary>
    /// Set once the item's fix has run.
    /// </summary>
    public bool Done { get; set; }
}

/// <summary>One check, what it found and how it ended.</summary>
internal sealed class HealthGroup
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; set; } = "";
    public Severity Severity { get; set; }
    public List<HealthItem> Items { get; } = [];
    /// <summary>Button that runs everything this group can fix. Null when there is nothing to run.</summary>
    public string? ProceedLabel { get; set; }
    public string? ProceedConfirm { get; set; }
    /// <summary>
    /// Receives progress text and a cancellation token while it runs.
    /// </summary>
    public Func<IProgress<string>, CancellationToken, Task>? Proceed { get; set; }
}

internal sealed class HealthReport
{
    /// <summary>
    /// Local time, taken when the report object is created.
    /// </summary>
    public DateTime At { get; init; } = DateTime.Now;
    public bool Cancelled { get; set; }
    public List<HealthGroup> Groups { get; } = [];
    /// <summary>
    /// Counts groups whose severity is Attention or higher. This relies on Severity values being
    /// ordered by how serious they are.
    /// </summary>
    public int Issues => Groups.Count(g => g.Severity >= Severity.Attention);
}
