using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Belrivel.Passwords.Vault.Format;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// Changes the vault key. The file list stays in encrypted
/// files: nothing on disk gives it away. The work is built up under
/// .rk and old aside under .old, so the old vault is readable at
/// every instant, and a journal carries it through to whichever
/// side is complete after an interruption. A broken file goes aside
/// as a whole (under unreadable-stamp/) and the rotation goes ahead;
/// if any entry is broken without a hand saying so, the rotation is
/// skipped. The change is reported only after the new key has been
/// read back and verified.
///
/// Cleanup failures on a disk do not undo a change that finished
/// once: leftover old parts remain, the next open removes them,
/// and until then the old key still exists.
/// </summary>
internal sealed partial class VaultRekey
{
    public const string JournalName = "rekey.journal";
    public const string Suffix = ".rk";
    public const string OldSuffix = ".old";
    public const string AsidePrefix = "unreadable-";

    /// <summary>Headroom needed beyond the sizes of the work files.</summary>
    public const long SpaceMargin = 16L * 1024 * 1024;

    const string Prepare = "prepare";
    const string Commit = "commit";
    const string FilesStore = "files";
    const string IndexRel = FilesStore + "/index.bin";

    /// <summary>Aside reasons that need the user's consent; any other one (thumbnails) never blocks the rotation.</summary>
    static readonly HashSet<string> UserItemReasons = new(StringComparer.Ordinal) {
        "vault_unreadable", "notes_unreadable", "files_unreadable", "integrity",
    };

    /// <summary>The journal and the work area are allow-listed names, never paths built from input.</summary>
    static readonly Regex RelShape = new(
        "^(vault\\.bin|notes\\.bin|files/index\\.bin|files/[A-Za-z0-9_-]{22}\\.(bin|t))$",
        RegexOptions.CultureInvariant);
    static readonly Regex WhyShape = new("^[a-z_]{1,32}$", RegexOptions.CultureInvariant);
    static readonly Regex StampShape = new(@"^\d{8}-\d{6}$", RegexOptions.CultureInvariant);

    readonly string _dir;
    readonly string _keyPath;
    readonly Action<string> _log;
    readonly Action<string>? _hook;
    readonly Func<long>? _freeBytes;
    readonly Func<bool> _legacyPresent;

    public VaultRekey(string dir, string keyPath, Action<string> log, Action<string>? stepHook,
                      Func<long>? freeBytes = null, Func<bool>? legacyPresent = null)
    {
        _dir = dir;
        _keyPath = keyPath;
        _log = log;
        _hook = stepHook;
        _freeBytes = freeBytes;
        _legacyPresent = legacyPresent ?? (() => false);
    }

    string JournalPath => Path.Combine(_dir, JournalName);
    string KeyRk => _keyPath + Suffix;
    string KeyOld => _keyPath + OldSuffix;

    void Step(string name) => _hook?.Invoke(name);

    /// <exception cref="RekeyCrashForTests">the test hook</exception>
    public void Run(byte[] oldDek, byte[] newDek, VaultKeyFile newKeyFile,
                    Func<VaultKeyFile, bool> verifyKey, bool legacy, Action wipeLegacy,
                    bool setAside = false)
    {
        // leftovers of an earlier change first; a failure there is only logged
        try { Recover(wipeLegacy); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException)
        { _log("rekey: earlier rotation: " + Code(ex)); }
        if (File.Exists(JournalPath))
            throw new VaultException("rekey_unfinished");
        if (File.Exists(KeyOld))
            throw new VaultRekey.SkippedException("write");   // an earlier cleanup failed; scrubbed at the next open

        // Each store is sealed under its own key derived from the data key by label, so both the
        // old and the new derivations are needed at once; all four are zeroed in the finally block
        // whatever the outcome.
        byte[] oldFiles = VaultCryptoCore.Hkdf(oldDek, null, "belrivel-pc-vault-v1|files", 32);
        byte[] newFiles = VaultCryptoCore.Hkdf(newDek, null, "belrivel-pc-vault-v1|files", 32);
        byte[] oldNotes = VaultCryptoCore.Hkdf(oldDek, null, "belrivel-pc-vault-v1|notes", 32);
        byte[] newNotes = VaultCryptoCore.Hkdf(newDek, null, "belrivel-pc-vault-v1|notes", 32);
        var targets = new List<string>();
        var aside = new List<Aside>();
        // The stamp only names the aside folder, in the form StampShape accepts, for example
        // 20240101-093000; it is local time, so two runs in the same second share a folder.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        bool committed = false;
        try
        {
            List<VaultFile>? index;
            try { index = ReadIndex(oldFiles); }
            catch (VaultRekey.SkippedException)
            {
                // one damaged file must not keep the rest from rotating:
                // set the whole files folder aside
                index = null;
                aside.Add(new Aside(FilesStore, "files_unreadable"));
            }
            if (File.Exists(Abs("vault.bin"))) targets.Add("vault.bin");
            if (File.Exists(Abs("notes.bin"))) targets.Add("notes.bin");
            if (index is not null)
            {
                foreach (var f in index)
                {
                    targets.Add("files/" + f.Id + ".bin");
                    if (File.Exists(Abs("files/" + f.Id + ".t")))
                        targets.Add("files/" + f.Id + ".t");
                }
                targets.Add(IndexRel);
            }

            // room for the new copies on top of the old ones that
            // stay until everything has finished
            long need = SpaceMargin;
            // Old files stay until roll-forward, so the new copies need their own room: three 10
            // MB targets need 30 MB plus the 16 MB margin, 46 MB in all. An unreadable size counts
            // as zero.
            foreach (string rel in targets) need += SizeOf(Abs(rel));
            long free = FreeSpace();
            if (free < need)
                throw new VaultRekey.SkippedException("disk_full")
                    { NeedBytes = need, FreeBytes = free };

            Step("journal_prepare");
            // The prepare record goes down before any work file exists, so an interruption from
            // here on finds a list of what to delete.
            WriteJournal(Prepare, legacy, targets, aside, stamp);

            var withItem = new HashSet<string>(StringComparer.Ordinal);   // item ids whose file was set aside
            var noThumb = new HashSet<string>(StringComparer.Ordinal);    // thumbnail set aside: only the index flag names it
            // The loop walks a copy because aside entries are removed from targets only
            // afterwards, in one pass.
            foreach (string rel in targets.ToList())
            {
                // The index is written last, once the rows to drop and the thumbnail flags are
                // known.
                if (rel == IndexRel) continue;
                if (aside.Any(a => a.Rel == rel)) continue;   // decided already
                Step("write:" + rel);
                string? why = WriteNew(rel, oldDek, newDek, oldFiles, newFiles,
                                       oldNotes, newNotes, index);
                if (why is null) continue;
                // A half-written work copy of a file going aside is removed so roll-forward never
                // swaps it in.
                TryDelete(Abs(rel) + Suffix);
                aside.Add(new Aside(rel, why));
                if (rel.EndsWith(".bin", StringComparison.Ordinal)
                    && rel.StartsWith("files/", StringComparison.Ordinal))
                {
                    // For "files/abc.bin" this yields "abc": the prefix and the four characters of
                    // ".bin" are cut.
                    string id = rel["files/".Length..^4];
                    withItem.Add(id);
                    // the thumbnail belongs to the item: a damaged item
                    // takes its thumbnail aside with it
                    string thumb = "files/" + id + ".t";
                    if (targets.Contains(thumb) && !aside.Any(a => a.Rel == thumb))
                    { TryDelete(Abs(thumb) + Suffix); aside.Add(new Aside(thumb, "with_item")); }
                }
                else if (rel.EndsWith(".t", StringComparison.Ordinal))
                    noThumb.Add(rel["files/".Length..^2]);
            }
            // From here targets holds only files with a verified work copy; roll-forward swaps
            // exactly these.
            targets.RemoveAll(t => aside.Any(a => a.Rel == t));

            // a thumbnail is best-effort: it never holds back the
            // rotation; the listing is written without it
            int userItems = aside.Count(a => UserItemReasons.Contains(a.Why));
            // Only the reasons in UserItemReasons count, so a broken thumbnail alone never needs
            // consent.
            if (userItems > 0 && !setAside)
                throw new VaultRekey.SkippedException("items_unreadable") { Unreadable = userItems };

            if (targets.Contains(IndexRel))
            {
                Step("write:" + IndexRel);
                WriteIndex(oldFiles, newFiles, withItem, noThumb);
            }
            // Rewritten with the final targets and aside list, so recovery after this point swaps
            // and sets aside the same set this run decided on.
            WriteJournal(Prepare, legacy, targets, aside, stamp);

            // the key goes last: until this file is in its place the
            // old key still opens the old vault. A new key that does
            // not prove itself again is no change at all.
            Step("key_rk");
            // The key file is written under .rk and read back through the caller's check before
            // the commit record exists; without that, a commit could name a key that does not open
            // the vault.
            newKeyFile.Write(KeyRk);
            var proved = VaultKeyFile.Read(KeyRk)
                ?? throw new VaultRekey.SkippedException("write");
            if (!verifyKey(proved))
                throw new VaultRekey.SkippedException("verify");

            Step("journal_commit");
            // Writing the commit phase is the point of no return: from here recovery finishes the
            // change instead of undoing it.
            WriteJournal(Commit, legacy, targets, aside, stamp);
            committed = true;
        }
        catch (Exception ex) when (!committed && ex is not RekeyCrashForTests)
        {
            RollBack(targets);
            string why = Code(ex) + (ex is VaultRekey.SkippedException s
                ? s.Reason switch {
                    "disk_full" => $" (need {s.NeedBytes >> 20} MB, free {s.FreeBytes >> 20} MB)",
                    "items_unreadable" => $" ({s.Unreadable})", _ => "" } : "");
            _log("rekey skipped: " + why);
            // Callers only ever see SkippedException; other failures are wrapped with their short
            // code.
            throw ex as VaultRekey.SkippedException
                ?? new VaultRekey.SkippedException(Code(ex), ex);
        }
        finally
        {
            foreach (byte[] k in new[] { oldFiles, newFiles, oldNotes, newNotes })
                CryptographicOperations.ZeroMemory(k);
        }

        // the window after the file is in its place and before the
        // result is answered: a crash here must still come up as the
        // new vault (tests only)
        Step("after_commit");

        // The commit record and the new key are read back from disk before anything old is moved.
        if (!CommitReadsBack(verifyKey))
        {
            // the new key and the commit record wrote but do not read
            // back as such (slow disk): undo instead of building up a
            // second failure in the files
            _log("rekey: the commit did not read back, undone (old key kept)");
            // The journal goes back to prepare first so that, if the rollback is cut short,
            // recovery also undoes; a failure to write it is ignored because the rollback deletes
            // the journal anyway.
            try { WriteJournal(Prepare, legacy, targets, aside, stamp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            RollBack(targets);
            throw new VaultRekey.SkippedException("verify");
        }
        try
        {
            // Roll-forward failures do not undo the change: the commit record stays and the next
            // open finishes it.
            RollForward(legacy, targets, aside, stamp, wipeLegacy);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException)
        {
            // the change stands; the parts of it that could not be moved
            // wait for the next time the vault is opened
            Incomplete = true;
            _log("rekey committed, finishing at the next unlock: " + Code(ex));
            return;     // no success line in the log
        }
        _log($"vault key rotated ({targets.Count} files re-encrypted{(aside.Count > 0 ? $", {aside.Count} set aside" : "")})");
    }

    /// <summary>The change is in its place but the older parts could not all be moved yet.</summary>
    public bool Incomplete { get; private set; }

    /// <summary>The record IS the change. Only when both are provably in place is the
    /// rotation declared finished; otherwise it is undone (callers keep the old key).</summary>
    bool CommitReadsBack(Func<VaultKeyFile, bool> verifyKey)
    {
        try
        {
            var j = ReadJournal();
            // A missing journal or any phase but commit counts as not committed.
            if (j is null || j.Phase != Commit) return false;
            var rk = VaultKeyFile.Read(KeyRk);
            return rk is not null && verifyKey(rk);
        }
        catch (VaultException) { return false; }
    }

    static string Code(Exception ex) => ex switch
    {
        SkippedException s => s.Reason,
        VaultException v => v.Reason,
        IOException or UnauthorizedAccessException => "write",
        _ => ex.GetType().Name,
    };

    static long SizeOf(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Free space on the VOLUME of the store. One not found is a
    /// store that vanished mid-change: treated as unlimited so the
    /// rotation fails for its own reason instead.
    /// </summary>
    long FreeSpace()
    {
        if (_freeBytes is not null) return _freeBytes();
        // A volume that cannot be found counts as unlimited space, so the run fails later for its
        // own reason.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_dir))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        { return long.MaxValue; }
    }

    List<VaultFile>? ReadIndex(byte[] oldFilesKey)
    {
        string path = Abs(IndexRel);
        if (!File.Exists(path)) return null;
        byte[]? plain = null;
        try
        {
            plain = SealedFile.Open(oldFilesKey, File.ReadAllBytes(path),
                                  VaultCryptoCore.Aad(FilesStore, "index"));
            var idx = VaultFilesStore.ParseIndex(plain);
            // a record whose file is gone is dead weight: it must not
            // hold the listing aside (and the rest with it)
            idx.RemoveAll(f => !File.Exists(Abs("files/" + f.Id + ".bin")));
            return idx;
        }
        catch (Exception ex) when (ex is VaultException or IOException
                                     or UnauthorizedAccessException or JsonException)
        { throw new VaultRekey.SkippedException("files_unreadable", ex); }
        finally { if (plain is not null) CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// The listing sealed under the old key, rewritten under the
    /// new one. A row whose file was set aside is dropped (the vault
    /// never points into hidden parts); a thumbnail set aside is
    /// named per row.
    /// </summary>
    void WriteIndex(byte[] oldFiles, byte[] newFiles,
                    HashSet<string> dropRows, HashSet<string> noThumb)
    {
        byte[] aad = VaultCryptoCore.Aad(FilesStore, "index");
        string path = Abs(IndexRel);
        byte[] raw = SealedFile.Open(oldFiles, File.ReadAllBytes(path), aad);
        try
        {
            if (dropRows.Count > 0 || noThumb.Count > 0)
            {
                // rows stay as they are except for the dropped ones
                // and the thumbnail flag
                var arr = JsonNode.Parse(raw) as JsonArray
                    ?? throw new VaultRekey.SkippedException("files_unreadable");
                // Walking backwards keeps the indexes of rows not yet visited valid after a
                // RemoveAt.
                for (int i = arr.Count - 1; i >= 0; i--)
                {
                    if (arr[i] is not JsonObject o) continue;
                    // A row without a string id gets an empty id and is kept as it is.
                    string id = (o["id"] as JsonValue)?.TryGetValue<string>(out var s) == true ? s! : "";
                    if (dropRows.Contains(id)) arr.RemoveAt(i);
                    else if (noThumb.Contains(id)) o["thumb"] = false;
                }
                byte[] newRaw = System.Text.Encoding.UTF8.GetBytes(arr.ToJsonString());
                CryptographicOperations.ZeroMemory(raw);
                raw = newRaw;
            }
            WriteDurable(path + Suffix,
                SealedFile.Wrap(newFiles, raw, aad));
            byte[] check = SealedFile.Open(newFiles, File.ReadAllBytes(path + Suffix), aad);
            // The plaintext read back under the new key must equal the bytes written; a mismatch
            // undoes the whole rotation instead of setting the file aside.
            bool same = check.AsSpan().SequenceEqual(raw);
            CryptographicOperations.ZeroMemory(check);
            if (!same) throw new VaultRekey.SkippedException("verify");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <returns>null when written, the aside reason otherwise</returns>
    string? WriteNew(string rel, byte[] oldDek, byte[] newDek,
                     byte[] oldFiles, byte[] newFiles,
                     byte[] oldNotes, byte[] newNotes,
                     List<VaultFile>? index)
    {
        string src = Abs(rel), dst = src + Suffix;
        if (rel == "vault.bin")
        {
            byte[] plain;
            try { plain = VaultCipher.Open(oldDek, File.ReadAllBytes(src)); }
            catch (VaultException) { return "vault_unreadable"; }
            try
            {
                WriteDurable(dst, VaultCipher.Seal(newDek, plain));
                // checked before it may serve as the committed state
                byte[] check = VaultCipher.Open(newDek, File.ReadAllBytes(dst));
                bool same = check.AsSpan().SequenceEqual(plain);
                CryptographicOperations.ZeroMemory(check);
                if (!same) throw new VaultRekey.SkippedException("verify");
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
            return null;
        }
        if (rel == "notes.bin")
            return Reseal(src, dst, oldNotes, newNotes,
                          VaultCryptoCore.Aad("notes", "list"), "notes_unreadable");

        string name = rel["files/".Length..];          // <id>.bin / <id>.t
        if (rel.EndsWith(".t", StringComparison.Ordinal))
            return Reseal(src, dst, oldFiles, newFiles,
                          VaultCryptoCore.Aad("thumb", name[..^2]), "thumb");

        string id = name[..^4];
        // Ids come from targets built from this index, so the row is always found here.
        var f = index!.First(x => x.Id == id);
        byte[] aad = VaultCryptoCore.Aad(FilesStore, id + "/dek");
        VaultStreamCrypto.Result result;
        try
        {
            using var input = VaultStreamCrypto.OpenRead(src, new KeyWrapper(oldFiles, aad));
            using var output = new FileStream(dst, FileMode.Create, FileAccess.Write,
                                              FileShare.None, 65536, FileOptions.WriteThrough);
            // No size limit is applied to a file being rotated.
            result = VaultStreamCrypto.Encrypt(input, output, new KeyWrapper(newFiles, aad),
                                               long.MaxValue);
            output.Flush(flushToDisk: true);
        }
        catch (Exception ex) when (ex is CryptographicException or VaultFormatException)
        {
            // a part that does not decrypt is set aside, like one
            // that disagrees with the index (below)
            TryDelete(dst);
            return "integrity";
        }
        // An empty stored hash skips only the hash comparison; the length must still match the
        // index.
        if (result is null || result.PlainLength != f.Size
            || (f.Sha256.Length > 0 && !string.Equals(result.Sha256Hex, f.Sha256, StringComparison.OrdinalIgnoreCase)))
        {
            TryDelete(dst);
            return "integrity";
        }
        // the committed state is the new path: it must read back
        // with the length and hash the encryption reported, before
        // the change may be reported complete or the old parts leave
        try
        {
            // A failure in this read-back is not set aside but stops the rotation, because the
            // encryption itself already succeeded.
            using var check = VaultStreamCrypto.OpenRead(dst, new KeyWrapper(newFiles, aad));
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[65536];
            long total = 0;
            try
            {
                int n;
                while ((n = check.Read(buf, 0, buf.Length)) > 0)
                { sha.AppendData(buf, 0, n); total += n; }
            }
            finally { CryptographicOperations.ZeroMemory(buf); }
            if (total != result.PlainLength
                || !string.Equals(VaultCryptoCore.Hex(sha.GetHashAndReset()), result.Sha256Hex,
                                  StringComparison.OrdinalIgnoreCase))
                throw new VaultRekey.SkippedException("verify");
        }
        catch (Exception ex) when (ex is CryptographicException or VaultFormatException)
        {
            throw new VaultRekey.SkippedException("verify", ex);
        }
        return null;
    }

    /// <summary>
    /// Returns the given reason only when the old copy does not open; a write or read-back failure
    /// propagates and undoes the rotation.
    /// </summary>
    static string? Reseal(string src, string dst, byte[] oldKey, byte[] newKey, byte[] aad, string reason)
    {
        byte[] plain;
        try { plain = SealedFile.Open(oldKey, File.ReadAllBytes(src), aad); }
        catch (VaultException) { return reason; }
        try
        {
            WriteDurable(dst, SealedFile.Wrap(newKey, plain, aad));
            byte[] check = SealedFile.Open(newKey, File.ReadAllBytes(dst), aad);
            bool same = check.AsSpan().SequenceEqual(plain);
            CryptographicOperations.ZeroMemory(check);
            if (!same) throw new VaultRekey.SkippedException("verify");
            return null;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    static void WriteDurable(string path, byte[] data) =>
        DurableFile.WriteThrough(path, data);

    void WriteJournal(string phase, bool legacy, List<string> targets, List<Aside> aside, string stamp)
    {
        var arr = new JsonArray();
        foreach (string t in targets) arr.Add(t);
        var asides = new JsonArray();
        foreach (var a in aside)
            asides.Add(new JsonObject { ["rel"] = a.Rel, ["why"] = a.Why });
        var doc = new JsonObject {
            ["v"] = 1, ["phase"] = phase, ["legacy"] = legacy,
            ["files"] = arr,
            ["aside"] = asides,
            ["stamp"] = stamp,
        };
        Directory.CreateDirectory(_dir);
        // The journal is replaced whole, so a reader sees either the previous record or the new
        // one.
        AtomicFile.Write(JournalPath, System.Text.Encoding.UTF8.GetBytes(doc.ToJsonString()));
    }

    /// <summary>Only paths the change can have written, under the store folder.</summary>
    static bool SafeRel(string s) => RelShape.IsMatch(s);

    string Abs(string rel) => Path.Combine(_dir, rel.Replace('/', Path.DirectorySeparatorChar));

    void RollBack(IEnumerable<string> targets)
    {
        // Only .rk copies and the new key are removed; the originals were never touched before
        // commit.
        foreach (string t in targets) TryDelete(Abs(t) + Suffix);
        TryDelete(KeyRk);
        TryDelete(KeyRk + ".tmp");
        // an old key moved aside with nothing in its place is put back
        if (!File.Exists(_keyPath) && File.Exists(KeyOld))
            DurableFile.Move(KeyOld, _keyPath);
        TryDelete(JournalPath + ".tmp");
        TryDelete(JournalPath);
    }

    void RollForward(bool legacy, List<string> targets, List<Aside> aside, string stamp, Action wipeLegacy)
    {
        // Every step checks for its source first, so roll-forward can be repeated after an
        // interruption at any step.
        if (File.Exists(KeyRk))
        {
            if (VaultKeyFile.Read(KeyRk) is null)
                throw new VaultException("key2_unreadable");
            if (File.Exists(_keyPath))
            {
                // An older leftover .old is removed first so the move below has a free name.
                if (File.Exists(KeyOld)) VaultSession.SecureDelete(KeyOld, _log);
                Step("old_key_aside");
                // The current key is moved aside before the new one takes its name; from this move
                // on, the .old file counts as evidence of commit.
                DurableFile.Move(_keyPath, KeyOld);
            }
            Step("swap_key");
            DurableFile.Move(KeyRk, _keyPath);
        }
        foreach (string t in targets)
        {
            string work = Abs(t) + Suffix;
            if (!File.Exists(work)) continue;
            Step("swap:" + t);
            // a target that cannot be replaced propagates and is
            // retried at the next open
            DurableFile.Move(work, Abs(t));
        }
        foreach (var a in aside)
        {
            string src = Abs(a.Rel);
            bool dir = a.Rel == FilesStore;
            if (dir ? !Directory.Exists(src) : !File.Exists(src)) continue;
            Step("aside:" + a.Rel);
            // Each item keeps its relative path under the aside folder, so files/ items land in a
            // files subfolder.
            string dest = Path.Combine(_dir, AsidePrefix + stamp, a.Rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (dir) DurableFile.MoveDirectory(src, dest);
            else DurableFile.Move(src, dest);
            _log("rekey: set aside " + a.Rel + " (" + a.Why + ")");
        }
        Step("scrub_old_key");
        ScrubOldKey();
        if (legacy)
        {
            Step("wipe_legacy");
            wipeLegacy();
        }
        Step("journal_done");
        // The journal goes last: until it is gone, the next open repeats the roll-forward.
        File.Delete(JournalPath);
    }

    /// <summary>
    /// Removes the superseded key once the current one parses. When
    /// the current key is missing, the old one goes back to its name;
    /// when it is present but unreadable, the old one is left for a
    /// later open.
    /// </summary>
    void ScrubOldKey()
    {
        if (!File.Exists(KeyOld)) return;
        if (KeyParses(_keyPath))
        {
            VaultSession.SecureDelete(KeyOld, _log);
            return;
        }
        if (!File.Exists(_keyPath))
            DurableFile.Move(KeyOld, _keyPath);
    }

    static bool KeyParses(string path)
    {
        try { return VaultKeyFile.Read(path) is not null; }
        catch (VaultException) { return false; }
    }

    /// <summary>
    /// Whether the files on disk show the new key committed: an old
    /// key moved aside, or a readable new key with the current key
    /// missing (outside a legacy run) or unreadable.
    /// </summary>
    bool CommitEvidence(bool legacyRun)
    {
        // An .old key exists only after roll-forward began, which happens only after commit.
        if (File.Exists(KeyOld)) return true;
        if (!KeyParses(KeyRk)) return false;
        // In a legacy run a missing current key is normal before commit, so it is not taken as
        // evidence.
        if (!File.Exists(_keyPath)) return !legacyRun;
        return !KeyParses(_keyPath);
    }

    /// <summary>
    /// An interrupted rotation is finished or undone. A journal past
    /// the prepare phase, or one whose key files show the commit, is
    /// finished; otherwise the change is undone. A damaged journal is
    /// decided from the key files and the work files left on disk.
    /// Without a journal, stray work files are removed.
    /// </summary>
    public void Recover(Action wipeLegacy)
    {
        Journal? journal;
        bool damaged = false;
        try { journal = ReadJournal(); }
        catch (VaultException) { journal = null; damaged = true; }
        if (journal is null && !damaged) { SweepStray(); return; }

        if (damaged)
        {
            // With no readable record, the decision rests only on the key files.
            bool fwd = CommitEvidence(_legacyPresent());
            _log("rekey: the work file is damaged; "
                + (fwd ? "finishing" : "undoing") + " the rotation from the files on disk");
            var scan = ScanRk();
            // The legacy wipe runs because nothing shows it was not a legacy run, there is no
            // aside list to apply, and the fixed stamp is never used.
            if (fwd) RollForward(true, scan, new(), "00000000-000000", wipeLegacy);
            else RollBack(scan);
            return;
        }

        // prepared without the new key having committed anywhere: undo
        if (journal!.Phase == Prepare && !CommitEvidence(journal.Legacy))
        {
            _log("rekey: an interrupted rotation was undone (old key kept)");
            RollBack(journal.Files);
            return;
        }
        _log("rekey: an interrupted rotation was finished (new key)");
        RollForward(journal.Legacy, journal.Files, journal.Aside, journal.Stamp, wipeLegacy);
    }

    /// <summary>The .rk work files that remain, named by their allow-listed form.</summary>
    List<string> ScanRk()
    {
        var list = new List<string>();
        foreach (string n in new[] { "vault.bin", "notes.bin" })
            if (File.Exists(Abs(n) + Suffix)) list.Add(n);
        string files = Path.Combine(_dir, FilesStore);
        if (Directory.Exists(files))
            foreach (string p in Directory.EnumerateFiles(files, "*.rk"))
            {
                // Strips the .rk ending; names outside the allow-list are skipped rather than
                // swapped.
                string rel = FilesStore + "/" + Path.GetFileName(p)[..^Suffix.Length];
                if (SafeRel(rel)) list.Add(rel);
            }
        return list;
    }

    void SweepStray()
    {
        TryDelete(KeyRk);
        TryDelete(KeyRk + ".tmp");
        TryDelete(JournalPath + ".tmp");
        // With no journal the new key never committed, so only an .old left by a finished change
        // is scrubbed or restored.
        try { ScrubOldKey(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _log("rekey: old key: " + ex.GetType().Name); }
        foreach (string n in new[] { "vault.bin", "notes.bin" })
            TryDelete(Abs(n) + Suffix);
        string files = Path.Combine(_dir, FilesStore);
        if (!Directory.Exists(files)) return;
        try
        {
            foreach (string p in Directory.EnumerateFiles(files, "*.rk")) TryDelete(p);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* next session */ }
    }

    static void TryDelete(string p)
    {
        try { if (File.Exists(p)) File.Delete(p); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public sealed class SkippedException : Exception
    {
        public SkippedException(string reason, Exception? inner = null) : base(reason, inner) { Reason = reason; }
        public string Reason { get; }
        public int Unreadable { get; init; }
        public long NeedBytes { get; init; }
        public long FreeBytes { get; init; }
    }

    /// <summary>Broken work leftover, put somewhere findable rather than deleted.</summary>
    sealed record Aside(string Rel, string Why);

    sealed record Journal(string Phase, bool Legacy, List<string> Files,
                          List<Aside> Aside, string Stamp);

    /// <summary>Seals a per-file key under the files key with the given associated data.</summary>
    sealed class KeyWrapper : IVaultKeyWrapper
    {
        byte[] _key, _aad;
        public KeyWrapper(byte[] key, byte[] aad) { _key = key; _aad = aad; }
        public byte[] Wrap(byte[] rawKey) => VaultCryptoCore.Seal(_key, rawKey, _aad);
        public byte[] Unwrap(byte[] blob) => VaultCryptoCore.Open(_key, blob, _aad);
    }
}
