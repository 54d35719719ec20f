namespace Belrivel.Core;

/// <summary>Cross-view broadcast of the latest protection check, so every view shows the same
/// score and items.</summary>
public static class ProtectionHub
{
    /// <summary>Raised when something asks for a fresh check, for example a finished repair.</summary>
    public static event EventHandler? RefreshRequested;

    /// <summary>Raised every time a new result is published.</summary>
    public static event EventHandler? Updated;

    /// <summary>Last full check.</summary>
    public static IReadOnlyList<ProtectionItem> Items { get; private set; } = [];

    /// <summary>
    /// Holds 0 and CheckedAt holds null until the first Publish.
    /// </summary>
    public static int Score { get; private set; }

    public static DateTime? CheckedAt { get; private set; }

    /// <summary>
    /// Raised with a null sender on the caller's thread; listeners run the check themselves.
    /// </summary>
    public static void RequestRefresh() => RefreshRequested?.Invoke(null, EventArgs.Empty);

    public static void Publish(IReadOnlyList<ProtectionItem> items)
    {
        // Items and Score are set before Updated fires, so handlers read one consistent result.
        // CheckedAt is local time.
        Items = items;
        Score = ProtectionScore.Compute(items);
        CheckedAt = DateTime.Now;
        Updated?.Invoke(null, EventArgs.Empty);
    }
}
