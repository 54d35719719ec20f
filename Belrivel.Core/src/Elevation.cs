using System.Diagnostics;
using System.Text;

namespace Belrivel.Core;

/// <summary>
/// Runs tasks that need Administrator rights.
///
/// Elevated work never happens in the interactive process. The interactive process relaunches its own executable
/// with the verb "runas", which shows the system prompt. If the user approves, the elevated copy is started as
/// "--elevated &lt;taskId&gt; &lt;args...&gt;", runs the registered task and reports the outcome as its exit code.
/// </summary>
public static class Elevation
{
    /// <summary>Default ceiling on waiting for a whole elevated task.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(20);

    /// <summary>Returned by RunAsync when the task overran its timeout. A deliberate stop by the caller is
    /// reported as a separate reason, not this.</summary>
    public const int TimedOut = -2;
    /// <summary>Returned when the caller's cancellation token stopped the wait.</summary>
    public const int StoppedWaiting = -3;

    // Frozen at startup: a process is either the elevated copy of itself ("--elevated <task> <args...>") or
    // it is not.
    public static bool IsElevatedTask { get; } = DetectElevatedTask();

    private static bool DetectElevatedTask()
    {
        // Any failure reading the command line counts as a normal launch, so startup never stops
        // here.
        try
        {
            var all = Environment.GetCommandLineArgs();
            // Index 0 is the executable path, so "--elevated" sits at index 1 and a task id needs
            // at least three entries.
            return all.Length >= 3 && all[1] == "--elevated";
        }
        catch { return false; }
    }

    /// <summary>Is this process running with Administrator rights?</summary>
    public static bool IsAdmin
    {
        get
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }

    // Runs in the ELEVATED process: task id -> handler.
    static readonly Dictionary<string, Func<string[], int>> Handlers =
        new(StringComparer.OrdinalIgnoreCase)
        { ["core.undo_batch"] = SystemChanges.HandleUndoBatch };

    /// <summary>
    /// Tasks registered through RegisterUndo; IsUndoTask also accepts any id that merely contains
    /// "undo".
    /// </summary>
    static readonly HashSet<string> UndoTasks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Register an elevated task. Ids are prefixed by their module by convention (e.g.
    /// "core.undo_batch").</summary>
    public static void Register(string taskId, Func<string[], int> handler)
    {
        // The batch-undo handler is fixed in the table, so a module cannot replace it.
        if (string.Equals(taskId, "core.undo_batch", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("reserved task id", nameof(taskId));
        // A later registration under the same id, compared without case, replaces the earlier
        // handler.
        Handlers[taskId] = handler;
    }

    /// <summary>Register a task which reverts a change.</summary>
    public static void RegisterUndo(string taskId, Func<string[], int> handler)
    {
        Register(taskId, handler);
        UndoTasks.Add(taskId);
    }

    /// <summary>Whether a registered task reverts a change.</summary>
    public static bool IsUndoTask(string taskId) =>
        Handlers.ContainsKey(taskId) && !string.Equals(taskId, "core.undo_batch", StringComparison.OrdinalIgnoreCase) &&
        (UndoTasks.Contains(taskId) || taskId.Contains("undo", StringComparison.OrdinalIgnoreCase));

    /// <summary>Run a registered task in THIS (elevated) process. 0 = ok, 1 = failed, 2 = unknown task.</summary>
    internal static int Invoke(string taskId, string[] args)
    {
        // Same exit codes as TryDispatch, but the handler is called in this process with no
        // relaunch.
        if (!Handlers.TryGetValue(taskId, out var h)) return 2;
        try { return h(args); }
        catch (Exception ex) { Log.Error("elevated:" + taskId, ex); return 1; }
    }

    /// <summary>If this process was launched as "--elevated &lt;taskId&gt; &lt;args...&gt;", runs the task and
    /// returns its exit code; returns null for a normal launch. A task that throws is logged and returns 1,
    /// an unknown task returns 2.</summary>
    public static int? TryDispatch(string[] args)
    {
        // Unlike IsElevatedTask, these args exclude the executable path, so the flag is at index 0
        // and the task id at index 1.
        if (args.Length < 2 || args[0] != "--elevated") return null;
        if (!Handlers.TryGetValue(args[1], out var h)) return 2; // unknown task
        // The handler only sees the arguments after "--elevated <taskId>".
        try { return h(args.Skip(2).ToArray()); }
        catch (Exception ex) { Log.Error("elevated:" + args[1], ex); return 1; }
    }

    /// <summary>Run a task in an elevated copy of the current process.</summary>
    public static Task<int> RunAsync(string taskId, params string[] args)
        => RunAsync(taskId, DefaultTimeout, args);

    /// <summary>Runs a task in an elevated copy. Returns -1 when the user declines the prompt and 1 when no
    /// process was started.</summary>
    /// <param name="timeout">How long to wait for the elevated copy to exit. Elapse returns -2; the task
    /// itself may still complete a moment later.</param>
    public static Task<int> RunAsync(string taskId, TimeSpan timeout, params string[] args)
        => RunAsync(taskId, timeout, started: null, CancellationToken.None, args);

    /// <param name="started">Fires once the user has APPROVED this task's elevation prompt and an elevated
    /// copy is RUNNING.</param>
    /// <param name="ct">Stop waiting on our side. The elevated copy keeps running and may still complete.</param>
    public static async Task<int> RunAsync(string taskId, TimeSpan timeout, Action? started,
        CancellationToken ct, params string[] args)
    {
        // The elevated copy must be this same executable, since the task table lives in it.
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("no process path");
        // Hidden: runas shows the UAC prompt, but this copy never needs a visible window.
        // The arguments are quoted here by Windows argv rules.
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            Arguments = string.Join(' ', new[] { "--elevated", taskId }.Concat(args).Select(Quote))
        };

        Process? p;
        // Process.Start blocks while the elevation prompt is open, so it runs off the calling
        // thread.
        try { p = await Task.Run(() => Process.Start(psi)); }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is what Windows reports when the user turns the elevation prompt
            // down.
            return -1; // the user declined the prompt - a cancellation the caller must be able to tell from failure
        }
        // With shell execute, Start may return null even though no error was raised.
        if (p is null) return 1;
        Log.Write("elevation", $"{taskId}: approved, elevated copy running (pid {SafePid(p)})");
        // Approval is over and the elevated copy is running. Isolated - whatever the host does with this hook
        // has nothing to say about the elevated outcome, which is already in motion.
        try { started?.Invoke(); }
        catch (Exception ex) { Log.Error("elevation.started", ex); }
        // Only the local handle is released here; the elevated process itself is never killed.
        using (p)
        {
            // The caller's own cancellation token, linked with a timeout one: either stops the wait, and the
            // timeout source's flag tells which.
            using var timer = new CancellationTokenSource(timeout);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, ct);
            var t0 = DateTime.UtcNow;
            try
            {
                // The exit code is read only after a completed wait; a canceled wait leaves the
                // copy running.
                await p.WaitForExitAsync(cts.Token);
                int rc = p.ExitCode;
                Log.Write("elevation", $"{taskId}: elevated copy ended, code {rc}, {(DateTime.UtcNow - t0).TotalSeconds:0} s");
                return rc;
            }
            catch (OperationCanceledException)
            {
                // If both fire together, the timeout wins and TimedOut is returned.
                if (ct.IsCancellationRequested && !timer.IsCancellationRequested)
                {
                    Log.Write("elevation", $"{taskId}: the user stopped waiting after {(DateTime.UtcNow - t0).TotalSeconds:0} s");
                    return StoppedWaiting;
                }
                Log.Write("elevation", $"{taskId}: no result after {timeout.TotalMinutes:0.#} min - stopped waiting");
                return TimedOut;
            }
            catch (InvalidOperationException ex)
            {
                // Thrown when the handle can no longer be waited on, reported as the same code as
                // a failed start.
                Log.Write("elevation", $"{taskId}: cannot wait for the elevated copy: {ex.Message}");
                return 1;
            }
        }
    }

    /// <summary>
    /// Id can throw once the process has gone; the log line must not fail because of it.
    /// </summary>
    static string SafePid(Process p) { try { return p.Id.ToString(); } catch { return "?"; } }

    // Windows argv rules (CommandLineToArgvW): quote only what needs it; inside quotes each run of backslashes
    // is doubled when followed by a quote or the final quote.
    static string Quote(string a)
    {
        // An empty argument still gets quotes, or it would disappear from the command line.
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in a)
        {
            if (c == '\\') { slashes++; continue; }
            // Example: a\"b becomes "a\\\"b": two slashes for the one before the quote, plus one
            // to escape it.
            if (c == '"') sb.Append('\\', slashes * 2 + 1).Append('"');
            else sb.Append('\\', slashes).Append(c);
            slashes = 0;
        }
        // A trailing run is doubled so the closing quote is not escaped: c:\dir\ with a space
        // turns into "...dir\\".
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }
}
