/*
 * Works out a file's Authenticode standing with WinVerifyTrust and keeps each verdict in a
 * concurrent cache that is stored in sigcache.json through ScanStore. Check loads the saved cache
 * once, builds a key from path, size and write time, and calls Verify only on a miss. Verify tries
 * the file's embedded signature first, then a system catalog that lists its hash, maps the result
 * to a SigState and reads the signer name. Persist writes the cache back only when Check has added
 * verdicts since the last write.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;
using Belrivel.Core;

namespace Belrivel.Scan;

// One file's Authenticode standing, read from wintrust.dll.
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SigState
{
    Signed,                 // catalog or embedded, chains to a root we trust
    Unsigned,               // no signature, or no provider that understands the file
    Tampered,               // signature present and wrong: the content changed
    Untrusted,              // signed, but the chain is not trusted (expired, revoked, unknown root)
    Error,                  // could not be read (locked, vanished, denied)
}

/// <summary>
/// Signer is null unless the state is Signed or Untrusted and an embedded certificate could be
/// read.
/// </summary>
public sealed record SigInfo(SigState State, string? Signer);

public static class Authenticode
{
    /// <summary>
    /// Keys compare without case, so two spellings of one path share a single entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SigInfo> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly object LoadGate = new();
    private static bool _loaded;
    private static bool _dirty;

    private static string CachePath => Path.Combine(ScanStore.Dir, "sigcache.json");

    // A verification chain-builds against the root store, so the first pass
    // over a populated startup folder is slow. Keep the verdict keyed by the
    // file's path, size and last write time: a file replaced in place gets
    // the new file's standing, not a carried-over guess.
    private static void EnsureLoaded()
    {
        // Fast path without the lock; the second check inside the lock stops two threads from both
        // loading the file.
        if (_loaded) return;
        lock (LoadGate)
        {
            if (_loaded) return;
            // When Read gives null, the cache starts empty and is still marked loaded, so the file
            // is not read again.
            var saved = ScanStore.Read<List<Row>>(CachePath);
            if (saved != null)
                foreach (var row in saved) Cache[row.K] = new SigInfo(row.S, row.N);
            _loaded = true;
        }
    }

    public static void Persist()
    {
        // _dirty is cleared before writing, so a verdict that Check adds during the write sets it
        // again and is saved on the next call.
        if (!_dirty) return;
        _dirty = false;
        // The saved file holds at most 20,000 entries; which ones are kept follows the
        // dictionary's enumeration order, not their age.
        var rows = Cache.Take(20_000)
            .Select(kv => new Row { K = kv.Key, S = kv.Value.State, N = kv.Value.Signer })
            .ToList();
        ScanStore.Write(CachePath, rows);
    }

    /// <summary>
    /// A missing file, or a path that FileInfo rejects, gives Error and nothing is cached for it.
    /// </summary>
    public static SigInfo Check(string path)
    {
        EnsureLoaded();
        FileInfo fi;
        try
        {
            fi = new FileInfo(path);
            if (!fi.Exists) return new SigInfo(SigState.Error, null);
        }
        catch { return new SigInfo(SigState.Error, null); }

        // Example: a 1,024-byte file under C:\Tools gets the key "C:\Tools\a.exe|1024|" followed
        // by its write-time ticks. Rewriting the file changes the size or the ticks, so the old
        // verdict no longer matches and Verify runs again.
        var key = $"{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        if (Cache.TryGetValue(key, out var hit)) return hit;

        var info = Verify(fi.FullName);
        Cache[key] = info;
        _dirty = true;
        return info;
    }

    /// <summary>
    /// The trailing backslash keeps a sibling folder such as C:\WindowsApps from matching
    /// C:\Windows.
    /// </summary>
    public static bool IsWindowsFile(string path) =>
        path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\",
            StringComparison.OrdinalIgnoreCase);

    private static SigInfo Verify(string path)
    {
        // When no catalog lists the file, WinVerifyCatalog returns null and raw keeps the
        // no-signature code, which maps to Unsigned below.
        var raw = WinVerify(path);
        // No signature in the file itself: most of Windows' own files are signed through a
        // security catalog instead, so the file is looked up there before it counts as Unsigned.
        if ((uint)raw == 0x800B0100) raw = WinVerifyCatalog(path) ?? raw;

        SigState state;
        switch ((uint)raw)
        {
            case 0:                                    state = SigState.Signed; break;
            case 0x800B0100 or 0x800B0001 or 0x800B0003:
                                                       state = SigState.Unsigned; break;
            case 0x80096010 or 0x80096019:             state = SigState.Tampered; break;
            case 0x80096004 or 0x800B0101 or 0x800B0109 or 0x800B010A
                or 0x800B010C or 0x800B010F or 0x800B0111:
                                                       state = SigState.Untrusted; break;
            // Any code not listed here, including the E_FAIL that the interop helpers return on an
            // exception, becomes Error.
            default:                                   state = SigState.Error; break;
        }

        string? signer = null;
        // The name comes from the embedded certificate only. A file trusted only through a catalog
        // has none, so the call throws and Signer stays null.
        if (state is SigState.Untrusted or SigState.Signed)
        {
            try
            {
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                signer = cert.GetNameInfo(X509NameType.SimpleName, false);
            }
            catch { }
        }
        return new SigInfo(state, signer);
    }

    /// <summary>
    /// Saved form of one cache entry: K is the path|size|ticks key, S the state and N the signer.
    /// </summary>
    private sealed class Row
    {
        public string K { get; set; } = "";
        public SigState S { get; set; }
        public string? N { get; set; }
    }

    // --- WinVerifyTrust ---------------------------------------------------

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000; // never phone Microsoft
    private const uint WTD_DISABLE_MD2_MD4 = 0x00002000;

    private static readonly Guid ActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    /// <summary>
    /// The native structures are declared field for field; each cbStruct is set to the marshalled
    /// size so the callee knows which layout it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public IntPtr pcwszCatalogFilePath;
        public IntPtr pcwszMemberTag;
        public IntPtr pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
        public IntPtr hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// The catalog path comes back in a fixed buffer of 260 UTF-16 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, IntPtr pgSubsystem,
        string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, SafeFileHandle hFile,
        ref uint pcbHash, byte[]? pbHash, uint dwFlags);

    /// <summary>
    /// Passing IntPtr.Zero as the previous context asks for the first catalog that lists the hash.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash,
        uint dwFlags, IntPtr phPrevCatInfo);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

    /// <summary>
    /// pFile points either to a WINTRUST_FILE_INFO or to a WINTRUST_CATALOG_INFO; dwUnionChoice
    /// tells the provider which one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    // With a catalog block the file is verified as a member of that catalog, else by its own
    // embedded signature.
    private static int WinVerify(string path, IntPtr catalog = default)
    {
        // The three unmanaged blocks are freed in the finally block whether verification succeeds
        // or throws.
        var ptrPath = Marshal.StringToCoTaskMemUni(path);
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = ptrPath,
        };
        var ptrFile = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        var ptrData = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_DATA>());
        try
        {
            Marshal.StructureToPtr(fileInfo, ptrFile, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = catalog == IntPtr.Zero ? WTD_CHOICE_FILE : WTD_CHOICE_CATALOG,
                pFile = catalog == IntPtr.Zero ? ptrFile : catalog,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_DISABLE_MD2_MD4,
            };
            Marshal.StructureToPtr(data, ptrData, false);

            // A static readonly field cannot be passed by ref, so the GUID is copied into a local
            // for both calls.
            var action = ActionGenericVerifyV2;
            // (IntPtr)(-1) is WinVerifyTrust's "no interactive user" handle.
            var result = WinVerifyTrust(new IntPtr(-1), ref action, ptrData);

            // The verify step opens state the caller must close even on
            // failure, or the provider keeps the file open.
            data = Marshal.PtrToStructure<WINTRUST_DATA>(ptrData);
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(data, ptrData, true);
            WinVerifyTrust(new IntPtr(-1), ref action, ptrData);

            // The result of the verify call is returned; the result of the close call is ignored.
            return result;
        }
        catch (Exception ex)
        {
            Log.Write("scan.sig", path + ": " + ex.Message);
            return unchecked((int)0x80004005);       // E_FAIL
        }
        finally
        {
            Marshal.FreeCoTaskMem(ptrData);
            Marshal.FreeCoTaskMem(ptrFile);
            Marshal.FreeCoTaskMem(ptrPath);
        }
    }

    // Finds a system catalog that lists the file's hash and verifies the file through it; null when
    // no catalog lists it. Newer catalogs list SHA256 hashes, older ones SHA1.
    private static int? WinVerifyCatalog(string path)
    {
        // SHA256 is tried first. The SHA1 pass runs only when acquiring the SHA256 context,
        // hashing the file or finding a catalog fails.
        foreach (var algorithm in new[] { "SHA256", "SHA1" })
        {
            if (!CryptCATAdminAcquireContext2(out var admin, IntPtr.Zero, algorithm, IntPtr.Zero, 0)) continue;
            // Every pointer starts at zero, so the finally block can free whichever of them were
            // actually allocated.
            IntPtr catInfo = IntPtr.Zero, ptrHash = IntPtr.Zero, ptrCatalog = IntPtr.Zero, ptrTag = IntPtr.Zero,
                ptrPath = IntPtr.Zero, ptrInfo = IntPtr.Zero;
            try
            {
                // Opening with ReadWrite and Delete sharing lets the file be hashed while another
                // process has it open.
                using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                uint size = 0;
                CryptCATAdminCalcHashFromFileHandle2(admin, file, ref size, null, 0);
                var hash = new byte[size];
                // A continue inside the try still runs the finally block, so the admin context is
                // released before the next algorithm is tried.
                if (size == 0 || !CryptCATAdminCalcHashFromFileHandle2(admin, file, ref size, hash, 0)) continue;
                catInfo = CryptCATAdminEnumCatalogFromHash(admin, hash, size, 0, IntPtr.Zero);
                var cat = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
                if (catInfo == IntPtr.Zero || !CryptCATCatalogInfoFromContext(catInfo, ref cat, 0)) continue;

                ptrHash = Marshal.AllocCoTaskMem(hash.Length);
                Marshal.Copy(hash, 0, ptrHash, hash.Length);
                ptrCatalog = Marshal.StringToCoTaskMemUni(cat.wszCatalogFile);
                // The catalog names its members by their hash in upper-case hex.
                ptrTag = Marshal.StringToCoTaskMemUni(Convert.ToHexString(hash));
                ptrPath = Marshal.StringToCoTaskMemUni(path);
                ptrInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_CATALOG_INFO>());
                Marshal.StructureToPtr(new WINTRUST_CATALOG_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
                    pcwszCatalogFilePath = ptrCatalog,
                    pcwszMemberTag = ptrTag,
                    pcwszMemberFilePath = ptrPath,
                    hMemberFile = file.DangerousGetHandle(),
                    pbCalculatedFileHash = ptrHash,
                    cbCalculatedFileHash = size,
                    hCatAdmin = admin,
                }, ptrInfo, false);
                // The first catalog found decides the result; once it is found, SHA1 is not tried,
                // whatever the verdict.
                return WinVerify(path, ptrInfo);
            }
            catch (Exception ex)
            {
                Log.Write("scan.sig", path + ": " + ex.Message);
                // An exception, such as a file that cannot be opened, ends the search with E_FAIL
                // and skips the SHA1 pass.
                return unchecked((int)0x80004005);       // E_FAIL
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptrInfo);
                Marshal.FreeCoTaskMem(ptrPath);
                Marshal.FreeCoTaskMem(ptrTag);
                Marshal.FreeCoTaskMem(ptrCatalog);
                Marshal.FreeCoTaskMem(ptrHash);
                // The catalog context is released before the admin context that owns it.
                if (catInfo != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(admin, catInfo, 0);
                CryptCATAdminReleaseContext(admin, 0);
            }
        }
        // Reached only when neither algorithm found a catalog listing the file.
        return null;
    }
}
