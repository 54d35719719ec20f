using System;

namespace Belrivel.Core;

/// <summary>
/// One reversible change Belrivel made to this machine.
/// </summary>
/// <param name="Id">Stable identifier for this record.</param>
/// <param name="Area">Tuning area the change belongs to.</param>
/// <param name="Title">
/// Short plain-language headline, e.g. “Clicking folders stopped opening a
/// window per click.”
/// </param>
/// <param name="Detail">One plain sentence on what changed.</param>
/// <param name="WhenUtc">When the change was made.</param>
/// <param name="UndoTaskId">Id of the task that rolls the change back, or null when there is none.</param>
/// <param name="UndoArgs">
/// Argument list for that task, carried as a list rather than one string so
/// each value stays a discrete token.
/// </param>
/// <param name="NeedsAdmin">True when the undo task requires an elevated process to complete.</param>
/// <param name="Undone">True once the roll-back ran.</param>
public sealed record SystemChange(
    string Id,
    string Area,
    string Title,
    string Detail,
    DateTime WhenUtc,
    string? UndoTaskId,
    string[]? UndoArgs,
    bool NeedsAdmin,
    bool Undone);
