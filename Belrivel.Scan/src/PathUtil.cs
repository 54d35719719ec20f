using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Belrivel.Scan;

/// <summary>Paths, command lines and ids as the checks read them.</summary>
internal static class PathUtil
{
    public static string Startup => Environment.GetFolderPath(Environment.SpecialFolder.Startup);
    public static string CommonStartup => Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    public static string Temp => Path.GetTempPath();
    public static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>
    /// The same text gives the same 16 hex digits in every run (unlike string.GetHashCode), so it can be saved in
    /// allow.json, disabled.json and backup value names.
    /// </summary>
    public static string StableHash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();

    /// <summary>
    /// Hash of the file's content, so a file replaced in place gets a new id (and an earlier Mark safe no longer
    /// covers it). A file that can't be read falls back to the hash of its path.
    /// </summary>
    public static string HashId(string file)
    {
        try
        {
            using var s = File.OpenRead(file);
            return Convert.ToHexString(SHA256.HashData(s))[..16].ToLowerInvariant();
        }
        catch { return StableHash(file.ToLowerInvariant()); }
    }

    /// <summary>A long path keeps its first folders and its last two parts: "C:\Users\bob\…\Temp\x.exe".</summary>
    public static string Short(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var parts = path.Split('\\');
        if (path.Length <= 60 || parts.Length <= 5) return path;
        return string.Join('\\', parts.Take(3)) + "\\…\\" + string.Join('\\', parts[^2..]);
    }

    /// <summary>
    /// Splits a command line into the program and its arguments, as Windows would start it: a quoted program
    /// ends at its closing quote; an unquoted one with spaces ends at the first space where the text so far
    /// names an existing file (also with ".exe" added). Environment names are expanded; a bare program name is
    /// looked up in the Windows folders and PATH.
    /// </summary>
    public static (string Exe, string Args) SplitCommand(string? cmd)
    {
        var s = Environment.ExpandEnvironmentVariables(cmd ?? "").Trim();
        if (s.Length == 0) return ("", "");
        if (s[0] == '"')
        {
            var end = s.IndexOf('"', 1);
            // An unclosed quote makes the whole rest the program.
            if (end < 0) return (Resolve(s[1..]), "");
            return (Resolve(s[1..end]), s[(end + 1)..].Trim());
        }
        for (var i = s.IndexOf(' '); i > 0; i = s.IndexOf(' ', i + 1))
        {
            var head = s[..i];
            if (File.Exists(head)) return (head, s[(i + 1)..].Trim());
            if (File.Exists(head + ".exe")) return (head + ".exe", s[(i + 1)..].Trim());
        }
        if (File.Exists(s)) return (s, "");
        var sp = s.IndexOf(' ');
        return sp < 0 ? (Resolve(s), "") : (Resolve(s[..sp]), s[(sp + 1)..].Trim());
    }

    /// <summary>A bare file name ("rundll32.exe", "powershell") as found in System32, Windows or PATH; else unchanged.</summary>
    private static string Resolve(string exe)
    {
        if (exe.Length == 0 || exe.IndexOfAny(['\\', '/']) >= 0) return exe;
        var names = Path.HasExtension(exe) ? new[] { exe } : new[] { exe, exe + ".exe" };
        var dirs = new[] { Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        foreach (var dir in dirs.Where(d => d.Trim().Length > 0))
            foreach (var n in names)
            {
                try
                {
                    var full = Path.Combine(Environment.ExpandEnvironmentVariables(dir.Trim().Trim('"')), n);
                    if (File.Exists(full)) return full;
                }
                catch { /* a malformed PATH entry */ }
            }
        return exe;
    }

    private static readonly string[] Hosts =
        { "powershell", "pwsh", "wscript", "cscript", "mshta", "cmd", "rundll32", "regsvr32" };

    /// <summary>Programs that run whatever script, command or DLL they are handed.</summary>
    public static bool IsScriptHost(string exe) =>
        Hosts.Contains(Path.GetFileNameWithoutExtension(exe.Replace('/', '\\').Split('\\')[^1]), StringComparer.OrdinalIgnoreCase);

    private static readonly string[] HostedExts =
        { ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".bat", ".cmd", ".dll", ".cpl", ".ocx", ".exe" };

    /// <summary>
    /// The file a script host is pointed at: the first argument that is a full path to a script, DLL or program
    /// ("-File C:\x\a.ps1", "C:\x\a.vbs", "C:\x\a.dll,Entry"). Null when there is none.
    /// </summary>
    public static string? HostedTarget(string args)
    {
        foreach (Match m in Regex.Matches(args ?? "", "\"([^\"]*)\"|(\\S+)"))
        {
            var t = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            if (t.StartsWith('-') || t.StartsWith('/')) continue;
            // rundll32 takes "file.dll,EntryPoint".
            var comma = t.IndexOf(',');
            if (comma > 0) t = t[..comma];
            t = Environment.ExpandEnvironmentVariables(t);
            // A full path: "C:\..." or "\\server\...".
            var full = (t.Length > 2 && char.IsAsciiLetter(t[0]) && t[1] == ':' && t[2] is '\\' or '/') || t.StartsWith(@"\\") || Path.IsPathRooted(t);
            if (full && HostedExts.Contains(Path.GetExtension(t), StringComparer.OrdinalIgnoreCase)) return t;
        }
        return null;
    }

    private static readonly Regex Suspicious = new(
        @"(^|\s)[-/]e[a-z]*\s+[A-Za-z0-9+/]{20,}={0,2}(\s|$)" +            // -e / -enc / -EncodedCommand <base64>
        @"|(^|\s)[-/]w[a-z]*\s+(hidden|h|1)(\s|$)" +                       // -w hidden / -WindowStyle Hidden
        @"|frombase64string|downloadstring|downloadfile|downloaddata|net\.webclient|invoke-webrequest|\biwr\b" +
        @"|start-bitstransfer|bitsadmin|urlcache|invoke-expression|\biex\b|\bcurl\b|\bwget\b" +
        @"|javascript:|vbscript:|/i:https?:",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Arguments that hide a window, carry an encoded command or download something.</summary>
    public static bool HasSuspiciousArgs(string? args) => !string.IsNullOrWhiteSpace(args) && Suspicious.IsMatch(args);

    /// <summary>Inside the user's own folders, Temp or the Public folder: places any program can write to.</summary>
    public static bool IsUserWritable(string path) =>
        Under(path, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
        || Under(path, Temp)
        || Under(path, Environment.GetEnvironmentVariable("PUBLIC"));

    /// <summary>True when path is inside dir (not dir itself), without regard to case.</summary>
    public static bool Under(string? path, string? dir)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir)) return false;
        var d = dir.TrimEnd('\\', '/');
        return d.Length > 0 && path.Length > d.Length + 1
            && path.StartsWith(d, StringComparison.OrdinalIgnoreCase)
            && path[d.Length] is '\\' or '/';
    }
}

/// <summary>Reads what a .lnk shortcut runs, through the shell's own WScript.Shell object.</summary>
internal static class Shortcut
{
    /// <summary>Null when the shortcut can't be read.</summary>
    public static (string Target, string Args)? Read(string lnk)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            try
            {
                dynamic sc = shell.CreateShortcut(lnk);
                string target = sc.TargetPath ?? "";
                string args = sc.Arguments ?? "";
                Marshal.FinalReleaseComObject(sc);
                return (target, args);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }
        catch (Exception ex)
        {
            Belrivel.Core.Log.Write("scan.lnk", lnk + ": " + ex.Message);
            return null;
        }
    }
}

/// <summary>Moves a file to the Recycle Bin, so the user can still get it back.</summary>
internal static class RecycleBin
{
    /// <summary>
    /// owner is the window handle Windows' own prompts belong to (0 = none). Where the drive has no Recycle Bin,
    /// Windows asks before deleting for good.
    /// </summary>
    public static (bool Ok, string Message) Recycle(string path, int owner)
    {
        var op = new SHFILEOPSTRUCT
        {
            hwnd = owner,
            wFunc = FO_DELETE,
            // The list is double-NUL terminated.
            pFrom = Path.GetFullPath(path) + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING,
        };
        var rc = SHFileOperation(ref op);
        if (op.fAnyOperationsAborted) return (false, "Cancelled.");
        if (rc != 0) return (false, $"Windows could not move the file to the Recycle Bin (code 0x{rc:X}).");
        return File.Exists(path) ? (false, "The file is still there; it may be in use.") : (true, "Moved to the Recycle Bin.");
    }

    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40,
        FOF_NOERRORUI = 0x400, FOF_WANTNUKEWARNING = 0x4000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);
}
