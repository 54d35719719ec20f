using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Belrivel.Core;

namespace Belrivel.Shield;

/// <summary>
/// Every hosts-file edit Belrivel makes: built, reversed, and able to prove that a backup handed to it
/// is the one it offered. Two entry points run elevated: <see cref="HandleElevated"/> (on/refresh/off/restore)
/// and <see cref="HandleUndo"/> (restore or off only).
///
/// Security rules, in order of how bad a wrong decision would be:
/// 1. The file is read and written as <b>Latin-1</b> (ISO-8859-1), never as UTF-8. Latin-1 maps every
///    byte 0-255 to the same code point both ways, so a BOM or any other byte outside Belrivel's block
///    survives untouched, byte for byte.
/// 2. A restore is honoured only when the SHA-256 of the backup matches the digest Belrivel offered - so a
///    file swapped in before the user confirms is refused - and only when the backup is plain text, so
///    a swapped-in binary blob never becomes the system's hosts file.
/// 3. The section replaced is the one opened by the <c>begin</c> marker and closed by the <c>end</c>
///    marker; it ends early at the first line that is neither a <c>0.0.0.0 host</c> entry nor the
///    comment Belrivel writes under the marker. Everything else in the file is copied through byte for byte.
/// 4. On every run a backup is written <i>before</i> the file is touched, so an interrupted edit still
///    leaves a recoverable copy of what was there.
/// </summary>
public static class HostsEditor
{
    /// <summary>Marker that opens the managed section in the hosts file.</summary>
    public const string BeginMarker = "# >>> Belrivel Web Shield (do not edit)";
    /// <summary>Marker that closes the managed section in the hosts file.</summary>
    public const string EndMarker = "# <<< Belrivel Web Shield";
    /// <summary>File name of the prepared blocking list in the user's cache folder.</summary>
    public const string ListFileName = "shield_hosts.txt";
    /// <summary>Copy of the feed whose signature has been verified - the blocking list is checked against it.</summary>
    public const string FeedCopyName = "shield_feed.json";
    /// <summary>Detached signature of the feed copy.</summary>
    public const string FeedCopySigName = "shield_feed.json.sig";
    /// <summary>Most recent backup of the hosts file, written in the backup folder.</summary>
    public const string BackupName = "hosts.before_last_change";
    /// <summary>Copy of the hosts file taken before Belrivel's first change; never overwritten.</summary>
    public const string OriginalName = "hosts.original";
    /// <summary>Hard cap on entries taken from a list file.</summary>
    public const int MaxEntries = 50_000;
    /// <summary>Hard cap on the size of the prepared list file that is read.</summary>
    public const long MaxListBytes = 4_194_304;
    /// <summary>Hard cap on the size of the hosts file that is read and rewritten.</summary>
    public const long MaxHostsBytes = 16_777_216;

    // Exit codes of the elevated entry points. A caller needs to know WHY an edit refused, because
    // "the backup is stale" has a different fix from "the list was refused".
    /// <summary>The elevated edit went through.</summary>
    public const int ExitOk = 0;
    /// <summary>The command line was malformed.</summary>
    public const int ExitBadArgs = 3;
    /// <summary>The list was refused - nothing was written.</summary>
    public const int ExitBadList = 4;
    /// <summary>The write (or the pre-write backup) failed.</summary>
    public const int ExitWriteFailed = 5;
    /// <summary>The restore was refused - the backup changed since it was offered, or it is not text.</summary>
    public const int ExitBackupInvalid = 6;
    /// <summary>No safe backup folder could be created - the edit was refused rather than written without a backup.</summary>
    public const int ExitNoSafeBackup = 7;

    /// <summary>Absolute path of the hosts file.</summary>
    public static string HostsPath =>
        Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    /// <summary>Where the most recent backup of the hosts file lives - under ProgramData.</summary>
    public static string BackupDirPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belrivel", "shield");

    // ---- Build ------------------------------------------------------------

    /// <summary>
    /// The managed section, markers included, every line terminated with <paramref name="nl"/> -
    /// mixed endings would be the first thing anyone reading the file sees.
    /// </summary>
    public static string BuildSection(IReadOnlyCollection<string> domains, DateTime stampUtc, string nl = "\r\n")
    {
        var sb = new StringBuilder(domains.Count * 28 + 200);
        sb.Append(BeginMarker).Append(" | ")
            .Append(domains.Count.ToString(CultureInfo.InvariantCulture)).Append(" sites | updated ")
            .Append(stampUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append(nl);
        sb.Append("# Added by Belrivel (vendor.example). Turn Web Shield off in Belrivel to remove this block.").Append(nl);
        foreach (var d in domains) sb.Append("0.0.0.0 ").Append(d).Append(nl);
        sb.Append(EndMarker).Append(nl);
        return sb.ToString();
    }

    /// <summary>
    /// Line range of the managed section: from the opening marker to the closing one. A line that is
    /// neither an entry nor Belrivel's comment ends the section before it; without a closing marker the
    /// section runs to the end of the file.
    /// </summary>
    private static (int First, int Last)? Locate(IReadOnlyList<string> lines)
    {
        var first = -1;
        for (int i = 0; i < lines.Count; i++)
            if (lines[i].TrimEnd('\r').StartsWith(BeginMarker, StringComparison.Ordinal)) { first = i; break; }
        if (first < 0)
            return null;
        for (int i = first + 1; i < lines.Count; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (line.StartsWith(EndMarker, StringComparison.Ordinal))
                return (first, i);
            if (!line.StartsWith("0.0.0.0 ", StringComparison.Ordinal) &&
                !line.StartsWith("# Added by Belrivel", StringComparison.Ordinal))
                return (first, i - 1);
        }
        return (first, lines.Count - 1);
    }

    private static List<string> SplitKeep(string text)
    {
        var lines = new List<string>();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n') continue;
            lines.Add(text.Substring(start, i - start + 1));
            start = i + 1;
        }
        if (start < text.Length) lines.Add(text[start..]);
        return lines;
    }

    /// <summary>What the file says right now - used to answer "what is blocking this site".</summary>
    public static SectionInfo ParseSection(string text)
    {
        var lines = SplitKeep(text);
        var range = Locate(lines.Select(l => l.TrimEnd('\n')).ToList());
        if (range is null)
            return new SectionInfo(false, Array.Empty<string>(), null);
        var (first, last) = range.Value;
        DateTime? written = null;
        var head = lines[first].TrimEnd('\n', '\r');
        var at = head.IndexOf("updated ", StringComparison.Ordinal);
        if (at >= 0 && DateTime.TryParse(head[(at + 8)..].Trim(), CultureInfo.InvariantCulture,
                                     DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
            written = t;
        var domains = new List<string>();
        for (int i = first + 1; i <= last; i++)
        {
            var line = lines[i].TrimEnd('\n', '\r');
            if (line.StartsWith("0.0.0.0 ", StringComparison.Ordinal)) domains.Add(line[8..].Trim());
        }
        return new SectionInfo(true, domains, written);
    }

    /// <summary>
    /// The file with Belrivel's block removed. Removal stops at the same boundary the writer uses, so
    /// every line outside the located section is kept verbatim.
    /// </summary>
    public static string StripSection(string text)
    {
        var lines = SplitKeep(text);
        var range = Locate(lines.Select(l => l.TrimEnd('\n')).ToList());
        if (range is null)
            return text;
        var (first, last) = range.Value;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < lines.Count; i++)
            if (i < first || i > last) sb.Append(lines[i]);
        return sb.ToString();
    }

    // ---- Apply ------------------------------------------------------------

    /// <summary>
    /// Replace the managed block in <paramref name="original"/>, or remove it (<paramref name="section"/>
    /// null). Everything outside the block is kept verbatim.
    /// </summary>
    public static string ApplySection(string original, string? section)
    {
        var lines = SplitKeep(original);
        var range = Locate(lines.Select(l => l.TrimEnd('\n')).ToList());
        var sb = new StringBuilder(original.Length + (section?.Length ?? 0));
        if (range is not null)
        {
            var (first, last) = range.Value;
            for (int i = 0; i < first; i++) sb.Append(lines[i]);
            if (section is not null) sb.Append(section);
            for (int i = last + 1; i < lines.Count; i++) sb.Append(lines[i]);
        }
        else
        {
            sb.Append(original);
            if (section is not null)
            {
                if (original.Length > 0 && !original.EndsWith('\n')) sb.Append(DetectNewline(original));
                sb.Append(section);
            }
        }
        return sb.ToString();
    }

    /// <summary>The newline the file already uses: LF for an LF-only file, CRLF otherwise.</summary>
    public static string DetectNewline(string text) =>
        text.Contains("\r\n", StringComparison.Ordinal) || !text.Contains('\n') ? "\r\n" : "\n";

    // ---- File I/O (Latin-1, byte exact) ----------------------------------

    /// <summary>ISO-8859-1: byte-for-byte both ways, so a BOM or odd bytes survive the round trip.</summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>Read as Latin-1. The hosts file on stock Windows is ASCII + \r\n, so nothing is lost.</summary>
    public static string ReadText(string path) => Latin1.GetString(File.ReadAllBytes(path));

    /// <summary>Read and parse - used by the unelevated side to show what is blocking a site.</summary>
    public static SectionInfo ReadCurrent()
    {
        try { return ParseSection(ReadText(HostsPath)); }
        catch (Exception ex) { Log.Write("shield.hosts", "read failed: " + ex.Message); return new SectionInfo(false, Array.Empty<string>(), null); }
    }

    /// <summary>
    /// The prepared list: one host name per line, size-capped, and vetted again before anything
    /// reaches the hosts file - invalid names, safe-listed sites and duplicates are rejected.
    /// </summary>
    public static List<string> ReadValidatedList(string path, out int rejected)
    {
        rejected = 0;
        var fi = new FileInfo(path);
        if (!fi.Exists) throw new FileNotFoundException("list file missing", path);
        if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("list file is a link");
        if (fi.Length > MaxListBytes) throw new InvalidDataException("list file too large");
        var set = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        foreach (var raw in File.ReadLines(path, Encoding.ASCII))
        {
            var d = raw.TrimEnd('\r');
            if (d.Length == 0) continue;
            if (d.Length > HostName.MaxLength || !HostName.IsValid(d) || SafeList.IsSafe(d) || !set.Add(d))
            { rejected++; continue; }
            list.Add(d);
            if (list.Count > MaxEntries) throw new InvalidDataException("too many entries");
        }
        return list;
    }
    /// <summary>
    /// The host names the verified feed copy beside the list carries. Null when the copy or its
    /// signature is missing, a link, too large, or does not verify.
    /// </summary>
    public static HashSet<string>? ReadSignedFeedDomains(string listDir)
    {
        try
        {
            var feedPath = Path.Combine(listDir, FeedCopyName);
            var sigPath = Path.Combine(listDir, FeedCopySigName);
            foreach (var p in new[] { feedPath, sigPath })
            {
                var fi = new FileInfo(p);
                if (!fi.Exists || fi.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
            }
            if (new FileInfo(feedPath).Length > FeedSignature.MaxFeedBytes || new FileInfo(sigPath).Length > FeedSignature.MaxSigBytes) return null;
            var feedBytes = File.ReadAllBytes(feedPath);
            var sig = File.ReadAllBytes(sigPath);
            if (!FeedSignature.Verify(feedBytes, sig)) return null;
            if (System.Text.Json.Nodes.JsonNode.Parse(feedBytes) is not System.Text.Json.Nodes.JsonObject o) return null;
            return ThreatFeed.Parse(o).Kinds.Keys.ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            Log.Write("shield.hosts", "signed feed copy unreadable: " + ex.Message);
            return null;
        }
    }

    // ---- Elevated entry point -------------------------------------------

    /// <summary>What the elevated command line says to do, after it has been checked.</summary>
    public enum HostsOp { On, Refresh, Off, RestoreBackup }

    /// <summary>What the managed section holds: whether it is present, its host names, and when it was written.</summary>
    public sealed record SectionInfo(bool Present, IReadOnlyList<string> Domains, DateTime? WrittenUtc);

    /// <summary>A parsed elevated command.</summary>
    public sealed record HostsCommand(HostsOp Op, string? ListPath, string? Hash);

    /// <summary>Summary of the offered backup - its digest, when it was written, and its size.</summary>
    public sealed record BackupInfo(string Hash, DateTime WrittenUtc, long Length);

    private static readonly Regex Sha256Hex = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Parse the elevated command line into an operation, and nothing else. No shell; arguments
    /// arrive as a vector; the list path must be the exact Belrivel cache path. A restore must carry a
    /// well-formed SHA-256, which is what binds it to the backup Belrivel offered - a swapped-in file
    /// fails that check and is refused.
    /// </summary>
    public static HostsCommand? ParseArgs(string[]? args)
    {
        if (args is null || args.Length is < 1 or > 2 || args.Any(a => a is null)) return null;
        switch (args[0])
        {
            case "off" when args.Length == 1:
                return new HostsCommand(HostsOp.Off, null, null);
            case "on":
            case "refresh":
                if (args.Length != 2 || !IsValidListPath(args[1], out var path)) return null;
                return new HostsCommand(args[0] == "on" ? HostsOp.On : HostsOp.Refresh, path, null);
            case "restore_backup" when args.Length == 2 && Sha256Hex.IsMatch(args[1]):
                return new HostsCommand(HostsOp.RestoreBackup, null, args[1]);
            default:
                return null;
        }
    }

    /// <summary>The exact command the restore offer bar is allowed to carry out.</summary>
    public static HostsCommand? ParseUndoArgs(string[]? args)
    {
        var cmd = ParseArgs(args);
        return cmd is { Op: HostsOp.RestoreBackup } or { Op: HostsOp.Off } ? cmd : null;
    }

    /// <summary>
    /// The one path this program will read from an elevated process: <c>...\Belrivel\cache\shield_hosts.txt</c>,
    /// absolute, canonical, no traversal. Anything else - a neighbouring folder, a network path, an
    /// extended-length form - is refused, so the elevated helper can never be aimed at a prepared list
    /// of somebody else's making.
    /// </summary>
    public static bool IsValidListPath(string? path, out string full)
    {
        full = "";
        if (string.IsNullOrEmpty(path) || path.Length is < 8 or > 260) return false;
        // Drive-rooted paths only; a second colon (an alternate data stream) is refused.
        if (!Regex.IsMatch(path, @"^[A-Za-z]:\\", RegexOptions.CultureInvariant)) return false;
        if (path.IndexOf(':', 2) >= 0) return false;
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.IndexOfAny(new[] { '*', '?', '/', '"', '<', '>', '|' }) >= 0)
            return false;
        // Dot segments and segments ending in a dot or space are refused: Windows would trim them.
        if (path.Split('\\').Any(p => p is "." or ".." || p.EndsWith('.') || p.EndsWith(' '))) return false;
        if (path.Contains("\\\\", StringComparison.Ordinal)) return false;
        string fullPath;
        try { fullPath = Path.GetFullPath(path); } catch { return false; }
        if (!string.Equals(fullPath, path, StringComparison.OrdinalIgnoreCase)) return false;   // already canonical
        if (!string.Equals(Path.GetFileName(fullPath), ListFileName, StringComparison.OrdinalIgnoreCase)) return false;
        var parent = Path.GetDirectoryName(fullPath);
        var grandparent = parent is null ? null : Path.GetDirectoryName(parent);
        // The filename alone is not authority; only the exact Belrivel\cache tree is accepted.
        if (!string.Equals(Path.GetFileName(parent), "cache", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(grandparent), "Belrivel", StringComparison.OrdinalIgnoreCase)) return false;
        full = fullPath;
        return true;
    }

    /// <summary>Entry point for the CLI path: <c>on|refresh list|off|restore_backup hash</c>.</summary>
    public static int HandleElevated(string[]? args)
    {
        var cmd = ParseArgs(args);
        if (cmd is null) { Log.Write("shield.hosts", "refused arguments"); return ExitBadArgs; }
        return Execute(cmd);
    }

    /// <summary>Entry point for the GUI's confirmed restore path.</summary>
    public static int HandleUndo(string[]? args)
    {
        var cmd = ParseUndoArgs(args);
        if (cmd is null) { Log.Write("shield.hosts", "refused undo arguments"); return ExitBadArgs; }
        return Execute(cmd);
    }

    private static int Execute(HostsCommand cmd)
    {
        // Backups live in the admin-only folder under ProgramData.
        var shieldDir = AdminBackupDir();

        if (cmd.Op == HostsOp.Off)
            return WriteHosts(HostsPath, shieldDir ?? "", null, false);

        if (cmd.Op == HostsOp.RestoreBackup)
        {
            if (shieldDir is null) return ExitNoSafeBackup;
            return RestoreBackup(HostsPath, shieldDir, cmd.Hash!);
        }

        if (shieldDir is null) return ExitNoSafeBackup;

        // The path already names the file Belrivel wrote; its CONTENTS are still checked - the grammar,
        // SafeList, and the signed feed copy - so a list this program did not write is refused.
        var list = PrepareValidated(cmd.ListPath!, out var code);
        if (list is null) return code;

        return WriteHosts(HostsPath, shieldDir, list, cmd.Op == HostsOp.Refresh);
    }

    /// <summary>
    /// Read the prepared list and check it against everything the shield already knows. Even at a
    /// path Belrivel owns, its contents are treated as untrusted input - filtered through the grammar and
    /// SafeList (no site that is part of how the shield works is ever blocked) - and only then matched
    /// against the signed feed. An empty list writes nothing.
    /// </summary>
    public static List<string>? PrepareValidated(string listPath, out int code)
    {
        code = ExitBadList;
        List<string> list;
        try
        {
            list = ReadValidatedList(listPath, out var rejected);
            if (rejected > 0) Log.Write("shield.hosts", $"rejected {rejected} list lines");
        }
        catch (Exception ex) { Log.Write("shield.hosts", "list refused: " + ex.Message); return null; }

        if (list.Count == 0) return null;   // nothing to write

        // Every entry must appear in the feed copy whose signature verifies.
        var signed = ReadSignedFeedDomains(Path.GetDirectoryName(listPath)!);
        if (signed is null)
        {
            Log.Write("shield.hosts", "list refused: the feed copy is missing or its signature does not verify");
            return null;
        }
        var foreign = list.Count(d => !signed.Contains(d));
        if (foreign > 0)
        {
            Log.Write("shield.hosts", $"list refused: {foreign} entries are not in the signed feed");
            return null;
        }
        code = ExitOk;
        return list;
    }

    /// <summary>
    /// Replace (or remove) Belrivel's block in <paramref name="hostsPath"/>, after writing the backup copy.
    /// <paramref name="domains"/> null removes the block. Flushes the DNS cache afterwards when asked.
    /// </summary>
    public static int WriteHosts(string hostsPath, string shieldDir, IReadOnlyCollection<string>? domains, bool onlyIfChanged, bool flushDns = true)
    {
        try
        {
            var original = File.Exists(hostsPath) ? ReadText(hostsPath) : "";
            var info = ParseSection(original);
            if (domains is not null && onlyIfChanged && info.Present &&
                info.Domains.ToHashSet(StringComparer.Ordinal).SetEquals(domains))
                return ExitOk;   // nothing to do - leave the file (and its mtime) alone

            // Nothing of ours to remove: leave the file alone.
            if (domains is null && !info.Present)
                return ExitOk;

            // Keep a copy first - a rolling one, overwritten on every change (the one the user is
            // offered to restore), and one pinned copy taken before the very first change.
            if (shieldDir.Length > 0)
            {
                try
                {
                    var original_copy = Path.Combine(shieldDir, OriginalName);
                    if (!File.Exists(original_copy) && File.Exists(hostsPath))
                        File.Copy(hostsPath, original_copy);
                    if (File.Exists(hostsPath))
                        File.Copy(hostsPath, Path.Combine(shieldDir, BackupName), true);
                }
                catch (Exception ex)
                {
                    // Adding our block refuses without a backup; removing it proceeds, so the user
                    // is never left with a block they cannot take down.
                    Log.Write("shield.hosts", "backup copy not made: " + ex.Message);
                    if (domains is not null) return ExitWriteFailed;
                }
            }
            else if (domains is not null)
                return ExitNoSafeBackup;
            else
                Log.Write("shield.hosts", "no safe backup folder - removing our block without a backup copy");
            var section = domains is null ? null : BuildSection(domains, DateTime.UtcNow, DetectNewline(original));
            var newText = ApplySection(original, section);
            AtomicWrite(hostsPath, Latin1.GetBytes(newText));
            Log.Write("shield.hosts", domains is null ? "section removed" : $"section written: {domains.Count} sites");
        }
        catch (Exception ex) { Log.Error("shield.hosts", ex); return ExitWriteFailed; }

        if (flushDns) FlushDns();
        return ExitOk;
    }

    /// <summary>
    /// Put back the backed-up hosts file - <i>but only if the backup is the one Belrivel offered</i>:
    /// its SHA-256 must match <paramref name="expectedHash"/>, it must be plain text, no link, and
    /// within the size cap. The replaced file becomes the new backup, so the restore can be undone.
    /// </summary>
    public static int RestoreBackup(string hostsPath, string shieldDir, string expectedHash, bool flushDns = true)
    {
        if (!Sha256Hex.IsMatch(expectedHash ?? "")) return ExitBadArgs;
        var backup = Path.Combine(shieldDir, BackupName);
        byte[] bytes;
        try
        {
            var fi = new FileInfo(backup);
            if (!fi.Exists) { Log.Write("shield.hosts", "restore refused: no backup"); return ExitBackupInvalid; }
            if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint) || fi.Length > MaxHostsBytes)
            { Log.Write("shield.hosts", "restore refused: backup is a link or too large"); return ExitBackupInvalid; }
            bytes = File.ReadAllBytes(backup);
            if (bytes.Length > MaxHostsBytes || !IsPlainText(bytes))
            { Log.Write("shield.hosts", "restore refused: backup is not a plain text file"); return ExitBackupInvalid; }
            if (!string.Equals(HashHex(bytes), expectedHash, StringComparison.Ordinal))
            { Log.Write("shield.hosts", "restore refused: backup changed since it was offered"); return ExitBackupInvalid; }
        }
        catch (Exception ex) { Log.Write("shield.hosts", "restore refused: " + ex.Message); return ExitBackupInvalid; }

        // The file being replaced is staged beside the backup and moved over it once the restore
        // has been written.
        var stage = backup + ".swap";
        try
        {
            var prior = File.Exists(hostsPath) ? File.ReadAllBytes(hostsPath) : Array.Empty<byte>();
            File.WriteAllBytes(stage, prior);
            AtomicWrite(hostsPath, bytes);
            File.Move(stage, backup, true);
            Log.Write("shield.hosts", $"hosts restored from backup ({bytes.Length} bytes)");
        }
        catch (Exception ex)
        {
            Log.Error("shield.hosts", ex);
            try { if (File.Exists(stage)) File.Delete(stage); } catch { }
            return ExitWriteFailed;
        }
        if (flushDns) FlushDns();
        return ExitOk;
    }

    /// <summary>
    /// A hosts file is text. This refuses a block of control bytes dressed up as a backup - the
    /// file the system resolves lookups against is not the place to keep an arbitrary file.
    /// UTF-8 and Latin-1 text both pass: multibyte sequences are bytes >127 and never control bytes.
    /// </summary>
    public static bool IsPlainText(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
            if (b < 32 && b != 9 && b != 10 && b != 13 && b != 12 && b != 26) return false;
        return true;
    }

    /// <summary>The file digest the restore offer carries and the elevated restore verifies.</summary>
    public static string HashHex(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Summary of the offered copy - or <c>null</c> when there is no safe, valid one to offer.</summary>
    public static BackupInfo? ReadBackupInfo(string? shieldDir = null)
    {
        try
        {
            var path = Path.Combine(shieldDir ?? BackupDirPath, BackupName);
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Attributes.HasFlag(FileAttributes.ReparsePoint) || fi.Length > MaxHostsBytes) return null;
            var bytes = File.ReadAllBytes(fi.FullName);
            if (!IsPlainText(bytes)) return null;
            return new BackupInfo(HashHex(bytes), fi.LastWriteTimeUtc, bytes.Length);
        }
        catch { return null; }
    }

    /// <summary>Flush the DNS Client cache so the change takes effect at once.</summary>
    private static void FlushDns()
    {
        try { Shell.RunAsync(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns", CancellationToken.None, 15_000).GetAwaiter().GetResult(); }
        catch (Exception ex) { Log.Write("shield.hosts", "flushdns: " + ex.Message); }
    }

    /// <summary>
    /// <c>%ProgramData%\Belrivel\shield</c>, created or re-secured at both levels with Administrators as
    /// owner, full control for Administrators and SYSTEM, and read access for Users. Null when either
    /// level is a link or the folder cannot be prepared.
    /// </summary>
    public static string? AdminBackupDir()
    {
        try
        {
            var adminRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belrivel");
            var dir = Path.Combine(adminRoot, "shield");
            foreach (var p in new[] { adminRoot, dir })
            {
                var fi = new DirectoryInfo(p);
                if (fi.Exists && fi.Attributes.HasFlag(FileAttributes.ReparsePoint))
                { Log.Write("shield.hosts", "backup folder is a link - not used: " + p); return null; }
                static SecurityIdentifier Wk(WellKnownSidType t) => new(t, null);
                var admins = Wk(WellKnownSidType.BuiltinAdministratorsSid);
                var system = Wk(WellKnownSidType.LocalSystemSid);
                var users = Wk(WellKnownSidType.BuiltinUsersSid);
                var acl = new DirectorySecurity();
                acl.SetOwner(admins);
                acl.SetAccessRuleProtection(true, false);
                foreach (var rule in new (IdentityReference who, FileSystemRights rights)[]
                {
                    (admins, FileSystemRights.FullControl), (system, FileSystemRights.FullControl), (users, FileSystemRights.ReadAndExecute),
                })
                    acl.AddAccessRule(new FileSystemAccessRule(rule.who, rule.rights,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                if (!fi.Exists) fi.Create(acl);
                else fi.SetAccessControl(acl);
            }
            return dir;
        }
        catch (Exception ex) { Log.Write("shield.hosts", "admin backup folder unavailable: " + ex.Message); return null; }
    }

    /// <summary>
    /// <see cref="File.Replace(string, string, string?, bool)"/> needs the temp file beside the target.
    /// A read-only flag is lifted for the swap and put back afterwards; after repeated I/O failures a
    /// plain copy is the fallback.
    /// </summary>
    private static void AtomicWrite(string path, byte[] bytes)
    {
        var tmp = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileName(path) + ".belrivel.tmp");
        File.WriteAllBytes(tmp, bytes);
        var attrs = File.Exists(path) ? File.GetAttributes(path) : FileAttributes.Normal;
        var wasReadOnly = attrs.HasFlag(FileAttributes.ReadOnly);
        try
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (wasReadOnly) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                    if (File.Exists(path)) File.Replace(tmp, path, null, true);
                    else File.Move(tmp, path);
                    return;
                }
                catch (IOException) when (attempt < 6) { System.Threading.Thread.Sleep(250 * attempt); }
                catch (IOException) { File.Copy(tmp, path, true); return; }
            }
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception ex) { Log.Write("shield.hosts", "temp cleanup: " + ex.Message); }
            try
            {
                if (wasReadOnly && File.Exists(path)) File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
            }
            catch (Exception ex) { Log.Write("shield.hosts", "read-only restore: " + ex.Message); }
        }
    }
}
