using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Belrivel.Core;

/// <summary>
/// The admin-only store under %ProgramData%\Belrivel\undo, one sub-folder per area. Elevated helpers
/// keep what an undo needs here, so a normal user process cannot swap a backup for one of its own.
/// </summary>
public static class AdminBackup
{
    public static string RootDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belrivel", "undo");

    /// <summary>A plain file name: letters, digits, '.', '_' and '-', at most 128 characters, no "..".</summary>
    public static bool IsSafeName(string? name) =>
        !string.IsNullOrEmpty(name) && name.Length <= 128 && !name.Contains("..") && name[0] != '.'
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');

    /// <summary>Creates or re-secures the store (owner and full control: Administrators and SYSTEM only).
    /// Null when it is a link or cannot be prepared.</summary>
    public static string? EnsureDir()
    {
        try
        {
            // Only RootDir gets its own ACL. The parent Belrivel folder is created with whatever
            // it inherits.
            var parent = Path.GetDirectoryName(RootDir)!;
            foreach (var p in new[] { parent, RootDir })
            {
                var fi = new DirectoryInfo(p);
                // Both levels are checked before anything is written. A link at either level makes
                // the store unusable rather than sending writes somewhere else.
                if (fi.Exists && fi.Attributes.HasFlag(FileAttributes.ReparsePoint))
                { Log.Write("adminbackup", "folder is a link - not used: " + p); return null; }
                if (p == parent) { fi.Create(); continue; }
                var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var acl = new DirectorySecurity();
                acl.SetOwner(admins);
                // Inherited rules are cut off and not copied, so only the two rules below apply.
                acl.SetAccessRuleProtection(true, false);
                foreach (var who in new[] { admins, system })
                    acl.AddAccessRule(new FileSystemAccessRule(who, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                // An existing folder has its owner and ACL replaced on every call, which resets
                // any change made since. Without elevation this throws and the method returns
                // null.
                if (!fi.Exists) fi.Create(acl);
                else fi.SetAccessControl(acl);
            }
            return RootDir;
        }
        catch (Exception ex) { Log.Write("adminbackup", "store unavailable: " + ex.Message); return null; }
    }

    private static string? PathOf(string area, string name, bool create)
    {
        // IsSafeName allows no separator and no "..", so the result stays exactly one level under
        // the area folder.
        if (!IsSafeName(area) || !IsSafeName(name)) return null;
        // Reads neither create nor re-secure the store. A missing file gives null, or nothing to
        // delete.
        var root = create ? EnsureDir() : RootDir;
        if (root == null) return null;
        var dir = Path.Combine(root, area);
        if (create) Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    public static bool Save(string area, string name, byte[] data)
    {
        // False only for a rejected name or an unavailable store. Write and move errors propagate.
        var path = PathOf(area, name, true);
        if (path == null) return false;
        // The bytes go to a side file first and then replace the target, so a reader never sees a
        // half-written backup.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, true);
        return true;
    }

    public static byte[]? Load(string area, string name)
    {
        var path = PathOf(area, name, false);
        return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public static void Delete(string area, string name)
    {
        var path = PathOf(area, name, false);
        if (path != null && File.Exists(path)) File.Delete(path);
    }

    public static bool SaveText(string area, string name, string text) => Save(area, name, System.Text.Encoding.UTF8.GetBytes(text));

    public static string? LoadText(string area, string name) =>
        Load(area, name) is { } b ? System.Text.Encoding.UTF8.GetString(b) : null;

    /// <summary>A registry value as it was: Present false when the value (or its key) did not exist.</summary>
    public sealed record RegValueCapture(bool Present, RegistryValueKind Kind, object Data);

    /// <summary>Encodes a value, or its absence, so RestoreRegistryValue can put it back exactly.</summary>
    public static byte[] CaptureRegistryValue(RegistryHive hive, string key, string value)
    {
        // The 64-bit view makes a 32-bit process see the same keys as a 64-bit one. Restore uses
        // the same view.
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var k = root.OpenSubKey(key);
        // An ExpandString keeps its %VAR% text unexpanded, so a restore writes back what was
        // stored. A missing key or value gives null and is recorded as absent.
        var data = k?.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        var o = new JsonObject { ["present"] = data != null };
        if (data != null)
        {
            var kind = k!.GetValueKind(value);
            o["kind"] = (int)kind;
            // Binary is kept as base64, so {1,2,3} becomes "AQID". The stored kind decides how the
            // data is decoded.
            o["data"] = data switch
            {
                int i => JsonValue.Create(i),
                long l => JsonValue.Create(l),
                string s => JsonValue.Create(s),
                string[] m => new JsonArray(m.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()),
                byte[] b => JsonValue.Create(Convert.ToBase64String(b)),
                _ => JsonValue.Create(data.ToString()),
            };
        }
        return System.Text.Encoding.UTF8.GetBytes(o.ToJsonString());
    }

    public static RegValueCapture DecodeRegValue(byte[] encoded)
    {
        var o = JsonNode.Parse(encoded)!.AsObject();
        if (o["present"]?.GetValue<bool>() != true) return new(false, RegistryValueKind.None, "");
        var kind = (RegistryValueKind)o["kind"]!.GetValue<int>();
        var d = o["data"]!;
        object data = kind switch
        {
            RegistryValueKind.DWord => d.GetValue<int>(),
            RegistryValueKind.QWord => d.GetValue<long>(),
            RegistryValueKind.MultiString => d.AsArray().Select(x => x!.GetValue<string>()).ToArray(),
            RegistryValueKind.Binary => Convert.FromBase64String(d.GetValue<string>()),
            _ => d.GetValue<string>(),
        };
        return new(true, kind, data);
    }

    /// <summary>Writes the captured value back, or deletes the value when it was absent at capture.</summary>
    public static void RestoreRegistryValue(RegistryHive hive, string key, string value, byte[] encoded)
    {
        var v = DecodeRegValue(encoded);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        if (!v.Present)
        {
            using var existing = root.OpenSubKey(key, true);
            // A value that is already gone is not an error. A missing key stays missing.
            existing?.DeleteValue(value, false);
            return;
        }
        // The key is recreated if it was deleted after capture.
        using var k = root.CreateSubKey(key, true);
        k.SetValue(value, v.Data, v.Kind);
    }
}
