using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Belrivel.Boost;

/// <summary>
/// Faithful, self-describing backup of a registry key's VALUES for the "remove
/// leftovers" preview. Every value is captured with its original data type
/// (REG_SZ, REG_DWORD, REG_BINARY, REG_MULTI_SZ, REG_EXPAND_SZ, …) as a type
/// tag + raw little-endian bytes, and restored by writing those bytes straight
/// back under the original name and type. A DWORD comes back a DWORD, a
/// MULTI_SZ comes back with its string list and null terminators intact.
///
/// Reads go through RegQueryValueEx twice — size probe, then an exactly-sized
/// buffer — so byte-exactness holds even on WOW64 views and for multi-string
/// values with embedded nulls. The blob is JSON, capped to 8 MiB; plain-
/// language "what you can restore" lives in Describe.
/// </summary>
internal static class RegBackup
{
    /// <summary>
    /// Compact JSON; null members are still written so a stored blob always carries every field
    /// Decode checks.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Limits shared by capture and validation: tree depth, total values across the whole snapshot,
    /// bytes per value, and encoded blob size.
    /// </summary>
    public const int MaxDepth = 8;
    public const int MaxValues = 4096;
    public const int MaxDataBytes = 1024 * 1024;
    public const int MaxEncodedBytes = 8 * 1024 * 1024;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueExW(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey, string? lpValueName,
        nint lpReserved, out uint lpType, byte[]? lpData, ref uint lpcbData);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegSetValueExW(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey, string? lpValueName,
        int reserved, uint dwType, byte[] lpData, uint cbData);

    /// <summary>
    /// ERROR_MORE_DATA means the buffer was too small; ERROR_FILE_NOT_FOUND means the value no
    /// longer exists.
    /// </summary>
    private const int ErrorMoreData = 234, ErrorFileNotFound = 2;

    // ---- encode / decode ----

    public static byte[] Encode(RegSnapshot s) =>
        JsonSerializer.SerializeToUtf8Bytes(s, Json);

    /// <summary>
    /// Returns null rather than throwing for any blob that is empty, oversized, malformed, of
    /// another version, or outside HKCU/HKLM.
    /// </summary>
    public static RegSnapshot? Decode(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0 || bytes.Length > MaxEncodedBytes) return null;
        try
        {
            var snap = JsonSerializer.Deserialize<RegSnapshot>(bytes, Json);
            if (snap is null || snap.V != 1 || snap.SubKeys is null) return null;
            if (snap.Hive is not ("HKCU" or "HKLM")) return null;
            if (!ValidPath(snap.KeyPath)) return null;
            // One counter runs through the top-level values and every nested tree, so MaxValues
            // caps the snapshot as a whole, not each key.
            var count = 0;
            if (!ValidValues(snap.Values, ref count)) return null;
            foreach (var t in snap.SubKeys)
                if (!ValidTree(t, 1, ref count)) return null;
            return snap;
        }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>
    /// Rejects empty, leading, trailing or doubled separators, forward slashes, NULs and "." or
    /// ".." segments, so a restore cannot step outside the named key.
    /// </summary>
    private static bool ValidPath(string p) =>
        !string.IsNullOrWhiteSpace(p) && p.Length < 512
        && !p.StartsWith('\\') && !p.EndsWith('\\') && !p.Contains("\\\\")
        && p.IndexOfAny(['\0', '/']) < 0
        && p.Split('\\').All(seg => seg.Length > 0 && seg != "." && seg != "..");

    /// <summary>
    /// The empty string is allowed here because it names a key's default value.
    /// </summary>
    private static bool ValidName(string? n) =>
        n is not null && n.Length < 256 && n.IndexOf('\0') < 0;

    private static bool ValidValues(List<RegValue>? vals, ref int count)
    {
        if (vals is null) return false;
        foreach (var v in vals)
        {
            if (v is null || !ValidName(v.Name) || v.Data is null || v.Data.Length > MaxDataBytes)
                return false;
            // Type codes 0 through 11 are accepted; anything larger fails the whole snapshot.
            if (v.Type > 11) return false; // no registry type above REG_QWORD
            if (++count > MaxValues) return false;
        }
        return true;
    }

    /// <summary>
    /// Depth starts at 1 for direct sub-keys of the snapshot key, matching ReadTree, so a tree
    /// captured at MaxDepth still validates.
    /// </summary>
    private static bool ValidTree(RegTree? t, int depth, ref int count)
    {
        if (t is null || depth > MaxDepth) return false;
        if (string.IsNullOrEmpty(t.Name) || !ValidName(t.Name)
            || t.Name.Contains('\\') || t.Name is "." or "..")
            return false;
        if (t.SubKeys is null || !ValidValues(t.Values, ref count)) return false;
        foreach (var k in t.SubKeys)
            if (!ValidTree(k, depth + 1, ref count)) return false;
        return true;
    }

    /// <summary>True when both snapshots hold the same key, values and
    /// sub-key trees.</summary>
    public static bool SameContent(RegSnapshot a, RegSnapshot b) =>
        a.Hive == b.Hive && a.KeyPath.Equals(b.KeyPath, StringComparison.OrdinalIgnoreCase)
        && SameValues(a.Values, b.Values) && SameTrees(a.SubKeys, b.SubKeys);

    /// <summary>
    /// Order-insensitive match; it relies on names being unique within a list, which Capture
    /// ensures through Distinct.
    /// </summary>
    private static bool SameValues(List<RegValue> a, List<RegValue> b) =>
        a.Count == b.Count && a.All(x => b.Any(y => x.SameAs(y)));

    private static bool SameTrees(List<RegTree> a, List<RegTree> b) =>
        a.Count == b.Count && a.All(x => b.Any(y => y.Name.Equals(x.Name, StringComparison.OrdinalIgnoreCase)
            && SameValues(x.Values, y.Values) && SameTrees(x.SubKeys, y.SubKeys)));

    /// <summary>The user-facing line: exactly what a Restore would bring back.</summary>
    public static string Describe(RegSnapshot s)
    {
        var parts = new List<string>();
        if (s.Values.Count > 0)
            parts.Add(s.Values.Count == 1
                ? $"1 value ({s.Values[0].Name})"
                : $"{s.Values.Count} values ({string.Join(", ", s.Values.Select(v => v.Name))})");
        if (s.SubKeys.Count > 0)
            parts.Add(s.SubKeys.Count == 1
                ? $"1 sub-key ({s.SubKeys[0].Name})"
                : $"{s.SubKeys.Count} sub-keys ({string.Join(", ", s.SubKeys.Select(k => k.Name))})");
        return $"{string.Join(" and ", parts)} under {s.Hive}\\{s.KeyPath}";
    }

    // ---- capture / restore / remove ----

    public static RegistryKey? OpenHive(string hive) =>
        RegistryKey.OpenBaseKey(hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
            RegistryView.Registry64);

    /// <summary>Capture the named values and sub-key trees under hive\keyPath.</summary>
    public static RegSnapshot Capture(string hive, string keyPath,
        IEnumerable<string> valueNames, IEnumerable<string> subKeyNames)
    {
        // Always the 64-bit view, so a snapshot restores to the same physical key whatever the
        // process bitness.
        using var baseKey = OpenHive(hive)!;
        using var k = baseKey.OpenSubKey(keyPath);
        var snap = new RegSnapshot { Hive = hive, KeyPath = keyPath };
        // A missing key yields an empty snapshot instead of an error.
        if (k is null) return snap;
        // Only names that exist now are read; requested names that are absent are silently
        // skipped.
        var present = new HashSet<string>(k.GetValueNames(), StringComparer.OrdinalIgnoreCase);
        foreach (var name in valueNames.Distinct(StringComparer.OrdinalIgnoreCase))
            if (present.Contains(name))
            {
                var v = ReadRaw(k, name);
                if (v is not null) snap.Values.Add(v);
            }
        var subs = new HashSet<string>(k.GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);
        foreach (var sub in subKeyNames.Distinct(StringComparer.OrdinalIgnoreCase))
            if (subs.Contains(sub)) snap.SubKeys.Add(ReadTree(k, sub, 1));
        return snap;
    }

    private static RegTree ReadTree(RegistryKey parent, string name, int depth)
    {
        // Throws when a sub-key is deleted between enumeration and open, so a half-read tree is
        // never stored.
        using var k = parent.OpenSubKey(name)
                      ?? throw new IOException($"sub-key vanished: {name}");
        var t = new RegTree { Name = name };
        foreach (var v in k.GetValueNames())
        {
            var rv = ReadRaw(k, v);
            if (rv is not null) t.Values.Add(rv);
        }
        // Recursion stops at MaxDepth; a tree with keys deeper than that cannot be captured.
        if (depth < MaxDepth)
            foreach (var sub in k.GetSubKeyNames())
                t.SubKeys.Add(ReadTree(k, sub, depth + 1));
        else if (k.SubKeyCount > 0)
            throw new IOException($"sub-key tree too deep: {name}");
        return t;
    }

    /// <summary>Write captured content back: every value with its original type
    /// and bytes, every sub-key tree. Creates the key if it was removed.</summary>
    public static void Restore(RegSnapshot s)
    {
        using var baseKey = OpenHive(s.Hive)!;
        // CreateSubKey also opens an existing key, so restoring over live content overwrites
        // matching values and keeps the rest.
        using var k = baseKey.CreateSubKey(s.KeyPath, writable: true)
                      ?? throw new IOException($"cannot open {s.KeyPath}");
        foreach (var v in s.Values) WriteRaw(k, v);
        foreach (var t in s.SubKeys) WriteTree(k, t);
    }

    private static void WriteTree(RegistryKey parent, RegTree t)
    {
        using var k = parent.CreateSubKey(t.Name, writable: true)
                      ?? throw new IOException($"cannot create {t.Name}");
        foreach (var v in t.Values) WriteRaw(k, v);
        foreach (var sub in t.SubKeys) WriteTree(k, sub);
    }

    /// <summary>Delete exactly the named values and sub-key trees; the key
    /// itself and everything else stay. Returns how many succeeded.</summary>
    public static int Remove(RegSnapshot s)
    {
        using var baseKey = OpenHive(s.Hive)!;
        using var k = baseKey.OpenSubKey(s.KeyPath, writable: true);
        if (k is null) return 0;
        var removed = 0;
        // Counts only items that existed before deletion, so a repeated Remove returns 0.
        foreach (var v in s.Values)
            if (k.GetValueNames().Contains(v.Name, StringComparer.OrdinalIgnoreCase))
            {
                k.DeleteValue(v.Name, throwOnMissingValue: false);
                removed++;
            }
        foreach (var t in s.SubKeys)
            if (k.GetSubKeyNames().Contains(t.Name, StringComparer.OrdinalIgnoreCase))
            {
                k.DeleteSubKeyTree(t.Name, throwOnMissingSubKey: false);
                removed++;
            }
        return removed;
    }

    // ---- raw value codec (type tag + exact bytes, both directions) ----

    public static RegValue? ReadRaw(RegistryKey k, string name)
    {
        var len = 0u;
        // A null name addresses the default value, which .NET reports as the empty string.
        var rc = RegQueryValueExW(k.Handle, name.Length == 0 ? null : name,
            nint.Zero, out var type, null, ref len);
        if (rc == ErrorFileNotFound) return null;
        if (rc is not (0 or ErrorMoreData)) throw new IOException($"RegQueryValueEx {name}: {rc}");
        // The value can grow between the size probe and the read; retry sized.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var buf = new byte[(int)len];
            rc = RegQueryValueExW(k.Handle, name.Length == 0 ? null : name,
                nint.Zero, out type, buf, ref len);
            if (rc == 0)
                return new RegValue(name, type,
                    len == buf.Length ? buf : buf[..(int)len]);
            if (rc != ErrorMoreData) throw new IOException($"RegQueryValueEx {name}: {rc}");
        }
        throw new IOException($"RegQueryValueEx {name}: value keeps changing");
    }

    public static void WriteRaw(RegistryKey k, RegValue v)
    {
        // Data is written unchanged with its stored type, bypassing any conversion
        // RegistryKey.SetValue would apply.
        var rc = RegSetValueExW(k.Handle, v.Name.Length == 0 ? null : v.Name,
            0, v.Type, v.Data, (uint)v.Data.Length);
        if (rc != 0) throw new IOException($"RegSetValueEx {v.Name}: {rc}");
    }

    /// <summary>Build a REG_SZ (or REG_EXPAND_SZ) value: UTF-16 plus terminator.</summary>
    public static RegValue Sz(string name, string text, bool expand = false) =>
        new(name, (uint)(expand ? 2 : 1),
            Encoding.Unicode.GetBytes(text + "\0"));

    /// <summary>Build a REG_DWORD value.</summary>
    public static RegValue Dword(string name, int value) =>
        new(name, 4, BitConverter.GetBytes(value));
}
