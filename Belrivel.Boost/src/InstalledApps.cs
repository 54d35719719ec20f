/*
 * Gathers installed applications from the registry uninstall keys and, on request, from Store
 * packages read through PowerShell, then merges them into one list sorted by name and offers ways
 * to remove them. ListAsync runs ListWin32 and ListStoreAsync on a pool thread; a failure in
 * either source is logged, the other source's entries are still returned, and cancellation
 * propagates. Store entries take their name and publisher from the package manifest when it holds
 * literal text, and otherwise from a prettified package name and the certificate common name.
 * MeasureMissing fills in sizes afterwards by measuring install folders. Registry apps are removed
 * through ParseUninstall and StartWin32Uninstall, and Win32Gone reports whether their key has
 * disappeared; packages are removed through RemoveStoreAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// Everything installed — classic Win32 apps from the uninstall registry keys plus UWP/Store packages — with
/// enough metadata for the Applications page to show a real list (name, publisher, version, install date,
/// size) and to remove an app: the app's own uninstall string for Win32 (MsiExec uninstall for MSI products),
/// `Remove-AppxPackage` for Store packages.
/// </summary>
static class InstalledApps
{
    const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// On 64-bit Windows, 32-bit programs register under this WOW6432Node view.
    /// </summary>
    const string UninstallPathWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    public static Task<IReadOnlyList<AppEntry>> ListAsync(bool includeStore, CancellationToken ct)
        => Task.Run<IReadOnlyList<AppEntry>>(async () =>
        {
            var list = new List<AppEntry>();
            try { list.AddRange(ListWin32(ct)); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { Log.Error("boost.apps.win32", e); }
            if (includeStore)
            {
                try { list.AddRange(await ListStoreAsync(ct)); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Log.Error("boost.apps.store", e); }
            }
            // Sorting is culture-aware and ignores case, so registry and Store entries interleave
            // by name.
            return list.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }, ct);

    static List<AppEntry> ListWin32(CancellationToken ct)
    {
        var result = new List<AppEntry>();
        // The key is "name|version", so an app listed in several roots with the same name and
        // version appears once. The first root in the array order below wins: 64-bit HKLM, then
        // the WOW view, then HKCU.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // DisplayName|Version
        foreach (var (root, path, rootName) in new[]
        {
            (Microsoft.Win32.Registry.LocalMachine, UninstallPath, "HKLM"),
            (Microsoft.Win32.Registry.LocalMachine, UninstallPathWow, "HKLM"),
            (Microsoft.Win32.Registry.CurrentUser, UninstallPath, "HKCU"),
        })
        {
            ct.ThrowIfCancellationRequested();
            using var baseKey = root.OpenSubKey(path);
            // A root that lacks the path is skipped.
            if (baseKey is null) continue;
            foreach (var sub in baseKey.GetSubKeyNames())
            {
                // Each subkey gets its own try, so one unreadable entry is logged and skipped
                // without losing the rest.
                try
                {
                    using var k = baseKey.OpenSubKey(sub);
                    if (k is null) continue;
                    var name = (k.GetValue("DisplayName") as string)?.Trim();
                    if (string.IsNullOrEmpty(name) || k.GetValue("SystemComponent") is int sc && sc == 1) continue;
                    // Entries that name a parent key are sub-components of another product.
                    if (k.GetValue("ParentKeyName") is string parent && parent.Length > 0) continue;   // a sub-component
                    // A ReleaseType such as "Security Update" or "Hotfix" marks a patch rather
                    // than an app.
                    if (k.GetValue("ReleaseType") is string rt && (rt.Contains("Update", StringComparison.OrdinalIgnoreCase) ||
                        rt.Contains("Hotfix", StringComparison.OrdinalIgnoreCase))) continue;
                    var version = (k.GetValue("DisplayVersion") as string)?.Trim() ?? "";
                    // The duplicate check runs after the filters, so a filtered-out entry never
                    // claims a name and version.
                    if (!seen.Add(name + "|" + version)) continue;

                    DateTime? date = null;
                    // Only an exact yyyyMMdd string parses; any other format leaves the date null.
                    if (k.GetValue("InstallDate") is string ds &&
                        DateTime.TryParseExact(ds.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var d))
                        date = d;
                    long size = 0;
                    // EstimatedSize is in KB: 2048 becomes 2,097,152 bytes. The cast to long comes
                    // before the multiply, because an int product would overflow above 2,097,151
                    // KB.
                    if (k.GetValue("EstimatedSize") is int est && est > 0) size = (long)est * 1024;

                    result.Add(new AppEntry
                    {
                        Name = name,
                        Publisher = (k.GetValue("Publisher") as string)?.Trim() ?? "",
                        Version = version,
                        InstallDate = date,
                        SizeBytes = size,
                        UninstallString = (k.GetValue("UninstallString") as string)?.Trim(),
                        QuietUninstallString = (k.GetValue("QuietUninstallString") as string)?.Trim(),
                        ModifyPath = (k.GetValue("ModifyPath") as string)?.Trim(),
                        InstallLocation = (k.GetValue("InstallLocation") as string)?.Trim().Trim('"'),
                        RegistryKey = rootName + "\\" + path + "\\" + sub,
                    });
                }
                catch (Exception e) { Log.Write("boost.apps.win32", sub + ": " + e.Message); }
            }
        }
        return result;
    }

    static async Task<List<AppEntry>> ListStoreAsync(CancellationToken ct)
    {
        var result = new List<AppEntry>();
        // The pipeline drops framework packages, system-signed packages and non-removable packages
        // before converting the rest to compact JSON.
        var (code, output) = await Shell.PowerShellAsync(
            "Get-AppxPackage | Where-Object { -not $_.IsFramework -and $_.SignatureKind -ne 'System' -and -not $_.NonRemovable } " +
            "| Select-Object Name,PackageFullName,PackageFamilyName,Publisher,Version,InstallLocation,SignatureKind " +
            "| ConvertTo-Json -Compress", ct, timeoutMs: 60_000);
        output = output.Trim();
        // A non-zero exit, empty output, or output that does not begin like JSON yields no Store
        // apps. At most the first 200 characters are logged.
        if (code != 0 || output.Length == 0 || (output[0] != '[' && output[0] != '{'))
        {
            if (output.Length > 0) Log.Write("boost.apps.store", "Get-AppxPackage: " + output[..Math.Min(200, output.Length)]);
            return result;
        }
        using var doc = JsonDocument.Parse(output);
        // When only one package matches, ConvertTo-Json emits a single object instead of an array,
        // so both shapes are handled.
        foreach (var el in doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToArray() : new[] { doc.RootElement })
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Missing or non-string properties read as "", which the checks below treat as
                // absent.
                string S(string p) => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                var full = S("PackageFullName");
                if (full.Length == 0) continue;
                var loc = S("InstallLocation");
                var (manName, manPublisher) = ReadManifest(loc);
                DateTime? date = null;
                // The install folder's creation time, truncated to the day, stands in for the
                // install date; any failure leaves it null.
                try { if (loc.Length > 0 && Directory.Exists(loc)) date = Directory.GetCreationTime(loc).Date; } catch { }
                result.Add(new AppEntry
                {
                    Name = manName ?? Prettify(S("Name")),
                    Publisher = manPublisher ?? CommonName(S("Publisher")),
                    Version = S("Version"),
                    InstallDate = date,
                    IsStore = true,
                    InstallLocation = loc.Length > 0 ? loc : null,
                    PackageFullName = full,
                    PackageFamilyName = S("PackageFamilyName"),
                });
            }
            catch (Exception e) { Log.Write("boost.apps.store", e.Message); }
        }
        return result;
    }

    /// <summary>Reads DisplayName / PublisherDisplayName from the store package manifest when they're real
    /// strings (e.g. "Microsoft Corporation") rather than resource tags ("ms-resource:AppName").</summary>
    static (string? display, string? publisher) ReadManifest(string installLocation)
    {
        try
        {
            if (string.IsNullOrEmpty(installLocation)) return (null, null);
            var manifest = Path.Combine(installLocation, "AppxManifest.xml");
            if (!File.Exists(manifest)) return (null, null);
            var doc = XDocument.Load(manifest);
            // Elements are matched by local name, so the manifest's XML namespace does not matter.
            var props = doc.Root?.Elements().FirstOrDefault(el => el.Name.LocalName == "Properties");
            static string? ReadProp(string local, XElement? p)
            {
                var v = p?.Elements().FirstOrDefault(el => el.Name.LocalName == local)?.Value?.Trim();
                // Returning null for empty values or ms-resource references makes the caller fall
                // back to the package name or certificate.
                return string.IsNullOrEmpty(v) || v.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase) ? null : v;
            }
            return (ReadProp("DisplayName", props), ReadProp("PublisherDisplayName", props));
        }
        catch { return (null, null); }
    }

    internal static string Prettify(string id)
    {   // "Microsoft.ZuneVideo" → "Zune Video"
        if (string.IsNullOrEmpty(id)) return id;
        var tail = id.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var last = tail.Length > 1 ? tail[^1] : id;
        // A final segment of one or two characters is joined to the one before it:
        // "Vendor.Photos.3D" gives "Photos 3D".
        if (tail.Length > 1 && last.Length <= 2) last = tail[^2] + " " + last;
        var spaced = AddSpaces(last);
        return spaced.Length > 0 ? spaced : id;
    }
    /// <summary>
    /// A space is inserted only between a lowercase letter and an uppercase one, so "ZuneVideo"
    /// becomes "Zune Video" while "HTMLViewer" stays unchanged.
    /// </summary>
    static string AddSpaces(string s) => Regex.Replace(s, @"(?<=[a-z])(?=[A-Z])", " ");
    static string CommonName(string dn)
    {   // "CN=Microsoft Corporation, O=..." → "Microsoft Corporation"
        var m = Regex.Match(dn ?? "", @"CN=([^,]+)");
        // The text after the first "CN=" up to a comma is used, with quotes and spaces trimmed;
        // without a CN the input is returned unchanged.
        return m.Success ? m.Groups[1].Value.Trim('"', ' ') : dn ?? "";
    }

    /// <summary>Folder size for entries missing one.</summary>
    internal static void MeasureMissing(IEnumerable<AppEntry> apps, CancellationToken ct)
    {
        foreach (var a in apps)
        {
            if (ct.IsCancellationRequested) return;
            // Only entries with no size and a known folder are measured; Store entries always
            // start at zero.
            if (a.SizeBytes <= 0 && !string.IsNullOrEmpty(a.InstallLocation))
            {
                try
                {
                    if (!Directory.Exists(a.InstallLocation)) continue;
                    a.SizeBytes = FileOps.Measure(a.InstallLocation, ct).Item1;
                }
                catch (OperationCanceledException) { return; }
                catch { }
            }
        }
    }

    // ---- uninstall ----------------------------------------------------------

    /// <summary>An uninstall command split into (filePath, arguments) without losing the quoted path — what
    /// Process.Start and ProcessStartInfo.FileName+Arguments expect.</summary>
    internal static (string file, string args)? ParseUninstall(string cmd)
    {
        if (string.IsNullOrWhiteSpace(cmd)) return null;
        // Variables such as %ProgramFiles% are expanded before parsing.
        cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
        var msi = MsiGuid.Match(cmd);
        // Any msiexec /I or /X command for a product GUID becomes /X with the GUID uppercased.
        if (msi.Success) return ("msiexec.exe", "/X" + msi.Groups[1].Value.ToUpperInvariant());   // "msiexec /I{GUID}" = reinstall UI
        if (cmd.StartsWith('"'))
        {
            var second = cmd.IndexOf('"', 1);
            // The file is the text between the first two quotes and the rest is the arguments. An
            // unclosed quote, or an empty pair "", returns null.
            return second > 1 ? (cmd[1..second], cmd[(second + 1)..].Trim()) : null;
        }
        int idx = 0;
        while ((idx = cmd.IndexOf(".exe", idx, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            string candidate = cmd[..(idx + 4)];
            if (File.Exists(candidate) || !candidate.Contains('\\'))   // a real path, or a PATH-resolvable name (msiexec)
                return (candidate, cmd[(idx + 4)..].Trim());
            idx += 4;
        }
        int sp = cmd.IndexOf(' ');
        var f = sp < 0 ? cmd : cmd[..sp];
        // With no ".exe", the text splits at the first space. Because && binds tighter than ||,
        // the first token is accepted if it has no path separators or colon, or if it exists as a
        // file.
        return f.Length > 0 && f.IndexOfAny(new[] { '\\', '/', ':' }) < 0 || File.Exists(f) ? (f, sp < 0 ? "" : cmd[(sp + 1)..].Trim()) : null;
    }

    /// <summary>Runs the app's own uninstaller.</summary>
    internal static Process? StartWin32Uninstall(AppEntry app)
    {
        // ModifyPath is used only when UninstallString is missing or cannot be parsed.
        var cmd = ParseUninstall(app.UninstallString) ?? ParseUninstall(app.ModifyPath);   // fall back to the "repair/modify" uninstaller
        if (cmd is null) throw new InvalidOperationException("no usable uninstall command");
        // Shell execution resolves bare names such as msiexec.exe.
        return Process.Start(new ProcessStartInfo(cmd.Value.file, cmd.Value.args) { UseShellExecute = true });
    }

    /// <summary>True once the registry key the app was uninstalled through is gone.</summary>
    internal static bool Win32Gone(AppEntry app)
    {
        var p = app.RegistryKey;
        if (p is null) return false;
        try
        {
            var root = p.StartsWith(@"HKCU\", StringComparison.Ordinal) ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine;
            // Dropping the first five characters removes the "HKLM\" or "HKCU\" prefix written by
            // ListWin32. A failure to open returns false, so the app counts as still present.
            using var k = root.OpenSubKey(p[5..]);
            return k is null;
        }
        catch { return false; }
    }

    /// <summary>Removes a UWP/Store package through PowerShell, after checking that its full name contains
    /// only safe characters.</summary>
    internal static async Task<(bool ok, string message)> RemoveStoreAsync(AppEntry app, CancellationToken ct)
    {
        var fullName = app.PackageFullName ?? "";
        // Only letters, digits and . _ ~ - are allowed, so the name cannot contain a quote that
        // would end the single-quoted PowerShell literal.
        if (!PackageNameOk.IsMatch(fullName)) return (false, "This app's package name looks unusual, so Belrivel didn't touch it.");
        var (code, output) = await Shell.PowerShellAsync(
            $"$ErrorActionPreference='Stop'; try {{ Remove-AppxPackage -Package '{fullName}'; 'OK' }} catch {{ $_.Exception.Message; exit 1 }}",
            ct, timeoutMs: 180_000);
        // On failure, the first line of output serves as the message.
        return code == 0 ? (true, "Removed.") : (false, output.Trim().Split('\n').FirstOrDefault()?.Trim() ?? "Windows could not remove it.");
    }

    static readonly Regex PackageNameOk = new(@"^[A-Za-z0-9._~\-]+$", RegexOptions.Compiled);
    /// <summary>
    /// This matches msiexec, an optional .exe and closing quote, whitespace, then any other
    /// switches up to /I or /X followed by a braced 36-character GUID, ignoring case.
    /// </summary>
    static readonly Regex MsiGuid = new(@"msiexec(?:\.exe)?""?\s.*?/[IX]\s*(\{[0-9A-Fa-f\-]{36}\})", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
