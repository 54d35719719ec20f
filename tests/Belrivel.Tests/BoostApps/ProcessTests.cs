/*
 * Tests the process manager. It covers live snapshots that must contain this test process, merging
 * per-process rows into one row per app name, the refusal rules for ending a process, and the
 * end-task paths run against two child processes started by the test. A finally block kills any
 * child still running, so a failed assertion does not leave strays. IoText formatting is checked
 * last.
 */
using System.Diagnostics;
using Belrivel.Boost;

namespace Belrivel.Tests.BoostApps;

public class ProcessTests
{
    [Fact]
    public void Snapshot_lists_this_process_alone_and_grouped_by_name()
    {
        int me = Environment.ProcessId;
        string name = Process.GetCurrentProcess().ProcessName;

        // With perProcess true, each row stands for one PID, and its Pids list holds just that
        // PID.
        var each = ProcessManager.Snapshot(perProcess: true);
        var own = Assert.Single(each, p => p.Pid == me);
        Assert.Equal(name, own.Name);
        Assert.Equal([me], own.Pids);

        var apps = ProcessManager.Snapshot(perProcess: false);
        // Grouped rows are unique by name, ignoring case. Each grouped row carries Pid 0 because
        // it is not a single process, and its Count equals the number of PIDs gathered.
        Assert.Equal(apps.Count, apps.Select(a => a.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        var app = Assert.Single(apps, a => a.Name == name);
        Assert.Equal(0, app.Pid);
        Assert.Contains(me, app.Pids);
        Assert.Equal(app.Pids.Count, app.Count);
    }

    [Fact]
    public void Group_adds_up_the_copies_of_one_app()
    {
        // Names that differ only in case are merged. CPU, working set, private bytes and IO are
        // summed: 2.5 + 1 = 3.5, 300 + 200 = 500, 100 + 50 = 150, 10 + 5 = 15. PIDs stay in input
        // order, the description comes from the copy that has one, and HasWindow comes from the
        // copy with a window.
        var rows = ProcessManager.Group(
        [
            new ProcInfo { Pid = 412, Pids = [412], Name = "chrome", Description = "Google Chrome", CpuPercent = 2.5, WorkingSet = 300, PrivateBytes = 100, IoPerSec = 10 },
            new ProcInfo { Pid = 980, Pids = [980], Name = "Chrome", HasWindow = true, CpuPercent = 1, WorkingSet = 200, PrivateBytes = 50, IoPerSec = 5, Children = 3 },
            new ProcInfo { Pid = 77, Pids = [77], Name = "notepad", WorkingSet = 20 },
        ]);

        Assert.Equal(2, rows.Count);
        var chrome = rows.Single(r => r.Name.Equals("chrome", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(0, chrome.Pid);
        Assert.Equal([412, 980], chrome.Pids);
        Assert.Equal(2, chrome.Count);
        Assert.Equal("Google Chrome", chrome.Description);
        Assert.True(chrome.HasWindow);
        Assert.Equal(3.5, chrome.CpuPercent);
        Assert.Equal(500, chrome.WorkingSet);
        Assert.Equal(150, chrome.PrivateBytes);
        Assert.Equal(15, chrome.IoPerSec);
        // KeyOf joins name and PID with | for a single process. For a grouped row, where Pid is 0,
        // it uses the name alone, and that name is the first copy's spelling.
        Assert.Equal("chrome|412", ProcRow.KeyOf(new ProcInfo { Pid = 412, Name = "chrome" }));
        Assert.Equal("chrome", ProcRow.KeyOf(chrome));
    }

    [Fact]
    public void CanEnd_refuses_Windows_core_processes_and_Belrivel_itself()
    {
        // Core Windows names are refused whatever their case, as LSASS shows, and the reason says
        // why. This app's own process name and an empty name are also refused.
        Assert.False(ProcessManager.CanEnd("csrss", out var why));
        Assert.Contains("Windows needs", why);
        Assert.False(ProcessManager.CanEnd("LSASS", out _));
        Assert.False(ProcessManager.CanEnd(Process.GetCurrentProcess().ProcessName, out why));
        Assert.Contains("Belrivel", why);
        Assert.False(ProcessManager.CanEnd("", out _));

        // An allowed name reports an empty reason rather than null.
        Assert.True(ProcessManager.CanEnd("notepad", out why));
        Assert.Equal("", why);
        // Browsers are ended when asked for by name; only a tree walk keeps them.
        Assert.True(ProcessManager.CanEnd("chrome", out _));

        // Refused before any process is touched.
        var (ok, message) = ProcessManager.EndTask("winlogon", [Environment.ProcessId]);
        // The name check runs before anything is ended, so passing this test's own PID with a core
        // name ends nothing. EndProcessById and EndProcessTree refuse this app's own PID in the
        // same way.
        Assert.False(ok);
        Assert.Contains("Windows needs", message);
        (ok, message) = ProcessManager.EndProcessById(Environment.ProcessId);
        Assert.False(ok);
        Assert.Contains("Belrivel", message);
        (ok, _) = ProcessManager.EndProcessTree(Environment.ProcessId);
        Assert.False(ok);
    }

    [Fact]
    public void End_task_ends_a_started_app_by_name_and_by_id_and_leaves_a_reused_pid_alone()
    {
        // Each child is a long-running command: ping with 60 echoes on Windows, sleep 60
        // elsewhere. It is therefore still alive when the end paths reach it.
        Process Start() => Process.Start(OperatingSystem.IsWindows() ? "ping" : "sleep",
            OperatingSystem.IsWindows() ? "-n 60 127.0.0.1" : "60")!;
        using Process a = Start(), b = Start();
        try
        {
            // The PID is this test process, but the name asked for differs, so nothing is ended.
            var (ok, message) = ProcessManager.EndTask("someotherapp", [Environment.ProcessId]);
            // EndTask compares each PID's current name with the name asked for. A PID now held by
            // another program is left alone and reported as no longer running, yet ok is true.
            Assert.True(ok);
            Assert.Contains("no longer running", message);

            // The grouped row ends every PID of the app; a per-process row ends one PID.
            (ok, message) = ProcessManager.EndTask(a.ProcessName, [a.Id]);
            // The test expects the process to have exited by the time EndTask returns.
            Assert.True(ok, message);
            Assert.True(a.HasExited);
            (ok, message) = ProcessManager.EndProcessById(b.Id);
            Assert.True(ok, message);
            Assert.True(b.HasExited);
        }
        finally
        {
            foreach (var p in new[] { a, b })
                if (!p.HasExited) p.Kill();
        }
        // 1536 / 1024 = 1.5, shown as KB/s. A negative rate is shown as 0 B/s.
        Assert.Equal("1.5 KB/s", ProcessManager.IoText(1536));
        Assert.Equal("0 B/s", ProcessManager.IoText(-3));
    }
}
