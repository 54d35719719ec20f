/*
 * Wraps the Windows calls and registry reads that the security checks use. It detects the token
 * elevation type, a remote session and domain membership, and it offers registry helpers over the
 * 64-bit view of HKLM and HKCU that return null or empty instead of throwing when a key is
 * missing.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Belrivel.Security;

internal static class Native
{
    private const int TokenElevationTypeClass = 18;
    private const int SmRemoteSession = 0x1000;

    public enum ElevationType { Unknown = 0, Default = 1, Full = 2, Limited = 3 }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returned);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetGetJoinInformation(string? server, out nint name, out int status);
    [DllImport("netapi32.dll")] private static extern int NetApiBufferFree(nint buffer);

    public static ElevationType GetElevationType()
    {
        using var id = WindowsIdentity.GetCurrent();
        // A failed token query yields Unknown rather than throwing; on success the returned int is
        // cast straight to the enum, so a value outside 0 to 3 passes through unnamed.
        return GetTokenInformation(id.Token, TokenElevationTypeClass, out var type, sizeof(int), out _)
            ? (ElevationType)type : ElevationType.Unknown;
    }

    public static bool IsRemoteSession() => GetSystemMetrics(SmRemoteSession) != 0;

    public static bool IsDomainJoined()
    {
        // A non-zero result is an error and is reported as not joined; otherwise the name buffer
        // is freed before the status is read.
        if (NetGetJoinInformation(null, out var name, out var status) != 0) return false;
        NetApiBufferFree(name);
        return status == 3;   // 3 = NetSetupDomainName
    }

    /// <summary>
    /// Each read opens a fresh base key on the 64-bit view, so a 32-bit process still sees the
    /// native registry rather than the redirected one.
    /// </summary>
    public static RegistryKey Hklm => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
    public static RegistryKey Hkcu => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

    /// <summary>Reads a registry value, or null when the key/value is missing.</summary>
    public static object? Get(RegistryKey root, string path, string name)
    {
        using var key = root.OpenSubKey(path);
        return key?.GetValue(name);
    }

    public static int? GetInt(RegistryKey root, string path, string name)
    {
        var v = Get(root, path, name);
        // DWORD values arrive as int, QWORD values as long and are cast down, and numeric strings
        // are parsed: a string "1" gives 1, while "yes" or a missing value gives null.
        return v switch { int i => i, long l => (int)l, string s when int.TryParse(s, out var n) => n, _ => null };
    }

    public static bool KeyExists(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        return key != null;
    }

    public static string[] SubKeys(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        return key?.GetSubKeyNames() ?? Array.Empty<string>();
    }
}
