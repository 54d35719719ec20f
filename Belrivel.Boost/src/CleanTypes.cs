using System.Collections.Generic;

namespace Belrivel.Boost;

/// <summary>One cleanable item category.</summary>
/// <param name="NeedsAdmin">True when cleaning this category requires administrator rights.</param>
/// <param name="LaunchOnly">True when the category is only previewed and not cleaned directly.</param>
internal sealed record CleanCategory(
    string Id,
    string Title,
    string Description,
    bool NeedsAdmin,
    bool DefaultOn,
    bool LaunchOnly);

/// <summary>
/// Estimate for one category: approximate bytes and files, whether it can be cleaned, and an optional note.
/// </summary>
internal sealed class CleanEstimate
{
    /// <summary>
    /// Id defaults to an empty string so an estimate built without one is never null.
    /// </summary>
    public string Id { get; init; } = "";
    /// <summary>
    /// Bytes and Files start at zero and stay settable, so an estimate can be filled in after it is
    /// created.
    /// </summary>
    public long Bytes { get; set; }
    public int Files { get; set; }
    /// <summary>False when the category cannot be cleaned; Note then says why.</summary>
    public bool Available { get; set; } = true;
    /// <summary>
    /// Note stays null unless something sets it; Available is true by default, so a missing note is
    /// the usual case.
    /// </summary>
    public string? Note { get; set; }
}

/// <summary>Outcome of a clean run: what was actually freed, plus which paths were skipped and why.</summary>
/// <param name="FreedBytes">Total size of the deleted files.</param>
/// <param name="Notes">Per-path skip reasons and other messages.</param>
/// <param name="Cancelled">True when the run was cancelled.</param>
/// <param name="ElevationDeclined">True when administrator rights were needed and the user declined.</param>
internal sealed record CleanResult(
    long FreedBytes,
    int FilesDeleted,
    int FilesSkipped,
    IReadOnlyList<string> Notes,
    bool Cancelled,
    bool ElevationDeclined);
