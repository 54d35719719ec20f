namespace Belrivel.Core;

/// <summary>The user's own data folders, all under %LocalAppData%\Belrivel.</summary>
public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belrivel");

    public static string Data => For("data");
    public static string Cache => For("cache");
    public static string Logs => For("logs");

    /// <summary>A sub-folder of Root, created when missing.</summary>
    public static string For(string area) => Directory.CreateDirectory(Path.Combine(Root, area)).FullName;
}

/// <summary>A plain daily text log under AppPaths.Logs. Logging never throws.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string area, string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{area}] {message}{Environment.NewLine}";
            lock (Gate) File.AppendAllText(Path.Combine(AppPaths.Logs, $"belrivel-{DateTime.Now:yyyy-MM-dd}.log"), line);
        }
        catch { }
    }

    public static void Error(string area, Exception ex) => Write(area, "ERROR " + ex);
}

/// <summary>The name of the Windows domain this PC is joined to, or null when it is not joined.</summary>
public static class DomainJoin
{
    public static string? DomainName()
    {
        try
        {
            if (NetGetJoinInformation(null, out var name, out var status) != 0) return null;
            try { return status == 3 ? System.Runtime.InteropServices.Marshal.PtrToStringUni(name) : null; }   // 3 = NetSetupDomainName
            finally { NetApiBufferFree(name); }
        }
        catch { return null; }   // no netapi32 (not Windows)
    }

    [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out IntPtr name, out int status);

    [System.Runtime.InteropServices.DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}
