/*
 * Runs one scan step. It first asks PowerShell whether Defender is the active antivirus; if it is
 * not, it records a single note finding and returns. Otherwise it can launch MpCmdRun's quick
 * scan, polling the process every half second for cancellation, a 20-minute cap and progress. It
 * can then read the last 30 days of detections. Detections come from Get-MpThreatDetection as
 * JSON, or from the Defender operational event log when that fails or returns non-JSON. Both
 * sources feed AddDetection, which builds one Finding per detection from a source-specific key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belrivel.Core;

namespace Belrivel.Scan.Checks;

/// <summary>
/// Microsoft Defender — the antivirus Windows already ships:
///   - quick scan: runs Defender's own quick-scan engine (MpCmdRun)
///   - detection history: Get-MpThreatDetection for the last 30 days,
///     falling back to the Defender event log when that cannot be read.
/// When Defender is not the active antivirus the step is skipped.
/// </summary>
internal sealed class DefenderCheck : IScanCheck
{
    private readonly bool _quickScan;
    private const string Advice = "Open Windows Security › Protection history to see what Defender found and remove or quarantine it. Then restart the PC and run this scan again.";
    public DefenderCheck(bool quickScan) { _quickScan = quickScan; }

    /// <summary>
    /// Weight is 120 when the quick scan is enabled and 4 otherwise.
    /// </summary>
    public double Weight => _quickScan ? 120 : 4;
    public string StepText => "Checking Microsoft Defender…";

    public async Task RunAsync(ScanContext ctx)
    {
        ctx.StepProgress(0.01, "Checking Microsoft Defender…");

        // A null mode means the status could not be read at all, which picks the "could not read"
        // detail below.
        var (active, mode) = await IsDefenderActiveAsync(ctx.Ct);
        if (!active)
        {
            ctx.Add(new Finding
            {
                Id = "defender:inactive",
                Kind = FindingKind.Note,
                Category = "Microsoft Defender",
                Title = "Microsoft Defender is not your active antivirus",
                Detail = mode is null
                    ? "Belrivel could not read Defender's status."
                    : $"Defender is in {mode} mode.",
                Advice = "That is fine if another antivirus protects this PC. Run its own full scan as well.",
                Severity = Severity.Low,
                Actions = FindingActions.MarkSafe | FindingActions.OpenWindowsSecurity,
            });
            ctx.Note("Defender step skipped: Defender is not the active antivirus.");
            return;
        }

        // Each option gates its part on its own. The history is read after the scan, so anything
        // the quick scan just found falls inside the 30-day window.
        if (ctx.Options.StartDefenderScan)
        {
            bool started = await QuickScanAsync(ctx);
            // Despite the variable name, this is true only when the scan process ended with exit
            // code 0 or 2. A missing MpCmdRun, a launch failure or the 20-minute stop all give
            // false.
            ctx.Result.DefenderScanRan = started;
            if (!started) ctx.Note("Defender quick scan could not be started.");
        }

        if (ctx.Options.ReadDefenderHistory)
        {
            ctx.StepProgress(0.97, "Reading Defender's recent detections…");
            await ReadDetectionsAsync(ctx);
        }
    }

    private static async Task<(bool active, string? mode)> IsDefenderActiveAsync(CancellationToken ct)
    {
        try
        {
            // The script turns AMRunningMode into a string and returns it with AntivirusEnabled as
            // one compact JSON object; -ErrorAction Stop turns a failing cmdlet into an error.
            var (code, outp) = await Shell.PowerShellAsync(
                "$s=Get-MpComputerStatus -ErrorAction Stop; [pscustomobject]@{Mode=\"$($s.AMRunningMode)\";On=$s.AntivirusEnabled} | ConvertTo-Json -Compress",
                ct, 30_000);
            // Output that is not a JSON object is treated as unreadable status, so the caller
            // reports that Defender's status could not be read.
            if (code != 0 || !outp.TrimStart().StartsWith("{")) return (false, null);
            using var doc = JsonDocument.Parse(outp);
            // GetProperty throws if Mode is absent; the catch below turns that into (false, null).
            var mode = doc.RootElement.GetProperty("Mode").GetString();
            bool on = doc.RootElement.TryGetProperty("On", out var onEl) && onEl.ValueKind == JsonValueKind.True;
            // Active needs AntivirusEnabled true and a mode of Normal, empty or null. For example,
            // mode "Passive" with On true gives false, and the caller reports "Defender is in
            // Passive mode."
            bool isAv = on && (mode is null || mode.Equals("Normal", StringComparison.OrdinalIgnoreCase) || mode.Length == 0);
            return (isAv, mode);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Write("scan.defender", "status: " + ex.Message);
            return (false, null);
        }
    }

    private static string? FindMpCmdRun()
    {
        try
        {
            // The Platform folder holds versioned subfolders, each of which may contain its own
            // MpCmdRun.exe.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Microsoft\Windows Defender\Platform");
            if (Directory.Exists(root))
            {
                // Folders are ranked by the text before the first '-', so "4.18.1-0" parses as
                // 4.18.1. Names that do not parse rank as 0.0 and lose to any parsed version.
                var newest = Directory.GetDirectories(root)
                    .Select(d => Path.Combine(d, "MpCmdRun.exe"))
                    .Where(File.Exists)
                    .OrderByDescending(p => Version.TryParse(new DirectoryInfo(Path.GetDirectoryName(p)!)
                        .Name.Split('-')[0], out var v) ? v : new Version(0, 0))
                    .FirstOrDefault();
                if (newest is not null) return newest;
            }
        }
        catch { /* fall through to the classic location */ }

        // Reached when the Platform folder is missing, holds no MpCmdRun.exe, or enumerating it
        // threw.
        var classic = Path.Combine(PathUtil.ProgramFiles, @"Windows Defender\MpCmdRun.exe");
        return File.Exists(classic) ? classic : null;
    }

    private static async Task<bool> QuickScanAsync(ScanContext ctx)
    {
        var exe = FindMpCmdRun();
        if (exe is null) return false;

        ctx.StepProgress(0.02, "Microsoft Defender quick scan…");
        // "-ScanType 1" selects Defender's quick scan. Output is redirected so no console window
        // appears.
        var info = new ProcessStartInfo(exe, "-Scan -ScanType 1")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        Process p;
        try { p = Process.Start(info)!; }
        catch (Exception ex) { Log.Write("scan.defender", "start: " + ex.Message); return false; }

        using (p)
        {
            // Both streams are drained in the background so a full pipe buffer cannot stall
            // MpCmdRun while the loop waits for it to exit.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            var sw = Stopwatch.StartNew();
            while (!p.HasExited)
            {
                if (ctx.Ct.IsCancellationRequested)
                {
                    // On cancellation, Defender is first asked to cancel its scan, then the
                    // process tree is killed. Failures of either step are ignored so the
                    // cancellation exception is always thrown.
                    try { Process.Start(new ProcessStartInfo(exe, "-Scan -Cancel")
                            { UseShellExecute = false, CreateNoWindow = true }); } catch { }
                    try { p.Kill(entireProcessTree: true); } catch { }
                    ctx.Ct.ThrowIfCancellationRequested();
                }
                // A scan that runs past 20 minutes is killed and reported as not run.
                if (sw.Elapsed > TimeSpan.FromMinutes(20))
                {
                    try { p.Kill(entireProcessTree: true); } catch { }
                    ctx.Note("Defender quick scan took over 20 minutes and was stopped.");
                    return false;
                }
                // Asymptotic progress, since the scan's length is not known.
                double f = 0.02 + 0.93 * (1 - Math.Exp(-sw.Elapsed.TotalSeconds / 120.0));
                ctx.StepProgress(f, $"Microsoft Defender quick scan… ({(int)sw.Elapsed.TotalSeconds} s)");
                // The delay does not take the token, so a cancel request is noticed on the next
                // pass, within about half a second.
                await Task.Delay(500);
            }
            Log.Write("scan.defender", $"quick scan exit {p.ExitCode} after {sw.Elapsed.TotalSeconds:0}s");
            // Exit codes 0 and 2 both count as success; any other code returns false.
            return p.ExitCode == 0 || p.ExitCode == 2;
        }
    }

    private static async Task ReadDetectionsAsync(ScanContext ctx)
    {
        // Primary source: Get-MpThreatDetection joined with Get-MpThreat names.
        string outTrim;
        try
        {
            // The script maps ThreatID to name from Get-MpThreat, and a failure there only leaves
            // names empty. It then keeps detections newer than 30 days. @($d) forces a JSON array
            // even when zero or one detection matches.
            var (code, outp) = await Shell.PowerShellAsync(
                "$ErrorActionPreference='Stop';" +
                "$since=(Get-Date).AddDays(-30);" +
                "$names=@{}; try { Get-MpThreat | % { $names[[string]$_.ThreatID]=$_.ThreatName } } catch {}" +
                "$d=Get-MpThreatDetection | ? { $_.InitialDetectionTime -gt $since } | % { [pscustomobject]@{Id=[string]$_.ThreatID; Name=$names[[string]$_.ThreatID]; At=$_.InitialDetectionTime.ToString('o');Res=@($_.Resources); Ok=$_.ActionSuccess; Status=[int]$_.ThreatStatusID } };" +
                "ConvertTo-Json -InputObject @($d) -Depth 3 -Compress",
                ctx.Ct, 45_000);
            outTrim = outp.Trim();
            // A non-zero exit or output that is not JSON switches to the event-log reader instead
            // of reporting nothing.
            if (code != 0 || (!outTrim.StartsWith("[") && !outTrim.StartsWith("{")))
            {
                await ReadEventLogAsync(ctx);
                return;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Write("scan.defender", "detections: " + ex.Message);
            await ReadEventLogAsync(ctx);
            return;
        }

        using var doc = JsonDocument.Parse(outTrim);
        // A lone object is wrapped in a list so the loop handles both JSON shapes the same way.
        var arr = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
        foreach (var e in arr)
        {
            var tid = e.TryGetProperty("Id", out var idEl) ? idEl.GetString() ?? "" : "";
            string name = e.TryGetProperty("Name", out var nEl) && nEl.ValueKind == JsonValueKind.String
                ? nEl.GetString()! : $"Threat {tid}";
            DateTime at = e.TryGetProperty("At", out var aEl) && DateTime.TryParse(aEl.GetString(), out var a)
                ? a : DateTime.Now;
            var res = e.TryGetProperty("Res", out var rEl) && rEl.ValueKind == JsonValueKind.Array
                ? rEl.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                : new List<string>();
            int status = e.TryGetProperty("Status", out var sEl) && sEl.ValueKind == JsonValueKind.Number ? sEl.GetInt32() : 0;
            // Status values 2, 3, 4 and 6 mark the detection as handled, giving Info severity. Any
            // other value, including 0 when Status is missing, gives High.
            bool handled = status is 2 or 3 or 4 or 6;
            // The key pairs threat ID with the sortable detection time, so the same threat
            // detected at two different times yields two findings.
            AddDetection(ctx, $"{tid}|{at:s}", name, res, at, handled);
        }
    }

    /// <summary>Fallback reader — events 1116 (detected) and 1117 (action taken)
    /// from the Defender operational log.</summary>
    private static async Task ReadEventLogAsync(ScanContext ctx)
    {
        try
        {
            // The script reads up to 200 events with IDs 1116 and 1117 from the last 30 days. It
            // flattens each event's EventData into a name-to-text table and keeps its threat name,
            // path and threat ID.
            const string ps =
                "$ErrorActionPreference='Stop';" +
                "$ev=Get-WinEvent -FilterHashtable @{LogName='Microsoft-Windows-Windows Defender/Operational';Id=1116,1117;StartTime=(Get-Date).AddDays(-30)} -MaxEvents 200;" +
                "@($ev | % { $x=[xml]$_.ToXml(); $h=@{}; $x.Event.EventData.Data | % { $h[$_.Name]=$_.'#text' };" +
                "[pscustomobject]@{E=$_.Id; At=$_.TimeCreated.ToString('o'); Name=$h['Threat Name']; Path=$h['Path']; Id=$h['Threat ID']} }) " +
                "| ConvertTo-Json -Compress";
            var (code, outp) = await Shell.PowerShellAsync(ps, ctx.Ct, 45_000);
            var s = outp.Trim();
            // Empty output, "[]" or non-JSON means there is nothing to report. A note is added
            // only when PowerShell failed for a reason other than Get-WinEvent's "No events were
            // found".
            if (s.Length == 0 || s == "[]" || (!s.StartsWith("[") && !s.StartsWith("{")))
            {
                if (code != 0 && !s.Contains("No events were found", StringComparison.OrdinalIgnoreCase))
                    ctx.Note("Defender's detection history could not be read without admin rights; open Windows Security › Protection history to check it.");
                return;
            }
            using var doc = JsonDocument.Parse(s);
            var arr = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
            // Events are grouped by threat ID, or by name when the ID is null, plus path. A 1116
            // and a 1117 for the same threat and file therefore merge into one finding.
            var groups = new Dictionary<string, (string name, List<string> paths, DateTime at, bool handled)>();
            foreach (var e in arr)
            {
                string name = e.GetProperty("Name").GetString() ?? "Threat";
                string path = e.GetProperty("Path").GetString() ?? "";
                var at = DateTime.TryParse(e.GetProperty("At").GetString(), out var a) ? a : DateTime.Now;
                string key = (e.GetProperty("Id").GetString() ?? name) + "|" + path;
                int ev = e.GetProperty("E").GetInt32();
                // The first event read for a key fixes its name, single path and time; later
                // events can only set handled.
                if (!groups.TryGetValue(key, out var g)) g = (name, new List<string> { path }, at, false);
                if (ev == 1117) g.handled = true; // action taken on a detection
                groups[key] = g;
            }
            // The group key is passed on as the finding key, so these findings hash differently
            // from those of the primary reader.
            foreach (var (k, v) in groups)
                AddDetection(ctx, k, v.name, v.paths, v.at, v.handled);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Write("scan.defender", "eventlog: " + ex.Message);
        }
    }

    private static void AddDetection(ScanContext ctx, string key, string name,
        List<string> resources, DateTime at, bool handled)
    {
        // Resource strings that hold a '_' and a ':' within the first 11 characters have that
        // prefix removed, leaving the text after the first ':' and any leading '_' as the path.
        var paths = resources.Select(r => r.Contains('_') && r.IndexOf(':') > 0 && r.IndexOf(':') < 12
            ? r[(r.IndexOf(':') + 1)..].TrimStart('_') : r).ToList();
        // Detail shows the time and up to three shortened paths. Path is the first entry whose
        // second character is ':' and that is longer than 3 characters, or null otherwise. Handled
        // detections get Info severity and their own advice; others get High and the class's
        // Advice text.
        ctx.Add(new Finding
        {
            Id = "defender:" + PathUtil.StableHash(key),
            Kind = FindingKind.Defender,
            Category = "Microsoft Defender",
            Title = handled ? $"Defender stopped {name}" : $"Defender found {name}",
            Detail = $"{at:d MMM, HH:mm}" + (paths.Count > 0 ? " · " + string.Join(", ", paths.Take(3).Select(PathUtil.Short)) : ""),
            Path = paths.FirstOrDefault(p => p.Length > 3 && p[1] == ':'),
            Advice = handled
                ? "Defender already removed or quarantined it. Check Protection history to make sure nothing is left, then Mark safe."
                : Advice,
            Severity = handled ? Severity.Info : Severity.High,
            Actions = FindingActions.MarkSafe | FindingActions.OpenWindowsSecurity,
        });
    }
}
