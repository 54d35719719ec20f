using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace Belrivel.Core;

public static class Shell
{
    /// <summary>Runs a program, returning its exit code and its output (standard error when standard output is
    /// empty). The timeout stops a wedged child from stranding the caller: the process tree is killed and a
    /// ShellTimeoutException is thrown.</summary>
    public static async Task<(int Code, string Output)> RunAsync(string file, string args, CancellationToken ct = default, int timeoutMs = 60000)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        // Process.Start only returns null for shell execute, which is off here.
        using var p = Process.Start(psi)!;
        void KillTree() { try { p.Kill(entireProcessTree: true); } catch { } }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        // Both streams are drained while waiting, so a child filling one pipe cannot block its own
        // exit.
        var outTask = p.StandardOutput.ReadToEndAsync(cts.Token);
        var errTask = p.StandardError.ReadToEndAsync(cts.Token);
        try
        {
            await p.WaitForExitAsync(cts.Token);
            string o = await outTask;
            string err = await errTask;
            return (p.ExitCode, o.Length > 0 ? o : err);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            KillTree();
            throw new ShellTimeoutException(file, timeoutMs);
        }
        catch (OperationCanceledException) { KillTree(); throw; }   // caller's own Stop
    }

    public static string PowerShellExe =>
        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>Runs a PowerShell script via -EncodedCommand and returns its exit code and output.</summary>
    public static Task<(int Code, string Output)> PowerShellAsync(string script, CancellationToken ct = default, int timeoutMs = 60000)
    {
        // -EncodedCommand expects UTF-16LE base64, which sidesteps quoting the script; the prefix
        // makes the output UTF-8 to match StandardOutputEncoding.
        string b64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(
            "[Console]::OutputEncoding=[Text.Encoding]::UTF8;" + script));
        return RunAsync(PowerShellExe, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64, ct, timeoutMs);
    }
}

/// <summary>A child process the shell had to kill because it ran past its deadline. It derives from
/// OperationCanceledException, but its own type tells it apart from a user cancellation.</summary>
public sealed class ShellTimeoutException : OperationCanceledException
{
    public string File { get; }
    public int TimeoutMs { get; }

    public ShellTimeoutException(string file, int timeoutMs)
        : base($"{System.IO.Path.GetFileName(file)} did not finish within {timeoutMs / 1000.0:0.#} s and was stopped")
    {
        File = file;
        TimeoutMs = timeoutMs;
    }
}
