/*
 * Finds programs set to start automatically and turns the doubtful ones into startup findings.
 * RunAsync walks three sources in turn: the values under each RunKeys entry, the files in the user
 * and all-users Startup folders, and non-Microsoft scheduled tasks listed through one PowerShell
 * call. Each item goes through Assess, by way of AssessRunCommand, AssessStartupFile or
 * AssessTaskAction. Assess adds points for script hosts, suspicious arguments, signature problems
 * and user-writable locations, and the total either sets the severity or drops the item. Registry
 * values and Startup-folder files that Task Manager has disabled are counted but not reported.
 * TaskOutOfScopeAsync lists the tasks again so that a caller can check whether a named task is
 * still one the scan would flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Scan.Checks;

/// <summary>
/// Reviews programs that start themselves: the Run and RunOnce registry keys (HKCU and HKLM, including
/// WOW6432Node), the Startup folders, and scheduled tasks outside \Microsoft\. Suspicious items are reported
/// as findings.
///
/// RunOnce values only run once, but they are always shown.
/// </summary>
internal sealed class AutorunCheck : IScanCheck
{
    public string StepText => "Checking startup items and scheduled tasks…";
    public double Weight => 15;

    private const string StartupAdvice =
        "This runs every time Windows starts. If you don't recognise it, tap Disable — Belrivel keeps a copy, so you can put it back with Restore if something stops working.";

    internal static readonly (RegistryKey hive, string path)[] RunKeys =
    {
        (Registry.CurrentUser,  @"Software\Microsoft\Windows\CurrentVersion\Run"),
        (Registry.CurrentUser,  @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
        (Registry.CurrentUser,  @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run"),
        (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
        (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"),
        (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),
        (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"),
        (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run"),
    };

    /// <summary>
    /// True when the pair names one of the RunKeys entries. The hive must match HiveName's text
    /// exactly ("HKLM" or "HKCU"), but the path is compared case-insensitively. So ("HKCU",
    /// "software\microsoft\windows\currentversion\run") matches, but ("hkcu", …) does not.
    /// </summary>
    internal static bool IsKnownRunKey(string hive, string path) => RunKeys.Any(k =>
        HiveName(k.hive) == hive && k.path.Equals(path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any key other than Registry.LocalMachine is reported as "HKCU". Every hive in RunKeys is one
    /// of these two, so the "hive" data on a registry finding is always one of the two strings.
    /// </summary>
    internal static string HiveName(RegistryKey k) => ReferenceEquals(k, Registry.LocalMachine) ? "HKLM" : "HKCU";

    /// <summary>Whether Task Manager has marked the item disabled under StartupApproved (opened read-only, so nothing is created).</summary>
    private static bool DisabledInTaskManager(RegistryKey hive, string runPath, string name)
    {
        try
        {
            // Maps the source to its StartupApproved subkey. The Startup folder maps to
            // "StartupFolder", any WOW6432Node path to "Run32", and any other path ending in \Run
            // (including the Policies\Explorer\Run keys) to "Run". RunOnce paths outside
            // WOW6432Node map to "" and are treated as never disabled.
            string sub = runPath == "StartupFolder" ? "StartupFolder" : runPath.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase) ? "Run32" : runPath.EndsWith("\\Run", StringComparison.OrdinalIgnoreCase) ? "Run" : "";
            if (sub.Length == 0) return false;
            using var k = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + sub);
            // The item counts as disabled when the value is a byte array whose first byte has its
            // low bit set. A missing key or value, a non-binary value or an empty array gives
            // false, and so does any exception, so the item is then assessed normally.
            return k?.GetValue(name) is byte[] b && b.Length > 0 && (b[0] & 0x1) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Extensions that Assess treats as scripts. A direct script earns one point, and a target with
    /// one of these extensions is never sent for a signature check.
    /// </summary>
    private static readonly string[] ScriptExts = { ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".bat", ".cmd", ".ps1" };

    public async Task RunAsync(ScanContext ctx)
    {
        int checkedCount = 0;

        // ---- Run / RunOnce registry values ---------------------------------------------
        foreach (var (hive, path) in RunKeys)
        {
            // Cancellation is checked once per key, not per value, so all of a key's values are
            // handled before the token is honoured.
            ctx.Ct.ThrowIfCancellationRequested();
            try
            {
                using var key = hive.OpenSubKey(path);
                if (key is null) continue;
                foreach (var name in key.GetValueNames())
                {
                    // Only non-empty string values are considered. DoNotExpandEnvironmentNames
                    // keeps text such as %APPDATA% as stored, so the Id hash is taken over the
                    // registry's own text.
                    if (key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string raw || raw.Length == 0) continue;
                    // Counted before the Task Manager and severity filters, so StartupChecked
                    // covers every non-empty value, whether it is reported or not.
                    checkedCount++;
                    if (DisabledInTaskManager(hive, path, name)) continue; // Task Manager already disabled it - no duplicate disable
                    var a = AssessRunCommand(raw);
                    if (a.Severity is null) continue;
                    var hiveName = HiveName(hive);
                    // The Id joins hive, key path and value name with StableHash of the command,
                    // so it depends on the command as well as its location. Path and the
                    // OpenLocation action are set only when the assessed target exists.
                    ctx.Add(new Finding
                    {
                        Id = $"run:{hiveName}\\{path}\\{name}:{PathUtil.StableHash(raw)}",
                        Kind = FindingKind.RunValue,
                        Category = "Startup",
                        Title = a.Severity >= Severity.High ? $"Suspicious startup item \"{name}\""
                              : a.Missing ? $"Startup item \"{name}\" points to a missing file"
                              : $"Startup item \"{name}\" to review",
                        Detail = $"{PathUtil.Short(a.Target.Length > 0 ? a.Target : raw)} · {string.Join(" · ", a.Signals)}" + (hiveName == "HKLM" ? " · for all users" : ""),
                        Path = File.Exists(a.Target) ? a.Target : null,
                        Advice = StartupAdvice + (hiveName == "HKLM" ? " Disabling this one needs admin approval." : ""),
                        Severity = a.Severity.Value,
                        Actions = FindingActions.Disable | FindingActions.Restore | (File.Exists(a.Target) ? FindingActions.OpenLocation : FindingActions.None),
                        Data = { ["hive"] = hiveName, ["key"] = path, ["name"] = name },
                    });
                }
            }
            catch (Exception ex) { Log.Write("scan.autorun", $"{path}: {ex.Message}"); }
        }

        // Progress marks for the phases: the registry runs up to 0.2, the Startup folders up to
        // 0.35, and the task listing up to 0.8.
        ctx.StepProgress(0.2, "Checking Startup folders…");

        // ---- Startup folders (user and all-users) --------------------------------------
        foreach (var (dir, common) in new[] { (PathUtil.Startup, false), (PathUtil.CommonStartup, true) })
        {
            // A null, empty or absent folder path is skipped without a note, and SafeFiles turns
            // an unreadable folder into no files.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
            foreach (var file in SafeFiles(dir))
            {
                var name = Path.GetFileName(file);
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                checkedCount++;
                // Files in the all-users folder are looked up by file name under HKLM's
                // StartupApproved\StartupFolder, and the user's files under HKCU's.
                if (DisabledInTaskManager(common ? Registry.LocalMachine : Registry.CurrentUser, "StartupFolder", name)) continue;
                var a = AssessStartupFile(file);
                // AssessStartupFile returns null for an unreadable shortcut, which is skipped just
                // like an unflagged file.
                if (a is null || a.Severity is null) continue;
                // Unlike registry findings, these always offer OpenLocation and MarkSafe instead
                // of Restore. The Id is built from the lower-cased full path plus PathUtil.HashId
                // of it, not from the file's content.
                ctx.Add(new Finding
                {
                    Id = $"startup:{file.ToLowerInvariant()}:{PathUtil.HashId(file)}",
                    Kind = FindingKind.StartupFile,
                    Category = "Startup",
                    Title = a.Severity >= Severity.High ? $"Suspicious item in the Startup folder: {name}" : $"Startup folder item to review: {name}",
                    Detail = $"{PathUtil.Short(file)}" + (a.Target.Length > 0 && !a.Target.Equals(file, StringComparison.OrdinalIgnoreCase) ? $" → {PathUtil.Short(a.Target)}" : "") + $" · {string.Join(" · ", a.Signals)}",
                    Path = file,
                    Advice = StartupAdvice + (common ? " This folder is for all users, so Disable needs admin approval." : ""),
                    Severity = a.Severity.Value,
                    Actions = FindingActions.Disable | FindingActions.OpenLocation | FindingActions.MarkSafe,
                    Data = { ["path"] = file, ["common"] = common ? "1" : "0" },
                });
            }
        }
        ctx.StepProgress(0.35, "Checking scheduled tasks…");

        // ---- Scheduled tasks that are not from Microsoft -------------------------------
        // Read in one PowerShell call as JSON, so nothing is parsed out of free text.
        var tasks = await ListTasksAsync(ctx.Ct);
        ctx.StepProgress(0.8);
        // A failed listing is noted and replaced by an empty list, so the scan still finishes and
        // StartupChecked is still set.
        if (tasks is null) ctx.Note("Scheduled tasks could not be listed.");
        tasks ??= new List<TaskInfo>();

        foreach (var t in tasks)
        {
            // Disabled tasks are neither counted nor assessed. Each remaining task counts once
            // however many actions it has, but each flagged action gives its own finding.
            if (t.Disabled) continue;
            checkedCount++;
            // The answer changes only the wording, the advice and whether Disable is offered, not
            // whether the task is reported.
            bool isMicrosoft = TaskScope.IsMicrosoft(t.FullName, t.Author, t.Uri);
            foreach (var (exe, args) in t.Actions)
            {
                var a = AssessTaskAction(exe, args);
                if (a.Severity is null) continue;
                ctx.Add(new Finding
                {
                    Id = $"task:{t.TaskPath}{t.TaskName}:{PathUtil.StableHash(exe + " " + args)}",
                    Kind = FindingKind.ScheduledTask,
                    Category = "Startup",
                    Title = a.Severity >= Severity.High ? $"Suspicious scheduled task \"{t.TaskName}\""
                          : a.Missing ? $"Scheduled task \"{t.TaskName}\" points to a missing file"
                          : $"Scheduled task \"{t.TaskName}\" to review",
                    Detail = $"{PathUtil.Short(a.Target.Length > 0 ? a.Target : exe)}{(args.Length > 0 ? " " + Trim(args, 80) : "")} · {string.Join(" · ", a.Signals)}" + (isMicrosoft ? " · says it is from Microsoft" : ""),
                    Path = File.Exists(a.Target) ? a.Target : null,
                    // Microsoft's own tasks are left alone. The Microsoft label on a task is not proof of
                    // anything, and Belrivel is not going to be the piece that turns Windows Update off.
                    Advice = (isMicrosoft
                        ? "Scheduled tasks can start programs at logon or on a timer. This one says it is from Microsoft, so Belrivel doesn't change it. If you don't recognise it, check it in Task Scheduler (taskschd.msc) or run a Microsoft Defender scan."
                        : "Scheduled tasks can start programs at logon or on a timer. If you don't recognise this one, tap Disable (you can Restore it later)."),
                    Severity = a.Severity.Value,
                    Actions = (isMicrosoft ? FindingActions.None : FindingActions.Disable)
                        | FindingActions.Restore
                        | (File.Exists(a.Target) ? FindingActions.OpenLocation : FindingActions.None),
                    Data = { ["taskPath"] = t.TaskPath, ["taskName"] = t.TaskName, ["author"] = t.Author ?? "", ["uri"] = t.Uri ?? "" },
                });
            }
        }
        // Set only when all three phases finish. A cancellation exception thrown earlier leaves it
        // unchanged.
        ctx.Result.StartupChecked = checkedCount;
    }

    // ------------------------------------------------------------------- Assessment

    /// <summary>What makes a startup command worth a look: hidden scripts, .vbs/.js, temp folders, encoded commands.</summary>
    internal sealed class Assessment
    {
        /// <summary>
        /// Points added by Assess or AssessArgsOnly. Signals also holds lines that add no points,
        /// such as the signer or a missing file.
        /// </summary>
        public int Score;
        public bool Missing;
        /// <summary>
        /// Example: an unsigned .exe in Downloads, not a Windows file and judged user-writable,
        /// scores 1 (unsigned) + 1 (user folder) + 1 (Downloads) = 3, which is High. A score of 0
        /// or 1 gives no finding unless the file is missing, in which case it gives Low.
        /// </summary>
        public Severity? Severity => Score switch { >= 4 => Core.Severity.Critical, 3 => Core.Severity.High, 2 => Core.Severity.Medium, _ => Missing ? Core.Severity.Low : null };
        /// <summary>
        /// The file actually judged: the command's program, the file a host runs, or a shortcut's
        /// target. It stays empty for a shortcut that carries only arguments.
        /// </summary>
        public string Target = "";
        public List<string> Signals = new();
    }

    internal static Assessment AssessRunCommand(string cmd)
    {
        var (exe, args) = PathUtil.SplitCommand(cmd);
        return Assess(exe, args);
    }

    internal static Assessment AssessStartupFile(string f)
    {
        // Shortcuts in the Startup folder are the common idiom: read the .lnk and assess what it really runs.
        // A .lnk that can't be read is not assessed at all - no signal, no item.
        if (f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            var r = Shortcut.Read(f);
            if (r is null) return null;
            // A shortcut with a target is judged like a Run command, with the target as the
            // program. One without a target is judged by its arguments alone.
            return r.Value.Target.Length > 0 ? Assess(r.Value.Target, r.Value.Args) : AssessArgsOnly(r.Value.Args);
        }
        // directFile stops a file placed straight in the folder from being taken as a script host,
        // so a .vbs there earns the script point and gets its own existence and location checks.
        return Assess(f, "", true);
    }

    /// <summary>A .lnk with no target path - the real program is carried in its arguments ("/c …"). Look only for suspicious arguments.</summary>
    internal static Assessment AssessArgsOnly(string args)
    {
        var a = new Assessment();
        // Target stays empty and Missing stays false here, so an args-only shortcut scores either
        // 0 (no finding) or 2 (Medium).
        if (PathUtil.HasSuspiciousArgs(args)) { a.Score += 2; a.Signals.Add("hidden, encoded or download command"); }
        return a;
    }

    internal static Assessment AssessTaskAction(string exeRaw, string args)
    {
        // Execute may or may not be quoted: strip any quotes and wrap it in fresh ones,
        // so SplitCommand takes the whole value as the program path.
        var quoted = "\"" + exeRaw.Trim().Trim('"') + "\"";
        var (exe, _) = PathUtil.SplitCommand(quoted);
        // Only the arguments are expanded here, so a %TEMP% in them is already a real path when
        // HasSuspiciousArgs and HostedTarget see it.
        return Assess(exe, Environment.ExpandEnvironmentVariables(args));
    }

    internal static Assessment Assess(string exe, string args, bool directFile = false)
    {
        var a = new Assessment();
        string target = exe;
        bool hosted = !directFile && PathUtil.IsScriptHost(exe);
        if (hosted)
        {
            a.Score += 1; a.Signals.Add($"runs through {Path.GetFileName(exe)}");
            // The target is the file the host is actually run against ("powershell.exe -File x.ps1", "wscript.exe x.vbs").
            var hostedFile = PathUtil.HostedTarget(args);
            if (hostedFile != null) target = hostedFile;
        }
        else if (ScriptExts.Contains(Path.GetExtension(exe), StringComparer.OrdinalIgnoreCase))
        { a.Score += 1; a.Signals.Add("a script, not a program"); }
        a.Target = target;

        // Suspicious arguments add 2 whether or not the target exists, so a missing file with such
        // arguments is reported at Medium or above rather than Low.
        if (PathUtil.HasSuspiciousArgs(args)) { a.Score += 2; a.Signals.Add("hidden, encoded or download command"); }

        // A missing target ends the assessment here, before any signature or location points are
        // added. Missing then turns a score below 2 into Low.
        if (target.Length == 0 || !File.Exists(target))
        {
            a.Missing = true;
            a.Signals.Add("file is missing");
            return a;
        }
        // Three kinds of target skip the signature check: those with a script extension, a host
        // whose arguments named no file (the target is still the host program), and files that
        // Authenticode.IsWindowsFile accepts.
        if (!ScriptExts.Contains(Path.GetExtension(target), StringComparer.OrdinalIgnoreCase)
            && !(hosted && target.Equals(exe, StringComparison.OrdinalIgnoreCase))
            && !Authenticode.IsWindowsFile(target))
        {
            // Files recognised as Windows' own are not signature-checked here.
            var s = Authenticode.Check(target);
            switch (s.State)
            {
                case SigState.Unsigned: a.Score += 1; a.Signals.Add("not signed"); break;
                // A broken signature adds 3, so with one more point, such as a script host or a
                // user folder, the item reaches Critical.
                case SigState.Tampered: a.Score += 3; a.Signals.Add("signature is broken (file was changed)"); break;
                case SigState.Untrusted: a.Score += 2; a.Signals.Add("signature is not trusted"); break;
                // Signed files add no points; only the signer's name, when known, is shown.
                case SigState.Signed: if (s.Signer != null) a.Signals.Add($"signed by {s.Signer}"); break;
            }
        }
        // One point is added for any user-writable location and a second for Temp or Downloads, so
        // a file in Temp adds 2 in all.
        if (PathUtil.IsUserWritable(target))
        {
            a.Score += 1;
            a.Signals.Add(PathUtil.Under(target, PathUtil.Temp) ? "runs from the Temp folder" : "runs from a user folder");
            if (PathUtil.Under(target, PathUtil.Temp) || PathUtil.Under(target, PathUtil.Downloads)) a.Score += 1;
        }
        return a;
    }

    /// <summary>
    /// Keeps long task arguments short in Detail: 120 characters become the first 80 plus "…".
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    private static IEnumerable<string> SafeFiles(string dir)
    {
        // ToList forces the enumeration inside the try, so errors raised while reading the folder
        // also end as an empty result instead of escaping the loop.
        try { return Directory.EnumerateFiles(dir).ToList(); } catch { return Array.Empty<string>(); }
    }

    // ------------------------------------------------------------------- Scheduled tasks

    /// <summary>One scheduled task as read from Get-ScheduledTask, with its program actions.</summary>
    internal sealed record TaskInfo(string TaskPath, string TaskName, string Author, string Uri, bool Disabled,
        List<(string exe, string args)> Actions) { public string FullName => TaskPath + TaskName; }

    /// <summary>
    /// The PowerShell text builds one object per task outside \Microsoft\, with short keys P, N,
    /// Au, U, S and A, and each action's Execute and Arguments as E and R. Only actions that have
    /// an Execute value are kept. Returns null when the listing failed.
    /// </summary>
    internal static async Task<List<TaskInfo>> ListTasksAsync(CancellationToken ct)
    {
        // Empty output with exit code 0 means there are no tasks; any other output that isn't JSON counts as a failure.
        const string ps = "$ErrorActionPreference='SilentlyContinue';@(Get-ScheduledTask | ? { $_.TaskPath -notlike '\\Microsoft\\*' } | % {[pscustomobject]@{P=$_.TaskPath;N=$_.TaskName;Au=[string]$_.Author;U=[string]$_.URI;S=[string]$_.State;A=@($_.Actions | ? { $_.Execute } | % { [pscustomobject]@{E=$_.Execute;R=$_.Arguments} })} }) | ConvertTo-Json -Depth 4 -Compress";
        var (code, output) = await Shell.PowerShellAsync(ps, ct, 60_000);
        output = output.Trim();
        if (!output.StartsWith("[") && !output.StartsWith("{")) return code == 0 && output.Length == 0 ? new List<TaskInfo>() : null;
        var list = new List<TaskInfo>();
        using var doc = JsonDocument.Parse(output);
        // ConvertTo-Json prints a single task as a bare object rather than an array, so both
        // shapes are turned into one list.
        var roots = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new() { doc.RootElement };
        foreach (var e in roots)
        {
            var actions = new List<(string, string)>();
            if (e.TryGetProperty("A", out var acts) && acts.ValueKind == JsonValueKind.Array)
                foreach (var act in acts.EnumerateArray()) actions.Add((ReadString(act, "E") ?? "", ReadString(act, "R") ?? ""));
            // Tasks without any action that has an Execute value are dropped, so they are neither
            // counted nor assessed.
            if (actions.Count == 0) continue;
            // A missing path defaults to the root "\", while author and URI stay null when absent.
            // A task counts as disabled only when its State text equals "Disabled", in any letter
            // case.
            list.Add(new TaskInfo(ReadString(e, "P") ?? @"\", ReadString(e, "N") ?? "", ReadString(e, "Au"), ReadString(e, "U"), string.Equals(ReadString(e, "S"), "Disabled", StringComparison.OrdinalIgnoreCase), actions));
        }
        return list;
    }

    /// <summary>Returns why a task may not be acted on, or null when the scan flags it and it is allowed.</summary>
    internal static async Task<string> TaskOutOfScopeAsync(string tn, CancellationToken ct)
    {
        // The checks run in order: name syntax, a fresh task list, an exact case-insensitive match
        // on path plus name, then the Microsoft test before the allowed test.
        if (!TaskScope.IsWellFormed(tn)) return "not a valid task name";
        var tasks = await ListTasksAsync(ct);
        if (tasks is null) return "the task list could not be read";
        var t = tasks.FirstOrDefault(x => x.FullName.Equals(tn, StringComparison.OrdinalIgnoreCase));
        if (t is null) return "the task is not in the list";
        // The flagged list holds this task's name only when one of its actions would produce a
        // finding now, under the same AssessTaskAction the scan uses. A task whose file has
        // changed since the scan can therefore drop out of scope.
        var flagged = t.Actions.Any(x => AssessTaskAction(x.exe, x.args).Severity != null) ? new[] { t.FullName } : Array.Empty<string>();
        // Microsoft's tasks are refused even when flagged, just as the scan offers no Disable for
        // them.
        if (TaskScope.IsMicrosoft(tn, t.Author, t.Uri)) return "the task is Microsoft's";
        return TaskScope.IsAllowed(tn, t.Author, t.Uri, flagged) ? null : "the scan does not flag this task";
    }

    /// <summary>
    /// Returns null for an absent property or any non-string value, JSON null included. Callers
    /// either replace that null with a default or keep it.
    /// </summary>
    internal static string ReadString(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
