using System.Diagnostics;
using Belrivel.Core;

namespace Belrivel.Scan.Checks;

/// <summary>
/// Programs and scripts in the folders where downloads and droppers land (Downloads, Desktop, Temp, AppData),
/// riskiest places first. Stops at ScanOptions.FileBudget or FileLimit, whichever comes first. A file that
/// poses as a document, is a script, or whose signature is missing or broken is reported with Delete.
/// </summary>
internal sealed class FileSweep : IScanCheck
{
    public string StepText => "Checking downloads and other folders for harmful files…";
    public double Weight => 30;

    private static readonly string[] Programs = { ".exe", ".scr", ".pif", ".com" };
    private static readonly string[] Scripts = { ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".bat", ".cmd", ".ps1" };
    private static readonly string[] Documents =
        { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".jpg", ".jpeg", ".png", ".gif", ".mp3", ".mp4", ".avi", ".zip", ".rar" };

    private const string Advice =
        "If you don't know where this file came from, tap Delete: it goes to the Recycle Bin, so you can still get it back. Don't open it first.";

    private readonly IReadOnlyList<string> _roots;

    public FileSweep() : this(new[]
    {
        PathUtil.Downloads,
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        PathUtil.Temp,
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        PathUtil.LocalAppData,
    }) { }

    internal FileSweep(IReadOnlyList<string> roots) { _roots = roots; }

    public Task RunAsync(ScanContext ctx)
    {
        var budget = ctx.Options.FileBudget;
        var limit = ctx.Options.FileLimit;
        var sw = Stopwatch.StartNew();
        // Temp sits inside LocalAppData, so a file can be met twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = 0;
        var stopped = false;

        foreach (var root in _roots)
        {
            if (stopped) break;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
            foreach (var file in Files(root))
            {
                ctx.Ct.ThrowIfCancellationRequested();
                if (count >= limit || sw.Elapsed >= budget) { stopped = true; break; }
                // Belrivel's own folder holds the startup files it disabled.
                if (!IsCandidate(file) || PathUtil.Under(file, AppPaths.Root) || !seen.Add(file)) continue;
                count++;
                ctx.StepProgress(Math.Max(sw.Elapsed / budget, (double)count / limit), "File sweep · " + PathUtil.StableHash(file)[..8] + "…");

                var a = Assess(file);
                if (a.Severity is null) continue;
                var name = Path.GetFileName(file);
                ctx.Add(new Finding
                {
                    Id = $"file:{file.ToLowerInvariant()}:{PathUtil.HashId(file)}",
                    Kind = FindingKind.File,
                    Category = "Files",
                    Title = a.Severity >= Severity.High ? $"Suspicious file \"{name}\"" : $"File to review: \"{name}\"",
                    Detail = $"{PathUtil.Short(file)} · {string.Join(" · ", a.Signals)}",
                    Path = file,
                    Advice = Advice,
                    Severity = a.Severity.Value,
                    Actions = FindingActions.Delete | FindingActions.OpenLocation | FindingActions.MarkSafe,
                });
            }
        }
        ctx.Result.FilesChecked = count;
        if (stopped) ctx.Note($"The file sweep stopped after {count:N0} files to keep the scan short; the likeliest places were checked first.");
        return Task.CompletedTask;
    }

    internal static bool IsCandidate(string file)
    {
        var ext = Path.GetExtension(file);
        return Programs.Contains(ext, StringComparer.OrdinalIgnoreCase) || Scripts.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scored like a startup item: a program posing as a document 3, a screen saver or PIF 2, a broken signature
    /// 3, an untrusted one 2, none 1, a script 1, Temp or Downloads 1 (4 or more Critical, 3 High, 2 Medium).
    /// </summary>
    internal static AutorunCheck.Assessment Assess(string file)
    {
        var a = new AutorunCheck.Assessment { Target = file };
        var ext = Path.GetExtension(file);
        var inner = Path.GetExtension(Path.GetFileNameWithoutExtension(file));
        if (Documents.Contains(inner, StringComparer.OrdinalIgnoreCase))
        { a.Score += 3; a.Signals.Add($"a program posing as a {inner.TrimStart('.').ToUpperInvariant()} file"); }
        if (ext.Equals(".scr", StringComparison.OrdinalIgnoreCase) || ext.Equals(".pif", StringComparison.OrdinalIgnoreCase))
        { a.Score += 2; a.Signals.Add("a screen saver or PIF file, rarely anything but malware"); }

        if (Scripts.Contains(ext, StringComparer.OrdinalIgnoreCase)) { a.Score += 1; a.Signals.Add("a script, not a program"); }
        else if (!Authenticode.IsWindowsFile(file))
        {
            var s = Authenticode.Check(file);
            switch (s.State)
            {
                case SigState.Unsigned: a.Score += 1; a.Signals.Add("not signed"); break;
                case SigState.Tampered: a.Score += 3; a.Signals.Add("signature is broken (file was changed)"); break;
                case SigState.Untrusted: a.Score += 2; a.Signals.Add("signature is not trusted"); break;
                case SigState.Signed: if (s.Signer != null) a.Signals.Add($"signed by {s.Signer}"); break;
            }
        }
        if (PathUtil.Under(file, PathUtil.Temp)) { a.Score += 1; a.Signals.Add("in the Temp folder"); }
        else if (PathUtil.Under(file, PathUtil.Downloads)) { a.Score += 1; a.Signals.Add("in Downloads"); }
        return a;
    }

    private static IEnumerable<string> Files(string root)
    {
        // Hidden files are included (malware hides); links and cloud placeholders are not followed or read.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Offline,
        };
        IEnumerator<string> e;
        try { e = Directory.EnumerateFiles(root, "*", options).GetEnumerator(); }
        catch (Exception ex) { Log.Write("scan.files", $"{root}: {ex.Message}"); yield break; }
        using (e)
        {
            while (true)
            {
                // A folder that vanishes mid-walk ends this root, not the scan.
                try { if (!e.MoveNext()) yield break; }
                catch (Exception ex) { Log.Write("scan.files", $"{root}: {ex.Message}"); yield break; }
                yield return e.Current;
            }
        }
    }
}
