using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Belrivel.Core;

/// <summary>Per-user secrets at rest, via DPAPI. Entries land in the app's secrets folder as &lt;name&gt;.bin.</summary>
public static class Secrets
{
    // App-specific entropy: a blob written by another tool does not open here.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("belrivel-win-v1");

    /// <summary>
    /// CurrentUser scope: only the same Windows account can unprotect. The Entropy bytes must never
    /// change, or every stored blob stops opening.
    /// </summary>
    public static byte[] Protect(byte[] plain)
        => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] cipher)
        => ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);

    public static void Save(string name, byte[] plain)
    {
        if (Elevation.IsElevatedTask)
            throw new InvalidOperationException("the elevated helper does not write user-writable paths");
        // Overwrites any existing entry. The name is used as the file name unchanged.
        File.WriteAllBytes(Path.Combine(AppPaths.For("secrets"), name + ".bin"), Protect(plain));
    }

    public static byte[]? Load(string name)
    {
        string path = Path.Combine(AppPaths.For("secrets"), name + ".bin");
        if (!File.Exists(path)) return null;
        // A missing file and a failed decrypt both return null; only the failure is logged.
        try { return Unprotect(File.ReadAllBytes(path)); }
        catch (System.Exception ex) { Log.Error("secrets", ex); return null; }
    }

    public static void Delete(string name)
    {
        string path = Path.Combine(AppPaths.For("secrets"), name + ".bin");
        // Deleting an entry that does not exist does nothing.
        if (File.Exists(path)) File.Delete(path);
    }
}
