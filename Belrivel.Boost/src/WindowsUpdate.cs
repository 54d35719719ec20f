using System.Globalization;
using Belrivel.Core;

namespace Belrivel.Boost;

// The important Windows updates, through the same Windows Update engine that
// Settings uses. Installing is machine-wide, so it runs as the part Belrivel
// Boost registered with Elevation.Register; everything that runs as the
// person (deciding what to install, reading the results back) stays here.
//
// Everything asked of Windows is a fixed PowerShell script. Nothing from the
// machine is pasted into a script.

internal sealed record PendingUpdate(
    string Title, string Kb, long MaxBytes, string Severity,
    bool Downloaded, bool Optional, bool Upgrade, bool NeedsInput);

internal static class WindowsUpdates
{
    public const string InstallTask = "boost.wuinstall";
    internal const string InstallArg = "install";

    // Not installed, not hidden, software only. Hardware driver updates from
    // Windows Update are not software and are not asked for.
    internal const string Criteria = "IsInstalled=0 and IsHidden=0 and Type='Software'";

    /// <summary>
    /// These are the install script's exit codes. The caller also relies on -1 and -2, which are
    /// never produced here.
    /// </summary>
    internal const int ExitOk = 0;       // installed, nothing more to do
    internal const int ExitFailed = 1;   // could not finish
    internal const int ExitRejected = 2; // no permission, nothing installed
    internal const int ExitRestart = 3; // installed - restart to finish
    internal const int ExitNothing = 4;  // there was nothing left to install
    internal const int ExitPartial = 5;  // some installed, some refused
    internal const int ExitStopped = 6;  // stopped after running too long

    /// <summary>
    /// Only lines that start with this tag are read as updates. Any other output from the script is
    /// ignored.
    /// </summary>
    private const string Tag = "AEGIXWU";

    // Prints one tab-separated line per update, then an end line, or an
    // error line with the HRESULT and message.
    internal const string SearchScript =
        "$ErrorActionPreference='Stop';" +
        "try{" +
        "$s=New-Object -ComObject Microsoft.Update.Session;" +
        "$s.ClientApplicationID='Belrivel PC Security';" +
        "$r=$s.CreateUpdateSearcher().Search(\"" + Criteria + "\");" +
        "foreach($u in $r.Updates){" +
        "$kb=($u.KBArticleIDs|Select-Object -First 1);" +
        "if($kb){$kb='KB'+$kb}else{$kb=''};" +
        "$up=[int](@($u.Categories|Where-Object{$_.Name -eq 'Upgrades'}).Count -gt 0);" +
        "$t=($u.Title -replace '[\\t\\r\\n]',' ');" +
        "$sev=[string]$u.MsrcSeverity;" +
        "Write-Output ('AEGIXWU'+\"`t\"+$kb+\"`t\"+[int64]$u.MaxDownloadSize+\"`t\"+$sev+\"`t\"+[int]$u.IsDownloaded+\"`t\"+[int]$u.BrowseOnly+\"`t\"+$up+\"`t\"+[int]$u.InstallationBehavior.CanRequestUserInput+\"`t\"+$t)}" +
        "Write-Output ('AEGIXWU-END'+\"`t\"+$r.Updates.Count)" +
        "}catch{Write-Output ('AEGIXWU-ERR'+\"`t\"+('{0:X8}' -f $_.Exception.HResult)+\"`t\"+($_.Exception.Message -replace '[\\t\\r\\n]',' '))}";

    // What the installing task runs. It installs every software update found
    // except browse-only ones, ones that may ask the person something and
    // feature upgrades.
    internal const string InstallScript =
        "$ErrorActionPreference='Stop';" +
        "try{" +
        "$s=New-Object -ComObject Microsoft.Update.Session;" +
        "$s.ClientApplicationID='Belrivel PC Security';" +
        "$r=$s.CreateUpdateSearcher().Search(\"" + Criteria + "\");" +
        "$c=New-Object -ComObject Microsoft.Update.UpdateColl;" +
        "foreach($u in $r.Updates){" +
        "if($u.BrowseOnly){continue};" +
        "if($u.InstallationBehavior.CanRequestUserInput){continue};" +
        "if(@($u.Categories|Where-Object{$_.Name -eq 'Upgrades'}).Count -gt 0){continue};" +
        "if(-not $u.EulaAccepted){$u.AcceptEula()};" +
        "[void]$c.Add($u)};" +
        "if($c.Count -eq 0){exit 4};" +
        "$d=$s.CreateUpdateDownloader();$d.Updates=$c;[void]$d.Download();" +
        "$i=$s.CreateUpdateInstaller();$i.Updates=$c;$res=$i.Install();" +
        "if($res.ResultCode -eq 2){if($res.RebootRequired){exit 3}else{exit 0}};" +
        "if($res.ResultCode -eq 3){exit 5};" +
        "exit 1" +
        "}catch{exit 1}";

    // What Belrivel offers for the person to press. Optional and feature updates
    // need a decision, as do updates that may ask for input.
    public static bool Installable(PendingUpdate u)
        => !u.Optional && !u.Upgrade && !u.NeedsInput;

    /// <summary>Reads the search script's output into the updates it found.
    /// An error line becomes the error in words; output without an end line
    /// means Windows Update did not answer.</summary>
    public static List<PendingUpdate> Parse(string output, out string? error)
    {
        error = null;
        var rows = new List<PendingUpdate>();
        bool finished = false;
        foreach (string raw in output.Split('\n'))
        {
            // PowerShell lines may end in CRLF. Splitting on '\n' alone leaves the '\r' on the
            // line, which would spoil the last field.
            string[] f = raw.TrimEnd('\r').Split('\t');
            if (f[0] == "AEGIXWU-ERR")
                error = ErrorText(f.Length > 1 ? f[1] : "", f.Length > 2 ? f[2] : "");
            else if (f[0] == "AEGIXWU-END")
                finished = true;
            else if (f[0] == Tag && f.Length >= 9)
            {
                // A size that can't be parsed becomes 0. Negative sizes are also clamped to 0.
                long.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long size);
                rows.Add(new PendingUpdate(
                    string.Join(" ", f.Skip(8)).Trim(),
                    f[1].Trim(), Math.Max(0, size),
                    f[3].Trim(),
                    f[4] == "1", f[5] == "1", f[6] == "1", f[7] == "1"));
            }
        }
        // A missing end line means the output was cut off or the script never finished. The rows
        // found so far are still returned alongside this error.
        if (error is null && !finished) error = "Windows Update did not answer.";
        return rows;
    }

    /// <summary>The error line that was printed for a failed check, in
    /// words.</summary>
    internal static string ErrorText(string hresult, string message) => hresult.ToUpperInvariant() switch
    {
        "8024402C" or "80072EE7" or "80072EFD" or "80072F8F" =>
            "Windows Update can't reach Microsoft. Check your internet connection and try again.",
        "8024001E" => "Windows Update is shutting down or restarting. Try again in a minute.",
        "8024402F" or "80240438" => "Windows Update couldn't reach its server. Try again later.",
        "80070422" => "The Windows Update service is turned off on this PC.",
        "8024A000" => "Windows Update is busy installing something. Try again when it has finished.",
        _ => "Windows Update could not check for updates" +
             (message.Length > 0 ? ": " + message : "") +
             (hresult.Length > 0 ? " (0x" + hresult + ")" : "") + ".",
    };

    /// <summary>Checks for what is waiting, as found at this moment. On
    /// failure the message is the reason; otherwise it summarises the
    /// updates found, possibly none.</summary>
    public static async Task<(bool Ok, string Message, IReadOnlyList<PendingUpdate> Updates)>
        SearchAsync(CancellationToken ct = default)
    {
        try
        {
            (int code, string output) =
                await Shell.PowerShellAsync(SearchScript, ct, 300000);
            var list = Parse(output, out string? error);
            if (error is not null) return (false, error, list);
            return (true, Summary(list), list);
        }
        catch (ShellTimeoutException)
        {
            return (false, "Windows Update took too long to answer. Try again later.", Array.Empty<PendingUpdate>());
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller instead of becoming a failure message.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error("boost.wu.search", ex);
            return (false, "Could not check for updates: " + ex.Message, Array.Empty<PendingUpdate>());
        }
    }

    public static string Summary(IReadOnlyCollection<PendingUpdate> list)
    {
        // An update that is not Installable counts as optional or feature, even if only NeedsInput
        // excludes it.
        int installable = list.Count(Installable);
        int other = list.Count - installable;
        // An empty list is checked here, after the counts, which are both 0 then.
        if (list.Count == 0) return "You're up to date. No updates are waiting.";
        string head = installable > 0
            ? Fmt.Plural(installable, "update") + " ready to install"
            : "No important updates waiting";
        if (other > 0) head += " · " + Fmt.Plural(other, "optional or feature update") +
                               " (install those in Windows Settings)";
        return head + ".";
    }

    /// <summary>Searches, downloads and installs the results. Microsoft's
    /// licence terms are accepted on the person's behalf inside the script,
    /// so the journal says so.</summary>
    public static async Task<(bool Ok, string Message)> InstallAsync(
        IReadOnlyList<PendingUpdate>? offered = null)
    {
        try
        {
            // InstallWait is longer than the elevated side's own timeout, so a long install
            // normally comes back as ExitStopped rather than as no result.
            int code = await Elevation.RunAsync(InstallTask, InstallWait, new[] { InstallArg });
            Log.Write("boost.wu", "install -> " + code);
            // The journal entry is written only for codes where something may have been installed.
            // ExitNothing and failures leave no entry.
            if (code is ExitOk or ExitRestart or ExitPartial or ExitStopped)
            {
                // These are what was offered earlier, not what the installer reported. An update
                // without a KB number is listed by its title.
                var kbs = (offered ?? Array.Empty<PendingUpdate>())
                          .Select(u => u.Kb.Length > 0 ? u.Kb : u.Title).ToList();
                ToolboxJournal.Record("Toolbox",
                    code is ExitOk or ExitRestart ? "Windows updates installed" : "Windows updates partly installed",
                    (kbs.Count > 0 ? "Offered: " + string.Join(", ", kbs.Take(12)) +
                     (kbs.Count > 12 ? $" and {kbs.Count - 12} more" : "") + ". " : "") +
                    "Their Microsoft licence terms were accepted when the install started. " +
                    "Belrivel cannot undo this; to remove an update use Windows Settings > Windows " +
                    "Update > Update history > Uninstall updates.");
            }
            return InstallMessage(code);
        }
        catch (Exception ex)
        {
            Log.Error("boost.wu.install", ex);
            return (false, "Could not start installing updates: " + ex.Message);
        }
    }

    internal static (bool Ok, string Message) InstallMessage(int code) => code switch
    {
        ExitOk => (true, "Updates installed. No restart is needed."),
        ExitRestart => (true, "Updates installed. Restart your PC to finish."),
        ExitNothing => (true, "There was nothing to install: Windows may already have installed them."),
        ExitPartial => (false, "Some updates installed and some failed. Open Windows Update to see which ones and try again."),
        -1 => (false, "Admin permission was not given, so nothing was installed."),
        ExitStopped => (false, "The install was stopped after 3 hours because it took too long. " +
                               "Some updates may have installed; open Windows Update to see which and to finish the rest."),
        -2 => (false, "Belrivel got no result from the install. " +
                      "It is stopped automatically after 3 hours; open Windows Update to see what was installed."),
        _ => (false, "The updates could not be installed (code " + code +
                     "). Open Windows Update to try there."),
    };

    /// <summary>The machine-wide install can take a while, so it gets three
    /// hours before it is killed and reported as stopped. The caller waits a
    /// little longer than that.</summary>
    internal static readonly TimeSpan InstallTimeout = TimeSpan.FromHours(3);
    /// <summary>
    /// Twenty minutes more than InstallTimeout, so the elevated side can kill the script and report
    /// before the caller gives up.
    /// </summary>
    private static readonly TimeSpan InstallWait = InstallTimeout + TimeSpan.FromMinutes(20);

    internal static bool IsInstallArgs(string[] args) => args.Length == 1 && args[0] == InstallArg;

    internal static void RegisterElevated()
        => Elevation.Register(InstallTask, args => ElevInstall(args));

    // Asks Windows for what hasn't yet been installed, works out which of
    // those ordinary updates are ready, downloads them, then installs them.
    // Whatever is optional, a feature upgrade, or may ask the person
    // something, is left alone. What the installer reports back is what
    // becomes the result.
    internal static int ElevInstall(string[] args)
    {
        // Only the exact single install argument is accepted. Anything else installs nothing.
        if (!IsInstallArgs(args)) return ExitRejected;
        try
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(InstallScript));
            var psi = new System.Diagnostics.ProcessStartInfo(Shell.PowerShellExe,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
            {
                UseShellExecute = false, CreateNoWindow = true,
            };
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Three hours is 10,800,000 ms, which fits in an int.
            if (!p.WaitForExit((int)InstallTimeout.TotalMilliseconds))
            {
                // Kills the whole tree so that child processes of PowerShell stop too. A failure
                // to kill is ignored, because ExitStopped is returned either way.
                try { p.Kill(entireProcessTree: true); } catch { }
                Log.Write("boost.wu.elev", "install script stopped after " + InstallTimeout.TotalHours + " h");
                return ExitStopped;
            }
            Log.Write("boost.wu.elev", "install script -> " + p.ExitCode);
            // Only exit codes this class knows pass through. Any other code from the script
            // becomes ExitFailed.
            return p.ExitCode is ExitOk or ExitRestart or ExitNothing or ExitPartial
                ? p.ExitCode : ExitFailed;
        }
        catch (Exception ex)
        {
            Log.Error("boost.wu.elev", ex);
            return ExitFailed;
        }
    }
}
