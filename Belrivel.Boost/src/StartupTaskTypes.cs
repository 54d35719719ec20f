/*
 * Describes Windows startup entries: auto-start services and logon scheduled tasks, each with
 * publisher, command and Microsoft flags. TaskList pairs the tasks found with a count of folders
 * that were denied. A task's CanToggle relies on path checks in StartupTasks and TaskScope.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Win32;

namespace Belrivel.Boost;

// One service that starts automatically with Windows.
internal sealed class AutoService
{
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Company { get; init; } = "";
    public string Binary { get; init; } = "";
    public bool Delayed { get; init; }
    public bool Running { get; init; }
    public bool IsMicrosoft { get; init; }
}

// One scheduled task that can start an app when you sign in.
internal sealed class LogonTask
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Defaults to "\\", the root task folder.
    /// </summary>
    public string Folder { get; init; } = "\\";
    public string Author { get; init; } = "";
    public string Command { get; init; } = "";
    public string When { get; init; } = "";
    public bool AllUsers { get; init; }
    /// <summary>
    /// The only property with a public setter, so it can change after the task is built.
    /// </summary>
    public bool Enabled { get; set; }
    public bool IsMicrosoft { get; init; }

    public string RawAuthor { get; init; } = "";
    public string Uri { get; init; } = "";

    /// <summary>
    /// True only when the task is not Microsoft's and its Path passes both the StartupTasks and
    /// TaskScope checks.
    /// </summary>
    public bool CanToggle => !IsMicrosoft && StartupTasks.IsValidTaskPath(Path) && TaskScope.IsWellFormed(Path);
}

internal sealed record TaskList(IReadOnlyList<LogonTask> Tasks, int FoldersDenied)
{
}
