/*
 * Covers rekey recovery, export confirmations, the legacy PIN in the lock file, moving unreadable
 * data aside, and erasing the vault. An export confirmation unwraps the key from two factors and
 * compares it with the key held in memory. On a match it records one grant tied to an action, a
 * deadline and the current open generation. TakeExportGrant consumes that grant, and CloseAll
 * bumps the generation, so any lock or reopen voids it. Erase writes a marker file before deleting
 * anything. EnsureErased, called from the constructor, IsEnrolled and ReadKeyFile, finishes an
 * interrupted erase. EnsureRecovered likewise finishes a rekey whose journal is still on disk.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Belrivel.Core;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Passwords.Vault;

// Rekey bookkeeping and recovery, export confirmations, the pre-2.0 legacy PIN, unreadable copies
// set aside, and erase. Continues VaultSession.Files.cs.
public sealed partial class VaultSession
{
    /// <summary>
    /// Handed to every VaultRekey that NewRekey builds, and also called by FinishErase with an
    /// "erase:" prefix before each erase step.
    /// </summary>
    internal Action<string>? RekeyStepHook { get; set; }
    /// <summary>Why the last rekey did not complete, or null.</summary>
    public string? LastRekeyError { get; private set; }
    /// <summary>
    /// Filled from a skipped rekey's Unreadable count in InstallKeyFileCore and reset to 0 at the
    /// start of every key-file install.
    /// </summary>
    public int LastRekeyUnreadable { get; private set; }
    /// <summary>Bytes needed and free when the last rekey stopped on a full disk.</summary>
    public (long NeedBytes, long FreeBytes)? LastRekeySpace { get; private set; }
    /// <summary>
    /// Passed through NewRekey to the rekey as its free-space source.
    /// </summary>
    internal Func<long>? FreeBytesForTests { get; set; }
    /// <summary>Raised before a rekey starts, so queued saves can settle first.</summary>
    public event Action? BeforeRekey;

    private void RaiseBeforeRekey()
    {
        // A handler that throws is logged by type name and swallowed, so the rekey that follows
        // still runs.
        try { BeforeRekey?.Invoke(); }
        catch (Exception e) { _log("BeforeRekey handler: " + e.GetType().Name); }
    }

    /// <summary>
    /// A fresh VaultRekey per run; the last argument lets it ask whether the legacy lock file is
    /// still on disk.
    /// </summary>
    private VaultRekey NewRekey() =>
        new(Dir, KeyFilePath, _log, RekeyStepHook, FreeBytesForTests, () => File.Exists(LockPath));

    /// <summary>Finishes a rekey another run left behind (its journal is still on disk).</summary>
    private void EnsureRecovered()
    {
        // Cheap check outside the lock, repeated under _rekeyGate because another thread may have
        // finished recovery in between. _rekeyRunning is set by InstallKeyFileCore while it holds
        // _rekeyGate, so this session's own live journal is never treated as interrupted.
        if (_rekeyRunning || !File.Exists(Path.Combine(Dir, VaultRekey.JournalName))) return;
        lock (_rekeyGate)
        {
            if (_rekeyRunning || !File.Exists(Path.Combine(Dir, VaultRekey.JournalName))) return;
            // Failures are logged, not thrown. The journal then stays on disk, so ReadKeyFile
            // keeps refusing with rekey_unfinished and the next call tries recovery again.
            try { NewRekey().Recover(WipeLegacy); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or VaultException)
            {
                _log("rekey recover: " + (e is VaultException v ? v.Reason : e.GetType().Name));
            }
        }
    }

    // ---------------------------------------------------------------- export confirmation

    /// <summary>Confirms an export with PIN + phone: a single-use grant for
    /// <paramref name="action"/>, valid for <see cref="ExportConfirmMs"/>.</summary>
    public void ConfirmWithPhone(SecretBytes kPin, ReadOnlySpan<byte> kPhone, string action)
    {
        // UnwrapPinPhone throws wrong_phone when the pair does not open; the key is disposed when
        // the method leaves.
        using var dek = UnwrapPinPhone(kPin, kPhone);
        Grant(dek, action, "wrong_phone");
    }

    /// <summary>Confirms an export with PIN + recovery code.</summary>
    public void ConfirmWithRecovery(SecretBytes kPin, ReadOnlySpan<byte> rc16, string action)
    {
        using var dek = UnwrapPinRecovery(kPin, rc16);
        Grant(dek, action, "wrong_code");
    }

    /// <summary>
    /// The unwrapped key must equal the held key in constant time, so the factors have to open the
    /// very vault that is open now, not merely some key file.
    /// </summary>
    private void Grant(SecretBytes dek, string action, string wrong)
    {
        lock (_gate)
        {
            if (!_unlocked || _store == null || _readOnly || _dek == null) throw new VaultException("locked");
            if (!CryptographicOperations.FixedTimeEquals(dek.Bytes, _dek)) throw new VaultException(wrong);
            // Example: _now() = 1,000,000 gives Until = 1,060,000. Gen pins the grant to this
            // unlock.
            _exportGrant = (action, _now() + ExportConfirmMs, _openGen);
            _lastActivity = _now();
        }
        _log($"vault: export confirmed ({action})");
    }

    /// <summary>Confirms an export on a legacy (read-only) vault with its old PIN.</summary>
    public PinAttempt ConfirmLegacy(string pin, string action)
    {
        lock (_gate)
        {
            // Only for a vault opened read only through UnlockLegacy; the legacy PIN check also
            // counts failures in the lock file.
            if (!_unlocked || !_readOnly || _store == null) throw new VaultException("locked");
            var result = CheckLegacyPin(pin);
            if (result.Result == PinResult.Ok)
            {
                _exportGrant = (action, _now() + ExportConfirmMs, _openGen);
                _lastActivity = _now();
                _log($"vault: export confirmed ({action}, legacy PIN)");
            }
            return result;
        }
    }

    /// <summary>Uses up the grant for <paramref name="action"/>; throws <c>reauth</c> when there is
    /// none, it is for another action or unlock, or it has expired.</summary>
    internal void TakeExportGrant(string action)
    {
        lock (_gate)
        {
            if (!_unlocked || _store == null) throw new VaultException("locked");
            // The grant is cleared before it is checked, so any call uses it up, even one for the
            // wrong action.
            var grant = _exportGrant;
            _exportGrant = null;
            // The comparison is strict, so at exactly Until the grant still holds.
            if (grant is not { } g || g.Action != action || g.Gen != _openGen || _now() > g.Until)
                throw new VaultException("reauth");
        }
    }

    public void ExportFileCopy(string id, string destPath)
    {
        // The grant is consumed before Files is checked.
        TakeExportGrant("file_copy");
        (Files ?? throw new VaultException("locked")).ExportTo(id, destPath);
    }

    /// <summary>Writes the passwords to a passphrase-sealed backup; returns how many were written.</summary>
    public int ExportPasswordsBackup(string destPath, string passphrase)
    {
        // The passphrase length is checked before the grant is taken, so a too-short passphrase
        // leaves the grant for a retry.
        if (passphrase.Length < PwBackup.MinPassphrase) throw new VaultException("short_passphrase");
        TakeExportGrant("passwords_backup");
        var items = Read<IReadOnlyList<VaultItem>>(v => v.Live);
        var json = PwBackup.ExportJson(items);
        // IO and access errors become VaultException "write"; the plaintext JSON is cleared in
        // every case.
        try { File.WriteAllBytes(destPath, PwBackup.Seal(json, passphrase, PwBackup.Iterations, null, null)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("write", e); }
        finally { Array.Clear(json); }
        return items.Count;
    }

    /// <summary>
    /// Each missing precondition gets its own reason. For example, after OpenWithRecovery the phone
    /// share is null, so this throws needs_phone.
    /// </summary>
    private void RequireFullKeys()
    {
        lock (_gate)
        {
            if (!_unlocked || _store == null) throw new VaultException("locked");
            if (_readOnly) throw new VaultException("read_only");
            if (_dek == null || _kPhone == null) throw new VaultException("needs_phone");
        }
    }

    /// <summary>
    /// Returns the held arrays themselves, not copies.
    /// </summary>
    internal (byte[]? Dek, byte[]? KPhone, byte[]? KPinPending) HeldKeysForTests()
    {
        lock (_gate) return (_dek, _kPhone, _kPinPending);
    }

    // ---------------------------------------------------------------- legacy PIN (lock.bin)

    private LockFile? ReadLock()
    {
        if (!File.Exists(LockPath)) return null;
        try
        {
            // The lock file is JSON wrapped by Secrets.Protect. fails, until and hello default
            // when absent. Any decrypt, parse or decode failure among the listed exception types
            // becomes lock_unreadable.
            var o = JsonNode.Parse(Encoding.UTF8.GetString(Secrets.Unprotect(File.ReadAllBytes(LockPath))))!.AsObject();
            return new LockFile(
                LinkCrypto.B64uDecode((string)o["salt"]!),
                (int)o["iter"]!,
                LinkCrypto.B64uDecode((string)o["hash"]!),
                (int?)o["fails"] ?? 0,
                (long?)o["until"] ?? 0,
                (bool?)o["hello"] ?? false);
        }
        catch (Exception e) when (e is CryptographicException or JsonException or IOException or InvalidOperationException
                                   or FormatException or NullReferenceException or ArgumentException)
        {
            throw new VaultException("lock_unreadable", e);
        }
    }

    private void WriteLock(LockFile f)
    {
        var o = new JsonObject
        {
            ["v"] = 1,
            ["salt"] = LinkCrypto.B64u(f.Salt),
            ["iter"] = f.Iter,
            ["hash"] = LinkCrypto.B64u(f.Hash),
            ["fails"] = f.Fails,
            ["until"] = f.Until,
            ["hello"] = f.Hello,
        };
        Directory.CreateDirectory(Dir);
        // Protected with Secrets before it is written.
        AtomicFile.Write(LockPath, Secrets.Protect(Encoding.UTF8.GetBytes(o.ToJsonString())));
    }

    /// <summary>
    /// PBKDF2-SHA256 over the PIN's UTF-8 bytes, 32 bytes out; compared with the stored hash in
    /// constant time.
    /// </summary>
    private static byte[] HashPin(string pin, byte[] salt, int iter) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, iter, HashAlgorithmName.SHA256, 32);

    internal void WriteLegacyPinForTests(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        WriteLock(new LockFile(salt, PinIterations, HashPin(pin, salt, PinIterations), 0, 0, false));
    }

    /// <summary>Opens a legacy vault read only with its old PIN.</summary>
    public PinAttempt UnlockLegacy(string pin)
    {
        PinAttempt result;
        lock (_gate)
        {
            // Once a key file exists, the legacy path is closed.
            if (IsEnrolled) return new PinAttempt(PinResult.NotSetUp, 0, 0, false);
            result = CheckLegacyPin(pin);
            if (result.Result == PinResult.Ok)
            {
                CloseAll();
                _readOnly = true;
                // The legacy machine key is opened through a read-only key store, so nothing is
                // ever rewritten.
                OpenStore(new ReadOnlyKeyStore(_keys), true);
            }
            else if (result.Result is PinResult.BadFormat or PinResult.NotSetUp) return result;
        }
        // Reached on Ok and also on Wrong or LockedOut, whose counter may have changed. BadFormat
        // and NotSetUp returned above without an event.
        RaiseChanged();
        return result;
    }

    private PinAttempt CheckLegacyPin(string pin)
    {
        var f = ReadLock();
        if (f == null) return new PinAttempt(PinResult.NotSetUp, 0, 0, false);
        var now = _now();
        // Example: if now = 1,000,000 and Until = 5,000,000, the deadline exceeds now + 900,000,
        // so Until becomes 1,900,000 and is saved.
        if (f.Until > now + MaxWaitMs)
        {
            // A deadline further out than any wait could set: cap it.
            f = f with { Until = now + MaxWaitMs };
            WriteLock(f);
        }
        // The lockout is reported before the format check; a malformed PIN never counts as a
        // failure.
        if (f.Until > now) return new PinAttempt(PinResult.LockedOut, 0, f.Until, false);
        if (!IsValidPin(pin)) return new PinAttempt(PinResult.BadFormat, Math.Max(0, FreeTries - f.Fails), 0, false);
        if (CryptographicOperations.FixedTimeEquals(HashPin(pin, f.Salt, f.Iter), f.Hash))
        {
            // Writes only when there is something to reset.
            if (f.Fails != 0 || f.Until != 0) WriteLock(f with { Fails = 0, Until = 0 });
            return new PinAttempt(PinResult.Ok, 0, 0, false);
        }
        // With FreeTries 5, failures 1 to 4 give no wait (4 leaves 1 try). 5 gives 30 s, 6 gives
        // 60 s, and 10 gives 30,000 << 5 = 960,000, capped to 900,000.
        var fails = f.Fails + 1;
        var until = Backoff(fails, now);
        WriteLock(f with { Fails = fails, Until = until });
        return until <= 0
            ? new PinAttempt(PinResult.Wrong, FreeTries - fails, 0, false)
            : new PinAttempt(PinResult.LockedOut, 0, until, false);
    }

    /// <summary>Wipes the legacy lock file and the retired machine key.</summary>
    private void WipeLegacy()
    {
        // The machine key path exists only when _keys is a DpapiKeyFile; a null entry is skipped.
        foreach (var path in new[] { LockPath, (_keys as DpapiKeyFile)?.Path })
            if (path != null) SecureDelete(path, _log);
    }

    /// <summary>Overwrites a file with random bytes, then deletes it.</summary>
    internal static void SecureDelete(string path, Action<string> log)
    {
        try
        {
            if (!File.Exists(path)) return;
            // The overwrite is capped at 1 MiB and is at least 64 bytes. A 10-byte file gets 64
            // random bytes; a 5 MB file has only its first 1 MiB overwritten.
            var length = (int)Math.Min(new FileInfo(path).Length, 1_048_576L);
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(RandomNumberGenerator.GetBytes(Math.Max(length, 64)));
                // WriteThrough plus Flush(true) push the random bytes to disk before the delete.
                fs.Flush(true);
            }
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only the type name is logged, and the file may remain; FinishErase counts the paths
            // it expects gone and fails if any survive.
            log("wipe failed: " + e.GetType().Name);
        }
    }

    // ---------------------------------------------------------------- unreadable copies

    /// <summary>Moves the vault, files and notes that cannot be read aside under dated names, and
    /// re-opens an empty store on the held key. Returns the vault copy's path.</summary>
    public string MoveUnreadableAside()
    {
        string aside;
        lock (_gate)
        {
            // Refused only for a read-only legacy open; it also runs while locked or unreadable.
            if (_unlocked && _readOnly) throw new VaultException("read_only");
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            aside = Path.Combine(Dir, "vault.unreadable-" + stamp + ".bin");
            if (File.Exists(VaultPath)) File.Move(VaultPath, aside);
            // The item layers close before their directory and notes file are moved.
            CloseItems();
            if (Directory.Exists(FilesDir)) Directory.Move(FilesDir, Path.Combine(Dir, "files.unreadable-" + stamp));
            if (File.Exists(NotesPath)) File.Move(NotesPath, Path.Combine(Dir, "notes.unreadable-" + stamp + ".bin"));
            // Reopens the store on the held key once the old vault file has been moved away from
            // VaultPath.
            if (_unlocked && _dek != null) OpenStore(new MemoryKeyStore(_dek), false);
        }
        RaiseChanged();
        return aside;
    }

    /// <summary>The set-aside copies in the vault directory, sorted.</summary>
    public IReadOnlyList<string> SetAsideCopies()
    {
        // Collects three kinds of entry: rekey set-aside directories by prefix, vault and notes
        // files named as MoveUnreadableAside names them, and files directories named the same way.
        var list = new List<string>();
        if (!Directory.Exists(Dir)) return list;
        try
        {
            foreach (var path in Directory.EnumerateFileSystemEntries(Dir))
            {
                var name = Path.GetFileName(path);
                if (name.StartsWith(VaultRekey.AsidePrefix, StringComparison.Ordinal) && Directory.Exists(path))
                    list.Add(path);
                else if (Regex.IsMatch(name, @"^(vault|notes)\.unreadable-[0-9-]+\.bin$") && File.Exists(path))
                    list.Add(path);
                else if (Regex.IsMatch(name, @"^files\.unreadable-[0-9-]+$") && Directory.Exists(path))
                    list.Add(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // An enumeration error yields what was found so far. With the yyyyMMdd-HHmmss stamps, an
        // ordinal sort puts each kind oldest first.
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    // ---------------------------------------------------------------- erase

    public string ErasePendingPath => Path.Combine(Dir, "erase.pending");
    public bool ErasePending => File.Exists(ErasePendingPath);

    /// <summary>Finishes an interrupted erase. True while it is still pending; retried at most every
    /// 5 s unless <paramref name="force"/>.</summary>
    private bool EnsureErased(bool force = false)
    {
        // Non-forced callers (IsEnrolled, ReadKeyFile) retry at most every 5 s by the tick count
        // and report still pending in between. The constructor, Enrol and SetUpLocal force a
        // retry.
        if (!File.Exists(ErasePendingPath)) return false;
        var now = Environment.TickCount64;
        if (!force && _eraseTriedAt != 0 && now - _eraseTriedAt < 5000) return true;
        _eraseTriedAt = now;
        lock (_rekeyGate)
        {
            // Rechecked under _rekeyGate because another thread may have finished the erase while
            // this one waited.
            if (!File.Exists(ErasePendingPath)) return false;
            try
            {
                var keep = false;
                // An unreadable marker counts as keep = false, so the set-aside copies are deleted
                // too.
                try { keep = JsonNode.Parse(File.ReadAllText(ErasePendingPath))?["keep"]?.GetValue<bool>() ?? false; }
                catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { }
                FinishErase(keep);
                _log("vault: an interrupted erase was finished");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log("vault: erase still pending: " + e.GetType().Name);
            }
        }
        // Pending exactly while the marker exists; FinishErase deletes it only as its last step.
        return File.Exists(ErasePendingPath);
    }

    /// <summary>Erases the vault: keys, device bindings, data and (unless kept) the set-aside
    /// copies. A marker is written first so an interrupted erase is finished on the next start.</summary>
    public void EraseAll(bool keepSetAside = false)
    {
        var wasOpen = false;
        try
        {
            lock (_gate)
            {
                // Kept so AfterLock fires only when the vault was actually open.
                wasOpen = _unlocked;
                _unlocked = false;
                CloseAll();
                Error = null;
                // Device bindings and the attempt mirror are found only through a key file,
                // including its .tmp, .rk and .old copies, so they go before those files are
                // wiped. An unreadable one is skipped.
                foreach (var path in KeyArtefacts())
                {
                    try
                    {
                        if (VaultKeyFile.Read(path) is { IsLocal: true } f)
                        {
                            DeleteLocalKeys(f);
                            _attempts.Remove(f.VaultId);
                        }
                    }
                    catch (VaultException) { }
                }
                Directory.CreateDirectory(Dir);
                // The marker is written before anything is deleted, so a crash partway through is
                // finished by EnsureErased, with the same keep choice.
                AtomicFile.Write(ErasePendingPath, Encoding.UTF8.GetBytes(
                    new JsonObject { ["v"] = 1, ["keep"] = keepSetAside }.ToJsonString()));
                // An IOException from here leaves the marker in place and propagates; the finally
                // block still fires the events.
                lock (_rekeyGate) FinishErase(keepSetAside);
            }
            _log("vault: erased" + (keepSetAside ? " (set-aside copies kept)" : ""));
        }
        finally
        {
            if (wasOpen)
            {
                try { AfterLock?.Invoke(); }
                catch (Exception e) { _log("AfterLock handler: " + e.GetType().Name); }
            }
            RaiseChanged();
        }
    }

    private void FinishErase(bool keepSetAside)
    {
        // Gives each erase step a named point for RekeyStepHook.
        void Hook(string step) => RekeyStepHook?.Invoke("erase:" + step);

        var journal = Path.Combine(Dir, VaultRekey.JournalName);
        Hook("journal");
        // The journal goes first so EnsureRecovered cannot try to finish a rekey over half-erased
        // files.
        DeleteIfThere(journal + ".tmp");
        DeleteIfThere(journal);
        Hook("keys");
        // Key material is overwritten before deletion; the data files below are only deleted.
        foreach (var path in KeyArtefacts()) SecureDelete(path, _log);
        Hook("legacy");
        WipeLegacy();
        var legacyKey = (_keys as DpapiKeyFile)?.Path;
        if (legacyKey != null) SecureDelete(legacyKey + ".tmp", _log);
        SecureDelete(LockPath + ".tmp", _log);
        Hook("data");
        foreach (var path in DataArtefacts()) DeleteIfThere(path);
        Hook("files");
        if (Directory.Exists(FilesDir)) Directory.Delete(FilesDir, true);
        Hook("view");
        VaultFilesStore.SweepTemp(Dir);
        if (Directory.Exists(ViewDir)) Directory.Delete(ViewDir, true);
        if (!keepSetAside)
        {
            Hook("set_aside");
            foreach (var path in SetAsideCopies())
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else DeleteIfThere(path);
            }
        }
        // Example: if notes.bin.tmp survived and one set-aside directory remains with keep false,
        // left = 2 and this throws "erase incomplete (2)", leaving the marker for a retry.
        var left = KeyArtefacts().Concat(DataArtefacts()).Append(journal).Append(LockPath).Count(File.Exists)
                   + (Directory.Exists(FilesDir) ? 1 : 0)
                   + ((_keys as DpapiKeyFile)?.Path is { } keyPath && File.Exists(keyPath) ? 1 : 0)
                   + (keepSetAside ? 0 : SetAsideCopies().Count);
        if (left > 0) throw new IOException($"erase incomplete ({left})");
        Hook("done");
        // The marker goes last, only after everything else checked out as gone.
        File.Delete(ErasePendingPath);
        DeleteIfThere(ErasePendingPath + ".tmp");
    }

    private IEnumerable<string> KeyArtefacts()
    {
        // The key file plus its temp, rekey and previous copies.
        foreach (var suffix in new[] { "", ".tmp", ".rk", ".rk.tmp", ".old" })
            yield return KeyFilePath + suffix;
    }

    private IEnumerable<string> DataArtefacts()
    {
        // Six paths: the vault and notes files, each with its temp and rekey copies.
        foreach (var path in new[] { VaultPath, NotesPath })
            foreach (var suffix in new[] { "", ".tmp", ".rk" })
                yield return path + suffix;
    }

    private static void DeleteIfThere(string p)
    {
        if (File.Exists(p)) File.Delete(p);
    }
}
