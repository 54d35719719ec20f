using System.Diagnostics;
using System.Text.Json;
using Belrivel.Core;
using Microsoft.Win32.TaskScheduler;
using Task = System.Threading.Tasks.Task;

namespace Belrivel.Boost;

/// <summary>
/// Scheduled tasks that start a program at sign-in or start-up, and services that start
/// automatically. Only a task from another company can be switched, and only its Enabled flag:
/// nothing is deleted. Services are listed for information only.
/// </summary>
internal static class StartupTasks
{
    public const string SetTask = "boost.task";
    public const string UndoUserTask = "boost.undo.task";
    public const string UndoAdminTask = "boost.undo.task_admin";

    // Apply's answers: 0 done, 1 failed, 2 bad arguments, 5 refused (Windows' or no longer listed),
    // 6 Windows denied this account.
    private const int Denied = 6;

    /// <summary>Characters Windows refuses in a task or task folder name.</summary>
    private static readonly char[] BadNameChars = ['/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// A full task path as Task Scheduler writes it: rooted at "\", each folder and task name in it
    /// non-empty, not "." or "..", and free of the characters Windows refuses in those names.
    /// </summary>
    public static bool IsValidTaskPath(string? path) =>
        path is { Length: > 1 and < 1024 } && path[0] == '\\'
        && path[1..].Split('\\').All(s => s.Length > 0 && s != "." && s != ".." && s.IndexOfAny(BadNameChars) < 0);

    public static Task<TaskList> ListTasksAsync(CancellationToken ct) => Task.Run(() => ListTasks(ct), ct);

    /// <summary>Every task with a sign-in or start-up trigger, in every folder this account can read.</summary>
    internal static TaskList ListTasks(CancellationToken ct)
    {
        var list = new List<LogonTask>();
        int denied = 0;
        var ts = TaskService.Instance;
        // Tasks written for a newer Task Scheduler are still listed, read only.
        ts.AllowReadOnlyTasks = true;
        var folders = new Stack<TaskFolder>();
        folders.Push(ts.RootFolder);
        while (folders.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var folder = folders.Pop();
            try
            {
                foreach (TaskFolder sub in folder.SubFolders) folders.Push(sub);
                foreach (var t in folder.Tasks)
                {
                    try { if (Read(t) is { } task) list.Add(task); }
                    catch (Exception ex) when (ex is not UnauthorizedAccessException)
                    {
                        Log.Write("boost.tasks", t.Path + ": " + ex.Message);
                    }
                }
            }
            catch (UnauthorizedAccessException) { denied++; }
        }
        return new TaskList(list, denied);
    }

    private static LogonTask? Read(Microsoft.Win32.TaskScheduler.Task t)
    {
        var def = t.Definition;
        bool logon = false, boot = false, anyUser = false;
        foreach (Trigger tr in def.Triggers)
        {
            if (tr is LogonTrigger lt) { logon = true; anyUser |= string.IsNullOrEmpty(lt.UserId); }
            else if (tr.TriggerType == TaskTriggerType.Boot) boot = true;
        }
        if (!logon && !boot) return null;

        var exec = def.Actions.OfType<ExecAction>().FirstOrDefault();
        string author = def.RegistrationInfo.Author?.Trim() ?? "";
        string uri = def.RegistrationInfo.URI ?? "";
        return new LogonTask
        {
            Path = t.Path,
            Name = t.Name,
            Folder = t.Folder.Path,
            // A resource reference such as "$(@%SystemRoot%\...)" is not a name to show.
            Author = author.StartsWith("$(", StringComparison.Ordinal) ? "" : author,
            RawAuthor = author,
            Uri = uri,
            Command = exec is null ? "" : (exec.Path + " " + exec.Arguments).Trim(),
            When = logon && boot ? "At sign-in and start-up" : logon ? "At sign-in" : "At start-up",
            AllUsers = boot || anyUser,
            Enabled = t.Enabled,
            IsMicrosoft = TaskScope.IsMicrosoft(t.Path, author, uri),
        };
    }

    /// <summary>Turns a task on or off, asking for administrator approval when this account may not.</summary>
    public static async Task<(bool Ok, string Message)> SetEnabledAsync(LogonTask t, bool enabled)
    {
        if (!t.CanToggle) return (false, "Belrivel doesn't change this task. Use Task Scheduler if you need to.");
        string[] args = [enabled ? "enable" : "disable", t.Path];
        try
        {
            int rc = await Task.Run(() => Apply(args));
            bool admin = rc == Denied;
            if (admin) rc = await Elevation.RunAsync(SetTask, args);
            if (rc != 0)
                return (false, rc switch
                {
                    -1 => "Administrator approval was declined. Nothing changed.",
                    5 => "Belrivel doesn't change this task: it is Windows' or it is no longer listed.",
                    _ => "Windows did not change the task.",
                });
            t.Enabled = enabled;
            Journal.Record(Journal.AreaTasks,
                (enabled ? "Turned on scheduled task " : "Turned off scheduled task ") + t.Name,
                $"Scheduled task {t.Path} {(enabled ? "enabled" : "disabled")} in Task Scheduler. The task and its program were not changed. "
                + $"Undo {(enabled ? "disables" : "enables")} it again.",
                admin ? UndoAdminTask : UndoUserTask,
                [enabled ? "disable" : "enable", t.Path],
                needsAdmin: admin);
            return (true, $"\"{t.Name}\" {(enabled ? "will run" : "won't run")} {t.When.ToLowerInvariant()}.");
        }
        catch (Exception ex)
        {
            Log.Error("boost.tasks.set", ex);
            return (false, "Could not change the task: " + ex.Message);
        }
    }

    /// <summary>
    /// args: enable|disable, full task path. Runs here or in the elevated helper, and checks again
    /// that the task is listed and not Microsoft's before its flag is written.
    /// </summary>
    internal static int Apply(string[] args)
    {
        if (args is not [var verb, var path] || verb is not ("enable" or "disable")
            || !IsValidTaskPath(path) || !TaskScope.IsWellFormed(path))
            return 2;
        try
        {
            var tasks = ListTasks(CancellationToken.None).Tasks;
            var t = tasks.FirstOrDefault(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (t is null || !TaskScope.IsAllowed(path, t.RawAuthor, t.Uri, tasks.Where(x => !x.IsMicrosoft).Select(x => x.Path)))
                return 5;
            using var task = TaskService.Instance.GetTask(t.Path);
            if (task is null) return 5;
            task.Enabled = verb == "enable";
            Log.Write("boost.tasks", $"{path} -> {verb}" + (Elevation.IsElevatedTask ? " (admin)" : ""));
            return task.Enabled == (verb == "enable") ? 0 : 1;
        }
        catch (UnauthorizedAccessException) { return Denied; }
        catch (Exception ex)
        {
            Log.Error("boost.tasks.apply", ex);
            return 1;
        }
    }

    /// <summary>The undo of a change this account could make on its own.</summary>
    internal static void RegisterUndo() =>
        Journal.RegisterUndo(UndoUserTask, args => Task.Run(() => Apply(args) == 0));

    internal static void RegisterElevated()
    {
        Elevation.Register(SetTask, Apply);
        Elevation.RegisterUndo(UndoAdminTask, Apply);
    }

    // ---- services ------------------------------------------------------

    public static Task<IReadOnlyList<AutoService>> ListServicesAsync(CancellationToken ct) => Task.Run<IReadOnlyList<AutoService>>(async () =>
    {
        var (code, output) = await Shell.PowerShellAsync(
            "Get-CimInstance Win32_Service -Filter \"StartMode='Auto'\" " +
            "| Select-Object Name,DisplayName,PathName,State,DelayedAutoStart | ConvertTo-Json -Compress", ct, 60_000);
        output = output.Trim();
        if (code != 0 || output.Length == 0 || (output[0] != '[' && output[0] != '{'))
            throw new InvalidOperationException("Win32_Service: " + output[..Math.Min(200, output.Length)]);
        using var doc = JsonDocument.Parse(output);
        var list = new List<AutoService>();
        // A single service comes back as a bare object rather than an array.
        foreach (var el in doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToArray() : [doc.RootElement])
        {
            ct.ThrowIfCancellationRequested();
            string S(string p) => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            var bin = S("PathName");
            string company = "";
            try { if (StartupManager.ExeFromCommand(bin) is { } exe) company = FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim() ?? ""; }
            catch { }
            list.Add(new AutoService
            {
                Name = S("Name"),
                DisplayName = S("DisplayName") is { Length: > 0 } dn ? dn : S("Name"),
                Company = company,
                Binary = bin,
                Delayed = el.TryGetProperty("DelayedAutoStart", out var d) && d.ValueKind == JsonValueKind.True,
                Running = S("State") == "Running",
                IsMicrosoft = company.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase),
            });
        }
        return list;
    }, ct);
}
