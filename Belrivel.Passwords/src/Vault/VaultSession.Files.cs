using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Belrivel.Core;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;

namespace Belrivel.Passwords.Vault;

// The PIN in front of the key (and the migration down from the pre-2.0 machine-local one), and the
// key file's sharing with the phone: pair, rekey, change PIN, lose phone → reset with recovery,
// plus the this-PC-only mode and its conversions. Kept apart from
// VaultSession.cs, whose remaining member is the lifecycle.
// (The unreadable-copy recovery that once shared this file moved to Manage.cs.)
public sealed partial class VaultSession
{
    /// <summary>
    /// The pre-2.0 lock.bin fields, as written by WriteLock.
    /// </summary>
    private sealed record LockFile(byte[] Salt, int Iter, byte[] Hash, int Fails, long Until, bool Hello);
    // A device binding: the protector's tag, the sealed device key, and the TPM PIN key when there is one.
    private sealed record LocalBind(string Bind, string Blob, string PinKey = "");

    // ---------------------------------------------------------------- PIN

    /// <summary>The key file's verdict on a PIN attempt.</summary>
    public PinAttempt CheckPin(string pin, out SecretBytes kPin)
    {
        // Serialised per session: the counter is read, bumped and written by one attempt at a
        // time.
        lock (_pinGate) return CheckPinOnce(pin, out kPin);
    }

    /// <param name="kPin">The PIN's share of the key — non-null only when the PIN is right.</param>
    private PinAttempt CheckPinOnce(string pin, out SecretBytes kPin)
    {
        // Callers read kPin only on PinResult.Ok; on every other result it is null.
        kPin = null!;
        VaultKeyFile file;
        // Only the key file read runs under _gate; the PBKDF2 run below stays outside it so the
        // vault isn't blocked for its duration.
        lock (_gate) file = RequireKeyFile();
        var now = _now();
        var mono = MonoMs();
        var boot = BootId();
        // An active lockout returns before the PIN is even validated, so no guess is checked while
        // locked.
        var (held, fails) = Gate(file, now, mono, boot);
        if (held != null) return held.Value;
        // A malformed PIN costs no attempt and runs no KDF.
        if (!IsValidPin(pin)) return new PinAttempt(PinResult.BadFormat, Math.Max(0, FreeTries - fails), 0, false);

        // Loaded before counting so a missing device key cannot burn a PIN attempt.
        var devKey = file.IsLocal ? LoadDevKey(file) : null;
        try
        {
            // Counter written before the KDF runs: a crash or kill mid-check still counts the
            // guess. E.g. with 5 prior fails: candidateFails 6, wait 30 s << 1 = 60 s.
            var candidateFails = fails + 1;  // provisional; persisted below if the counter writes
            var candidateWait = BackoffMs(candidateFails);
            // If the counter cannot be stored, nothing is tried and the caller sees a lockout of
            // at least 30 s flagged as unsaved.
            if (!PersistAttempt(file.VaultId, Stamp(candidateFails, candidateWait, now, mono, boot)))
            {
                _log("vault: PIN attempt not counted (counter not saved), nothing tried");
                return new PinAttempt(PinResult.LockedOut, 0,
                    now + Math.Max(candidateWait, FirstWaitMs), true);
            }
            // Incremented only after the counter is stored, so tests can prove locked-out or
            // unsaved attempts never reach the KDF.
            KdfRunsForTests++;
            var pinShare = Vault2fCrypto.KPin(pin, file.PinSalt, file.Iter);
            bool right;
            if (devKey != null)
            {
                byte[] hwKey;
                // On a TPM vault the PIN share is signed by the hardware key, so guessing needs
                // this device.
                try { hwKey = HardenPin(file.PinKey, file.VaultId, pinShare); }
                catch (VaultException)
                {
                    CryptographicOperations.ZeroMemory(pinShare);
                    // Only the hardware factor failed this time: do not burn a PIN attempt.
                    PersistAttempt(file.VaultId, Stamp(fails, 0, now, mono, boot));
                    throw;
                }
                try
                {
                    var pair = Vault2fCrypto.UnwrapPair("pin+dev", hwKey, devKey, file.VaultId,
                        file.Wraps["pin+dev"]);
                    // The this-PC check is the unwrap itself: a wrong PIN gives no key. The
                    // recovered key is only a yes/no and is wiped.
                    right = pair != null; if (pair != null) CryptographicOperations.ZeroMemory(pair);
                }
                finally { CryptographicOperations.ZeroMemory(hwKey); }
            }
            else
                right = CryptographicOperations.FixedTimeEquals(
                    Vault2fCrypto.PinVerifier(pinShare, file.VaultId), file.PinVerifier);
            if (right)
            {
                // Reset the counter; the vault opens even on a failed write (the PIN was right and
                // the counter is advisory). On the next wrong PIN the counter writes again.
                if (!PersistAttempt(file.VaultId, AttemptState.Zero))
                    _log("vault: attempt counter reset not saved (opened anyway)");
                // Ownership of pinShare passes to the SecretBytes; it is not wiped here.
                kPin = new SecretBytes(pinShare);
                return new PinAttempt(PinResult.Ok, 0, 0, false);
            }
            else CryptographicOperations.ZeroMemory(pinShare);
            // A wrong PIN that triggers a wait reports LockedOut; otherwise the tries left, e.g.
            // after 3 fails: 5 − 3 = 2.
            return candidateWait > 0
                ? new PinAttempt(PinResult.LockedOut, 0, now + candidateWait, false)
                : new PinAttempt(PinResult.Wrong, FreeTries - candidateFails, 0, false);
        }
        finally
        {
            // The device key is wiped on every exit, including the rethrow above.
            if (devKey != null) CryptographicOperations.ZeroMemory(devKey);
        }
    }

    /// <summary>
    /// The current wait without trying a PIN — what the PIN box shows the moment it opens.
    /// </summary>
    public PinAttempt PinWait()
    {
        lock (_pinGate)
        {
            VaultKeyFile? file;
            lock (_gate) file = ReadKeyFile();
            if (file == null) return new PinAttempt(PinResult.NotSetUp, 0, 0, false);
            // Read-only view of the counters, though Gate may still write back a stale or missing
            // one.
            var (held, fails) = Gate(file, _now(), MonoMs(), BootId());
            return held ?? new PinAttempt(PinResult.Ok, Math.Max(0, FreeTries - fails), 0, false);
        }
    }

    /// <summary>
    /// Monotonic tick in milliseconds; boot identifier. Injectable for tests.
    /// </summary>
    internal Func<long> MonoMs { get; set; } = null!;
    internal Func<long> BootId { get; set; } = null!;

    /// <summary>The legacy lock file's lockout deadline after <paramref name="fails"/> failures.</summary>
    private static long Backoff(int fails, long now)
    {
        if (fails < FreeTries) return 0;
        // Same curve as BackoffMs but as an absolute deadline for lock.bin, which stores only
        // wall-clock time.
        return now + Math.Min(MaxWaitMs, FirstWaitMs << Math.Min(10, fails - FreeTries));
    }

    /// <summary>
    /// No wait for the first <see cref="FreeTries"/> failures, then 30 s doubling per failure,
    /// capped at 15 minutes.
    /// </summary>
    private static long BackoffMs(int fails)
    {
        if (fails < FreeTries) return 0;
        // Shift capped at 10 so large counts can't overflow; with MaxWaitMs the wait stops growing
        // at 15 min anyway. E.g. fails 7 → 30 s << 2 = 120 s.
        return Math.Min(MaxWaitMs, FirstWaitMs << Math.Min(10, fails - FreeTries));
    }

    private static AttemptState Stamp(int fails, long waitMs, long now, long mono, long boot) =>
        waitMs <= 0 ? new AttemptState(fails, 0, 0, 0, 0) : new AttemptState(fails, now + waitMs, waitMs, mono, boot);

    /// <summary>How long the lockout still runs — and whether the counter is <i>stale</i>: its tick
    /// comes from another boot, or it carries only a wall-clock deadline.</summary>
    private static long RemainingMs(AttemptState s, long now, long mono, long boot, out bool stale)
    {
        stale = false;
        if (s.Wait <= 0 && s.Until <= 0) return 0;              // never locked
        long rem;
        // Same boot and the tick has not gone backwards: count elapsed monotonic time, immune to
        // wall-clock changes. E.g. wait 60 s, 20 s elapsed → 40 s left.
        if (s.Wait > 0 && s.Tick != 0 && s.Boot == boot && mono >= s.Tick)
            return Math.Clamp(s.Wait - (mono - s.Tick), 0, MaxWaitMs);  // elapsed, in the device's own unit
        // A reboot resets the tick, so the full wait is served again rather than trusting the wall
        // clock.
        if (s.Wait > 0 && s.Tick != 0) rem = s.Wait;            // another boot: the whole wait again
        else { rem = s.Until - now; }                           // wall-clock deadline only
        if (rem <= 0) return 0;                                 // already past: the lockout is over
        // Stale means the caller rewrites it with a fresh tick, so the next read can count elapsed
        // time.
        stale = true;
        return Math.Min(rem, MaxWaitMs);
    }

    /// <summary>
    /// What the counters say: the key file's, and for a this-PC vault also the OS mirror's — the
    /// longer wait and the higher fail count win. A stale or missing counter is written back.
    /// </summary>
    private (PinAttempt? Held, int Fails) Gate(VaultKeyFile f, long now, long mono, long boot)
    {
        var fails = f.Fails;
        long remaining = RemainingMs(f.Attempt, now, mono, boot, out var dirty);
        var mirrorMissing = false;
        if (f.IsLocal)
        {
            if (_attempts.Get(f.VaultId) is { } mirror)
            {
                // The larger fail count and the longer wait win, so rolling back just one of the
                // two copies gains nothing.
                fails = Math.Max(fails, mirror.Fails);
                var mirrorRemaining = RemainingMs(mirror, now, mono, boot, out var mirrorStale);
                if (mirrorRemaining > remaining) remaining = mirrorRemaining;
                dirty |= mirrorStale;
            }
            else
            {
                // No mirror value: treated as locked, not as consent to an immediate retry.
                mirrorMissing = true;
                fails = Math.Max(fails, FreeTries);
                remaining = Math.Max(remaining, FirstWaitMs);
            }
        }
        if (remaining <= 0) return (null, fails);
        // Rewritten only when stale or missing; if that write fails the lockout is still returned,
        // flagged as unsaved.
        if ((dirty || mirrorMissing) && !PersistAttempt(f.VaultId, Stamp(fails, remaining, now, mono, boot)))
            return (new PinAttempt(PinResult.LockedOut, 0, now + remaining, true), fails);
        return (new PinAttempt(PinResult.LockedOut, 0, now + remaining, false), fails);
    }

    /// <summary>
    /// Writes the attempt record — for a this-PC vault to the OS mirror first, then to the key
    /// file — and reads both back. False when the counter did not land as written.
    /// </summary>
    private bool PersistAttempt(string vaultId, AttemptState s)
    {
        lock (_gate)
        {
            try
            {
                var file = RequireKeyFile();
                // A different vault id means the key file was replaced meanwhile: the record is
                // not written to the wrong vault.
                if (file.VaultId != vaultId) return false;

                var wroteAttempt = true;
                if (file.IsLocal)
                {
                    // The OS mirror goes first: a crash between the two writes leaves the higher
                    // count in at least one place.
                    _attempts.Set(vaultId, s);
                    // Read back and compared by record equality; a silent write failure shows up
                    // as false.
                    wroteAttempt = _attempts.Get(vaultId) is { } mirror && mirror == s;
                }
                try { file.WithAttempt(s).Write(KeyFilePath); }
                catch (VaultException e)
                {
                    _log($"vault: attempt counter not written ({e.Reason})");
                    return false;
                }
                // The key file is read back too; both copies must hold exactly s.
                var confirmKey = ReadKeyFile();
                return wroteAttempt && confirmKey is { } confirmed && confirmed.VaultId == vaultId && confirmed.Attempt == s;
            }
            catch (VaultException e) { _log($"vault: attempt counter not saved ({e.Reason})"); return false; }
        }
    }

    /// <summary>The device key for a this-PC vault: unsealed from the key file's blob with the bind
    /// tag it was enrolled under.</summary>
    private byte[] LoadDevKey(VaultKeyFile f) =>
        _devKeys.Unprotect(f.DevBind, f.DevKey, f.VaultId) ?? throw new VaultException("device_key_missing");

    /// <summary>The PIN's share of the key on this device — mixed with a TPM signature when the vault
    /// has a PIN key; without one, kPin is used as is.</summary>
    private byte[] HardenPin(string pinKey, string vaultId, ReadOnlySpan<byte> kPin)
    {
        // Without a PIN key the share is returned as a copy, so the caller can always wipe the
        // result.
        if (pinKey.Length == 0) return kPin.ToArray();
        // A missing or failing TPM key reads as device_key_missing; CheckPinOnce then refunds the
        // attempt.
        var sig = _devKeys.SignPin(pinKey, kPin) ?? throw new VaultException("device_key_missing");
        try { return Vault2fCrypto.PinHw(kPin, sig.AsSpan(), vaultId); }
        finally { CryptographicOperations.ZeroMemory(sig); }
    }

    /// <summary>A fresh device binding: the device key sealed by the protector (the TPM when there
    /// is one), plus, with a TPM, a PIN key so PIN guesses are bound to the hardware.</summary>
    private LocalBind NewLocalBind(byte[] kDev, string vaultId)
    {
        var (tag, blob) = _devKeys.Protect(kDev, vaultId);
        // Only the "tpm" protector gets a PIN key; any other tag, or a failed creation, gives an
        // empty one.
        var pinKey = tag == "tpm" ? _devKeys.CreatePinKey() ?? "" : "";
        if (pinKey.Length == 0)
            _log("vault: no TPM PIN key (PIN guesses not bound to hardware; longer PIN required)");
        return new LocalBind(tag, blob, pinKey);
    }

    /// <summary>Drops a key file's device artefacts — the sealed device key and its PIN key.</summary>
    private void DeleteLocalKeys(VaultKeyFile f)
    {
        _devKeys.Delete(f.DevBind, f.DevKey);
        // An empty PIN key means none was made, so nothing is deleted there.
        if (f.PinKey.Length > 0) _devKeys.DeletePinKey(f.PinKey);
    }

    private static bool IsPhonePair(string pair) => pair is "pin+phone" or "phone+rec";
    private static bool IsDevPair(string pair) => pair is "pin+dev" or "dev+rec";

    /// <summary>Opens one wrapped copy of the key, or throws <paramref name="reason"/> on a wrong
    /// factor. A phone pair on a this-PC vault (and a device pair on a phone vault) is
    /// <c>wrong_mode</c>.</summary>
    private SecretBytes Unwrap(string pair, ReadOnlySpan<byte> first, ReadOnlySpan<byte> second, string reason)
    {
        VaultKeyFile f;
        lock (_gate) f = RequireKeyFile();
        // The mode check comes before the lookup so a cross-mode pair reports wrong_mode, not
        // phone_removed.
        if (f.IsLocal ? IsPhonePair(pair) : IsDevPair(pair)) throw new VaultException("wrong_mode");
        // A share whose pairing was removed has no wrapped copy: that pair is unavailable.
        if (!f.Wraps.TryGetValue(pair, out var wrapB64)) throw new VaultException("phone_removed");
        // Input length is a precondition: fail closed as bad factor.
        if (first.Length != 32 || second.Length != 32) throw new VaultException(reason);
        var key = Vault2fCrypto.UnwrapPair(pair, first, second, f.VaultId, wrapB64);
        return key != null ? new SecretBytes(key) : throw new VaultException(reason);
    }

    /// <summary>The key, from the PIN's share and the phone's.</summary>
    public SecretBytes UnwrapPinPhone(SecretBytes kPin, ReadOnlySpan<byte> kPhone) =>
        Unwrap("pin+phone", kPin.Bytes, kPhone, "wrong_phone");

    /// <summary>The key, from the PIN and the recovery code.</summary>
    public SecretBytes UnwrapPinRecovery(SecretBytes kPin, ReadOnlySpan<byte> rc16)
    {
        // The recovery code is 16 raw bytes; KRec turns it into the 32-byte share that Unwrap
        // expects.
        if (rc16.Length != 16) throw new VaultException("wrong_code");
        var kRec = Vault2fCrypto.KRec(rc16);
        try { return Unwrap("pin+rec", kPin.Bytes, kRec, "wrong_code"); }
        finally { CryptographicOperations.ZeroMemory(kRec); }
    }

    /// <summary>The key, from the phone's share and the recovery code (PIN forgotten).</summary>
    public SecretBytes UnwrapPhoneRecovery(ReadOnlySpan<byte> kPhone, ReadOnlySpan<byte> rc16)
    {
        if (rc16.Length != 16) throw new VaultException("wrong_code");
        var kRec = Vault2fCrypto.KRec(rc16);
        try { return Unwrap("phone+rec", kPhone, kRec, "wrong_code"); }
        finally { CryptographicOperations.ZeroMemory(kRec); }
    }

    /// <summary>Unlocks with a key already verified and the phone's share held — the plain way in.</summary>
    public void OpenWithPhone(SecretBytes dek, ReadOnlySpan<byte> kPhone)
    {
        // Length checked outside _gate before any state changes.
        if (kPhone.Length != 32) throw new VaultException("wrong_phone");
        lock (_gate)
        {
            // The result is discarded; it only confirms the key file exists and no foreign journal
            // is pending.
            RequireKeyFile();  // fail if not enrolled
            OpenEnrolled(dek.Bytes, kPhone.ToArray(), null);
        }
        RaiseChanged();
    }

    /// <summary>
    /// Lost phone: unlocks with the key from PIN + recovery code. The phone's pairing is removed
    /// from the key file — the PIN + recovery copy stays — and the PIN share is held until a new
    /// phone is enrolled (<see cref="ReplacePhone"/>).
    /// </summary>
    public void OpenWithRecovery(SecretBytes dek, SecretBytes kPin)
    {
        lock (_gate)
        {
            var f = RequireKeyFile();
            // A this-PC vault refuses; its own door (ResetLocalPin) is the local route.
            if (f.IsLocal) throw new VaultException("wrong_mode");
            if (!f.PhoneRemoved)
            {
                // Verified change: keep the recovery factor while removing the phone pairing.
                var recRaw = f.Wraps["pin+rec"];
                f.WithoutPhone().Write(KeyFilePath);
                var check = ReadKeyFile();
                // A write that lost the recovery wrap would leave only PIN + phone, and the phone
                // is lost: refused before opening.
                if (check == null || !check.PhoneRemoved || check.Wraps["pin+rec"] != recRaw)
                    throw new VaultException("write");
                _log("vault: the lost phone's key share was removed (PIN + recovery code until a new phone is enrolled)");
            }
            // The PIN share is kept (copied) so ReplacePhone can re-wrap under the same PIN
            // without asking again.
            OpenEnrolled(dek.Bytes, null, kPin.Bytes.ToArray());
        }
        RaiseChanged();
    }

    /// <summary>Holds a key from an enrolment, a PIN change or a rekey and opens the vault on it.</summary>
    private void OpenEnrolled(byte[] dek, byte[]? kPhone, byte[]? kPinPending)
    {
        CloseAll();
        // Copied: callers zero their own arrays after this returns; kPhone and kPinPending are
        // taken over as they are.
        _dek = dek.ToArray();
        _kPhone = kPhone;
        _kPinPending = kPinPending;
        _readOnly = false;
        // A foreign journal or unreadable file gives no rekey flag and phone mode, and the open
        // proceeds.
        try { var f = ReadKeyFile(); _rekeyDue = f is { RekeyDue: { Length: > 0 } } ? f.RekeyDue : null; _local = f is { IsLocal: true }; }
        catch (VaultException) { _rekeyDue = null; _local = false; }  // opening shows the unreadable state, not a throw
        OpenStore(new MemoryKeyStore(_dek), false);
        // _dek stays held: the files and notes layers open on the same key.
    }

    /// <summary>Enrols the PC the first time the phone pairs: the vault is sealed under a key whose
    /// wraps need the PIN plus the phone's share (or the recovery code). An existing vault under the
    /// pre-2.0 machine key is adopted — re-sealed under a fresh key when it holds data — and the
    /// retired machine key is wiped. Refuses when a vault is already set up. Returns the recovery
    /// code.</summary>
    public string Enrol(string pin, string vaultId, ReadOnlySpan<byte> kPhone, string phoneDev, string phoneName)
    {
        if (!IsValidPin(pin)) throw new VaultException("bad_pin");
        // Both ids are 22 characters and the phone share 32 bytes; anything else is rejected
        // before any state changes.
        if (vaultId.Length != 22 || kPhone.Length != 32 || phoneDev.Length != 22) throw new VaultException("bad_enrolment");
        string code;
        var rekeyPending = false;
        // Outside _gate, so handlers that save through Write can still take it.
        RaiseBeforeRekey();  // a sync a file save may have queued must not cross the rotation
        lock (_gate)
        {
            if (EnsureErased(force: true)) throw new VaultException("erase_pending");  // no key file would read as "set up" below
            if (IsEnrolled) throw new VaultException("already_set_up");
            // Adopt the key the vault is already locked with.
            byte[]? oldDek = null;
            var legacy = File.Exists(LockPath);
            // A legacy vault must be open (read only) first; that is what proves its old PIN.
            if (legacy && (!_unlocked || !_readOnly)) throw new VaultException("locked");
            // Only with a legacy lock file, or a vault file beside an existing machine key, is the
            // old key worth adopting.
            if (legacy || (VaultFileExists && _keys.Exists))
                try { oldDek = _keys.Load(); }
                // The machine key could not be read: the vault is sealed under a new key instead.
                catch (VaultException e) { _log($"enrol: legacy key {e.Reason}, new key"); }
            // Rotation only when the old key sealed something; an empty directory just takes a
            // fresh key.
            var hadData = oldDek != null && (VaultFileExists || File.Exists(NotesPath) || Directory.Exists(FilesDir));
            // No usable old key: a fresh one, and with hadData false nothing is rotated under it.
            oldDek ??= RandomNumberGenerator.GetBytes(32);

            byte[]? rotated = null;
            try
            {
                // Everything is closed and wiped before the store files are rewritten.
                CloseAll();
                // A vault with data in it is re-sealed under the new key.
                var (codeOut, dekOut) = InstallKeyFile(
                    oldDek, rotate: hadData, legacy: true,
                    vaultId, pin, kPhone, phoneDev, phoneName, default);
                code = codeOut;
                rotated = dekOut;
                // Rekey left pending: the key file is written but the data is not fully re-sealed,
                // so the vault is not opened on the new key.
                if (rotated == null)
                {
                    rekeyPending = true;     // key installed but the rekey is still pending:
                    // Marks it open so the Lock() after the block fires AfterLock and Changed.
                    _unlocked = true;           // relock below rather than open on it
                }
                else OpenEnrolled(rotated, kPhone.ToArray(), null);
            }
            finally
            {
                // Wiped even when adopted: InstallKeyFile hands back its own copy.
                CryptographicOperations.ZeroMemory(oldDek);
                if (rotated != null) CryptographicOperations.ZeroMemory(rotated);
            }
        }
        _log("vault enrolled (pin + phone)");
        // Outside _gate because Lock raises events.
        if (rekeyPending) Lock();   // nothing was read — relock on whatever the later confirm-and-open finds
        RaiseChanged();
        return code;
    }

    /// <summary>
    /// Whether a key file unwraps to exactly <paramref name="dek"/> through its daily pair — the
    /// very path a fresh process takes. Matching nothing is false (not an error).
    /// </summary>
    private static bool KeyFileOpens(VaultKeyFile f, byte[]? kPin, byte[]? kPhone, byte[] dek)
    {
        // DailyPair is the pair an ordinary unlock uses; its absence means this file cannot open
        // that way.
        if (!f.Wraps.TryGetValue(f.DailyPair, out var wrapB64)) return false;
        // Unwraps with the shares the caller will actually use; for a this-PC file kPin is the
        // hardened one.
        var key = Vault2fCrypto.UnwrapPair(f.DailyPair, kPin, kPhone, f.VaultId, wrapB64);
        var ok = key != null && CryptographicOperations.FixedTimeEquals(key, dek);
        if (key != null) CryptographicOperations.ZeroMemory(key);
        return ok;
    }

    /// <summary>Writes a new key file for the vault: with <paramref name="rotate"/> the data is
    /// re-sealed under a fresh vault key first; otherwise only the key file is rewritten. Returns
    /// the new recovery code and the key now in force (null while a rekey is still pending).</summary>
    private (string Code, byte[]? Dek) InstallKeyFile(byte[] oldDek, bool rotate, bool legacy,
        string vaultId, string? pin, ReadOnlySpan<byte> kPhone, string phoneDev, string phoneName,
        (byte[] salt, int iter, byte[] kPin)? keepSalt,
        bool requireRotation = false, bool setAside = false, LocalBind? local = null)
    {
        var r = InstallKeyFileCore(oldDek, rotate, legacy, vaultId, pin, kPhone, phoneDev, phoneName,
                                   keepSalt, requireRotation, setAside, local);
        // A device-bound key file starts with a zeroed attempt mirror.
        if (local != null) _attempts.Set(vaultId, AttemptState.Zero);
        return r;
    }

    private (string Code, byte[]? Dek) InstallKeyFileCore(byte[] oldDek, bool rotate, bool legacy,
        string vaultId, string? pin, ReadOnlySpan<byte> kPhone, string phoneDev, string phoneName,
        (byte[] salt, int iter, byte[] kPin)? keepSalt,
        bool requireRotation, bool setAside, LocalBind? local)
    {
        // Reset first so a caller never reads the last run's error after this one succeeded.
        LastRekeyError = null;
        LastRekeyUnreadable = 0;
        LastRekeySpace = null;
        var rc16 = RandomNumberGenerator.GetBytes(16);
        var kp = kPhone.ToArray();
        byte[]? kPinDaily = null;
        byte[] salt; int iter;
        byte[] kPin;
        // Kept salt: the PIN share is unchanged, so the same PIN still opens. Otherwise a new salt
        // and the current iteration count.
        if (keepSalt is { } ks) { salt = ks.salt; iter = ks.iter; kPin = ks.kPin.ToArray(); }
        else { salt = RandomNumberGenerator.GetBytes(16); iter = NewPinIterations; kPin = Vault2fCrypto.KPin(pin!, salt, iter); }

        // The key file for vault key d: every pair of factors wraps a copy, and the recovery code
        // stays flagged unconfirmed until the user has kept it.
        VaultKeyFile Build(byte[] d) => (local != null
            ? VaultKeyFile.BuildLocal(vaultId, salt, iter, kPin, kPinDaily!, kp, rc16, d, local.Bind, local.Blob, local.PinKey)
            : VaultKeyFile.Build(vaultId, salt, iter, kPin, kp, rc16, d, phoneDev, phoneName))
            with { CodeUnconfirmed = true };

        try
        {
            // Computed before any write: a TPM failure here stops the install with nothing
            // changed.
            kPinDaily = local != null ? HardenPin(local.PinKey, vaultId, kPin) : kPin.ToArray();
            var code = Vault2fCrypto.RecoveryCode(rc16);

            if (rotate)
            {
                byte[]? dek = RandomNumberGenerator.GetBytes(32);
                var rekey = NewRekey();
                lock (_rekeyGate)
                {
                    _rekeyRunning = true;
                    try
                    {
                        var newDek = dek;
                        // The check runs on the new key file before any key file is replaced, with
                        // the same shares a later unlock uses.
                        rekey.Run(oldDek, newDek, Build(newDek),
                                  nf => KeyFileOpens(nf, kPinDaily, kp, newDek),  // before any key file is replaced
                                  legacy, WipeLegacy, setAside);
                        if (rekey.Incomplete) LastRekeyError = "rekey_pending";
                        // Incomplete: the journal stays for EnsureRecovered to finish, and no key
                        // is handed out.
                        if (rekey.Incomplete) return (code, null);
                        dek = null;  // now held by the handed-out array; do not wipe it in finally
                        return (code, newDek);
                    }
                    catch (VaultRekey.SkippedException skipped)
                    {
                        LastRekeyError = skipped.Reason;
                        LastRekeyUnreadable = skipped.Unreadable;
                        if (skipped.Reason == "disk_full") LastRekeySpace = (skipped.NeedBytes, skipped.FreeBytes);
                        // An explicit renewal refuses; otherwise the key file is rewritten under the
                        // unchanged key below, with the skipped rekey recorded as due.
                        if (requireRotation) throw new VaultException(skipped.Reason, skipped);
                    }
                    finally
                    {
                        if (dek != null) CryptographicOperations.ZeroMemory(dek);
                        _rekeyRunning = false;
                    }
                }
            }

            // Unchanged data key: rewrite the key file only; the seals underneath stay.
            var file = Build(oldDek) with { RekeyDue = rotate ? LastRekeyError ?? "" : "" };
            file.Write(KeyFilePath);
            // The key file just written must open on its own before the key is handed back.
            var written = ReadKeyFile() ?? throw new VaultException("write");
            // The written file is read back and must open to the same key; otherwise the key would
            // be returned against a file that cannot unlock.
            if (!KeyFileOpens(written, kPinDaily, kp, oldDek)) throw new VaultException("write");
            // Legacy artefacts go only after the new file is proven to open.
            if (legacy) WipeLegacy();
            // A copy: callers wipe their own oldDek in their finally blocks.
            return (code, oldDek.ToArray());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(rc16);
            CryptographicOperations.ZeroMemory(kPin);
            if (kPinDaily != null) CryptographicOperations.ZeroMemory(kPinDaily);
            CryptographicOperations.ZeroMemory(kp);
        }
    }

    /// <summary>Lost phone, got a new one: after <see cref="OpenWithRecovery"/>,
    /// enrol the new phone's share, keeping the PIN's salt and share, and re-seal under a fresh key.
    /// Returns the new recovery code.</summary>
    public string ReplacePhone(string vaultId, ReadOnlySpan<byte> kPhone, string phoneDev, string phoneName)
    {
        if (vaultId.Length != 22 || kPhone.Length != 32 || phoneDev.Length != 22) throw new VaultException("bad_enrolment");
        string code;
        var rekeyPending = false;
        RaiseBeforeRekey();
        lock (_gate)
        {
            // Only reachable after OpenWithRecovery: the pending PIN share is the one the new
            // phone's wraps reuse.
            if (!_unlocked || _readOnly || _dek == null || _kPinPending == null) throw new VaultException("locked");
            var oldFile = RequireKeyFile();
            // Copied: CloseAll below wipes the held arrays.
            var dek = _dek.ToArray();
            var kPinPhone = _kPinPending.ToArray();
            byte[]? openDek = null;
            try
            {
                CloseAll();
                try
                {
                    var (codeOut, forOpen) = InstallKeyFile(
                        dek, rotate: true, legacy: false, vaultId, null, kPhone, phoneDev, phoneName,
                        (oldFile.PinSalt, oldFile.Iter, kPinPhone));
                    code = codeOut;
                    openDek = forOpen;
                }
                catch (Exception e) when (e is VaultException or IOException or UnauthorizedAccessException)
                {
                    // The install failed before the vault was re-keyed, so the old key and the
                    // pending share still open it.
                    OpenEnrolled(dek, null, kPinPhone.ToArray());  // roll back: the vault and its old pairing are intact
                    throw;
                }
                // Rekey pending: nothing is opened on the new key; relocked after the gate is
                // released.
                if (openDek == null) { rekeyPending = true; _unlocked = true; }
                else OpenEnrolled(openDek, kPhone.ToArray(), null);   // plain pairing again, with the new phone
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dek);
                CryptographicOperations.ZeroMemory(kPinPhone);
                if (openDek != null) CryptographicOperations.ZeroMemory(openDek);
            }
        }
        _log("vault: new phone enrolled after recovery");
        if (rekeyPending) Lock();   // nothing was read — relock on whatever the later confirm-and-open finds
        RaiseChanged();
        return code;
    }

    /// <summary>
    /// Forgotten PIN: the caller has opened the key with phone + recovery code; the key is re-sealed
    /// under the new PIN and the same phone, with a fresh recovery code, and the vault opens.
    /// </summary>
    public string ResetPinAndOpen(SecretBytes dek, ReadOnlySpan<byte> kPhone, string newPin)
    {
        if (!IsValidPin(newPin)) throw new VaultException("bad_pin");
        if (kPhone.Length != 32) throw new VaultException("wrong_phone");
        string code;
        var rekeyPending = false;
        RaiseBeforeRekey();
        lock (_gate)
        {
            // The phone's device id and name carry over; only the PIN share and recovery code are
            // new.
            var file = RequireKeyFile();
            CloseAll();
            byte[]? openDek = null;
            try
            {
                var (codeOut, forOpen) = InstallKeyFile(dek.Bytes, rotate: true, legacy: false,
                    file.VaultId, newPin, kPhone, file.PhoneDev, file.PhoneName, default);
                code = codeOut;
                openDek = forOpen;
                if (openDek == null) { rekeyPending = true; _unlocked = true; }
                else OpenEnrolled(openDek, kPhone.ToArray(), null);
            }
            finally { if (openDek != null) CryptographicOperations.ZeroMemory(openDek); }
        }
        _log("vault: PIN reset with phone + recovery code");
        if (rekeyPending) Lock();   // nothing was read — relock on whatever the later confirm-and-open finds
        RaiseChanged();
        return code;
    }

    /// <summary>
    /// Changes the PIN: the current PIN is verified on this PC, then the key is renewed under the new
    /// PIN's share with a fresh recovery code. Returns the new recovery code, or throws a
    /// VaultException reason.
    /// </summary>
    public (PinAttempt Cap, string? Code) ChangePin(string currentPin, string newPin)
    {
        if (!IsValidPin(newPin)) throw new VaultException("bad_pin");
        // Refuses a legacy, locked or phone-pending vault before spending a PIN attempt.
        RequireFullKeys();
        VaultKeyFile file;
        lock (_gate) file = RequireKeyFile();
        // A this-PC vault's floor depends on whether its key file has a TPM PIN key.
        RequireLocalPinLength(file, newPin);
        // Runs through the attempt counter like any unlock, so this cannot be used to guess PINs
        // freely.
        var cap = CheckPin(currentPin, out var kPin);
        if (cap.Result != PinResult.Ok) return (cap, null);
        // Not reused: the new PIN gets a new salt and share inside RenewUnlocked.
        kPin.Dispose();  // verified on this PC; the new key is derived below
        var code = RenewUnlocked(newPin, null, "vault: PIN changed, recovery code + vault key renewed");
        return (cap, code);
    }

    /// <summary>Issue a new recovery code with PIN + phone still in force, and renew the vault key so
    /// the old code's wraps stop opening. The same pipeline as changing the PIN
    /// (<see cref="RenewUnlocked"/>).</summary>
    public (PinAttempt Cap, string? Code) NewRecoveryCode(string currentPin)
    {
        RequireFullKeys();
        var cap = CheckPin(currentPin, out var kPin);
        if (cap.Result != PinResult.Ok) return (cap, null);
        using (kPin)
        {
            // Same renewal as a PIN change, minus the new PIN: the old code must stop opening.
            return (cap, RenewUnlocked(null, kPin.Bytes, "vault: new recovery code, vault key renewed"));
        }
    }

    /// <summary>
    /// Renew the vault key. <paramref name="setAsideUnreadable"/> moves unreadable ciphertext to
    /// set-aside copies. Requires the PIN and the full keys (phone not pending).
    /// </summary>
    public string RenewVaultKey(SecretBytes kPin, bool setAsideUnreadable)
    {
        RequireFullKeys();
        VaultKeyFile file;
        lock (_gate) file = RequireKeyFile();
        // Checked against the key file without touching the attempt counter; callers pass a kPin
        // already obtained.
        if (!PinMatches(file, kPin.Bytes)) throw new VaultException("wrong_pin");
        return RenewUnlocked(null, kPin.Bytes, "vault: vault key renewed" +
            (setAsideUnreadable ? " (unreadable items set aside)" : ""),
            requireRotation: true, setAside: setAsideUnreadable);
    }

    /// <summary>True when <paramref name="kPin"/> opens the key file's PIN factor (before any rewrite).</summary>
    private bool PinMatches(VaultKeyFile f, byte[] kPin)
    {
        // Phone vaults check the stored verifier; this-PC vaults have none, so the unwrap is
        // compared against the held key.
        if (!f.IsLocal)
            return CryptographicOperations.FixedTimeEquals(
                Vault2fCrypto.PinVerifier(kPin, f.VaultId), f.PinVerifier);
        var hw = HardenPin(f.PinKey, f.VaultId, kPin);
        try
        {
            lock (_gate)
            {
                // The this-PC check needs the held device key and vault key, so it only works
                // while open.
                if (_dek == null || _kPhone == null) throw new VaultException("locked");
                var pair = Vault2fCrypto.UnwrapPair("pin+dev", hw, _kPhone, f.VaultId, f.Wraps["pin+dev"]);
                var ok = pair != null && CryptographicOperations.FixedTimeEquals(pair, _dek);
                if (pair != null) CryptographicOperations.ZeroMemory(pair);
                return ok;
            }
        }
        finally { CryptographicOperations.ZeroMemory(hw); }
    }

    private static void RequireLocalPinLength(VaultKeyFile f, string newPin)
    {
        if (!f.IsLocal) return;
        var hw = f.PinKey.Length > 0;
        if (newPin.Length < MinLocalPinFor(hw))
            throw new VaultException(hw ? "pin_short" : "pin_short_no_tpm");
    }

    /// <summary>Renew the already-held key under new material (PIN change, new recovery code). On
    /// failure the vault re-opens on the key it already holds and the old material still works.</summary>
    private string RenewUnlocked(string? newPin, byte[]? keepPin, string logLine,
                                 bool requireRotation = false, bool setAside = false)
    {
        string code;
        var rekeyPending = false;
        RaiseBeforeRekey();  // settle queued saves before the rekey
        lock (_gate)
        {
            // In a this-PC vault _kPhone holds the device key, so the same check passes there.
            if (_dek == null || _kPhone == null || _readOnly || !_unlocked) throw new VaultException("needs_phone");
            var file = RequireKeyFile();
            var dek = _dek.ToArray();
            var kPhone = _kPhone.ToArray();
            byte[]? openDek = null;
            try
            {
                CloseAll();
                try
                {
                    var (codeOut, forOpen) = InstallKeyFile(dek, rotate: true, legacy: false, file.VaultId, newPin, kPhone,
                                file.PhoneDev, file.PhoneName, keepPin == null ? null : (file.PinSalt, file.Iter, keepPin),
                                requireRotation, setAside,
                                local: file.IsLocal ? new LocalBind(file.DevBind, file.DevKey, file.PinKey) : null);
                    code = codeOut;
                    openDek = forOpen;
                }
                catch (Exception e) when (e is VaultException or IOException or UnauthorizedAccessException)
                {
                    // Fresh copies: the finally below wipes dek and kPhone.
                    OpenEnrolled(dek, kPhone.ToArray(), null);  // roll back: the vault and its old key are intact
                    throw;
                }
                if (openDek == null) { rekeyPending = true; _unlocked = true; }
                else OpenEnrolled(openDek, kPhone.ToArray(), null);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dek);
                CryptographicOperations.ZeroMemory(kPhone);
                if (openDek != null) CryptographicOperations.ZeroMemory(openDek);
            }
        }
        _log(logLine);
        if (rekeyPending) Lock();   // nothing was read — relock on whatever the later confirm-and-open finds
        RaiseChanged();
        return code;
    }

    // ---------------------------------------------------------------- modes
    /// <summary>A this-PC-only vault (no phone, no sync) sealed under the PIN and this PC's device
    /// key — <see cref="NewLocalBind"/>. Returns the recovery code.</summary>
    public string SetUpLocal(string pin)
    {
        if (!IsValidPin(pin)) throw new VaultException("bad_pin");
        // MinLocalPin is checked first; the no-TPM floor waits until the binding is known.
        if (pin.Length < MinLocalPin) throw new VaultException("pin_short");
        string code;
        var rekeyPending = false;
        RaiseBeforeRekey();
        lock (_gate)
        {
            // force: the erase is retried now instead of waiting out the 5 s backoff.
            if (EnsureErased(force: true)) throw new VaultException("erase_pending");  // data still on disk must not be sealed under a new key
            if (IsEnrolled) throw new VaultException("already_set_up");
            byte[]? oldDek = null;
            var legacy = File.Exists(LockPath);
            if (legacy && (!_unlocked || !_readOnly)) throw new VaultException("locked");
            if (legacy || (VaultFileExists && _keys.Exists))
                try { oldDek = _keys.Load(); }
                catch (VaultException e) { _log($"set up local: legacy key {e.Reason}, new key"); }
            var hadData = oldDek != null && (VaultFileExists || File.Exists(NotesPath) || Directory.Exists(FilesDir));
            oldDek ??= RandomNumberGenerator.GetBytes(32);

            var vaultId = Vault2fCrypto.NewVaultId();
            var kDev = RandomNumberGenerator.GetBytes(32);
            byte[]? fresh = null;
            // Not adopted until the key file holds it — a failure between the two would otherwise
            // leave the sealed device key and PIN key behind.
            LocalBind? local = null;
            try
            {
                local = NewLocalBind(kDev, vaultId);
                // The binding exists before this check, so the finally below has to drop it.
                if (local.PinKey.Length == 0 && pin.Length < MinLocalPinNoTpm) throw new VaultException("pin_short_no_tpm");
                CloseAll();
                var (codeOut, dekOut) = InstallKeyFile(
                    oldDek, rotate: hadData, legacy: true, vaultId, pin,
                    kDev, "", "", default, local: local);  // kDev stands in for the phone's share
                code = codeOut;
                fresh = dekOut;
                // The key file now points at the binding: no longer the error path's to delete.
                local = null;
                if (fresh == null)
                {
                    rekeyPending = true;
                    _unlocked = true;
                }
                else OpenEnrolled(fresh, kDev.ToArray(), null);
            }
            finally
            {
                // Every early exit, including "pin_short_no_tpm" above, drops the binding it made.
                if (local != null) DropDevKeyIfUnused(local);
                CryptographicOperations.ZeroMemory(oldDek);
                CryptographicOperations.ZeroMemory(kDev);
                if (fresh != null) CryptographicOperations.ZeroMemory(fresh);
            }
        }
        // "pending" when the rekey did not finish and the key file mode is not yet readable as
        // local.
        _log($"vault set up: this PC only ({(IsLocalMode ? "ok" : "pending")})");
        if (rekeyPending) Lock();   // nothing was read — relock on whatever the later confirm-and-open finds
        RaiseChanged();
        return code;
    }

    /// <summary>Drops a device binding only if no readable key file still points at it; an unreadable
    /// key file keeps it too.</summary>
    private void DropDevKeyIfUnused(LocalBind b)
    {
        // Compared by the sealed blob; any other key file leaves this binding to be deleted.
        try { if (ReadKeyFile() is { } f && f.DevKey == b.Blob) return; }  // a valid file points at it: keep
        catch (VaultException) { return; }  // file there but unreadable: kept too
        _devKeys.Delete(b.Bind, b.Blob);
        if (b.PinKey.Length > 0) _devKeys.DeletePinKey(b.PinKey);
    }

    /// <summary>On a this-PC-only vault: open with the PIN alone (device + TPM) — no phone, no sync.</summary>
    public PinAttempt UnlockLocal(string pin)
    {
        VaultKeyFile file;
        lock (_gate) file = RequireKeyFile();
        if (!file.IsLocal) throw new VaultException("wrong_mode");

        // The counter check comes first; a locked-out or wrong PIN never loads the device key.
        var result = CheckPin(pin, out var kPin);
        if (result.Result != PinResult.Ok) return result;
        using (kPin)
        {
            // Re-read: the key file may have changed while the KDF ran outside _gate.
            lock (_gate) file = RequireKeyFile();
            var kDev = LoadDevKey(file);

            var hw = HardenPin(file.PinKey, file.VaultId, kPin.Bytes);
            try
            {
                // The PIN was already verified; a failure here is reported as wrong_pin.
                using var dek = Unwrap("pin+dev", hw, kDev, "wrong_pin");
                lock (_gate)
                {
                    OpenEnrolled(dek.Bytes, kDev.ToArray(), null);  // the device key takes the phone share's place
                }
            }
            finally { CryptographicOperations.ZeroMemory(kDev); CryptographicOperations.ZeroMemory(hw); }
        }
        _log("vault unlocked (this PC only)");
        RaiseChanged();
        return result;
    }

    /// <summary>
    /// This-PC vault, forgotten PIN: open with the device key and the recovery code, and re-seal
    /// everything under the new PIN in one rekey, keeping this PC's device binding.
    /// </summary>
    public string ResetLocalPin(byte[] rc16, string newPin)
    {
        if (!IsValidPin(newPin)) throw new VaultException("bad_pin");
        if (rc16.Length != 16) throw new VaultException("wrong_code");
        VaultKeyFile file;
        lock (_gate) file = RequireKeyFile();
        if (!file.IsLocal) throw new VaultException("wrong_mode");
        // The new PIN is checked against the floor before any key is loaded.
        RequireLocalPinLength(file, newPin);
        var kDev = LoadDevKey(file);
        var kRec = Vault2fCrypto.KRec(rc16);
        try
        {
            // dev+rec is a this-PC pair; Unwrap refuses it on a phone vault.
            using var dek = Unwrap("dev+rec", kDev, kRec, "wrong_code");
            return ReinstallLocal(dek.Bytes, file, newPin, default, kDev,
                new LocalBind(file.DevBind, file.DevKey, file.PinKey),   // this PC's own device bind and PIN key
                "vault: PIN reset with this PC + recovery code");
        }
        finally { CryptographicOperations.ZeroMemory(kDev); CryptographicOperations.ZeroMemory(kRec); }
    }

    /// <summary>
    /// A this-PC vault's confirmation for an export: the PIN is checked and opens the key through
    /// the device, then a short-lived grant for <paramref name="action"/> is made.
    /// </summary>
    public PinAttempt ConfirmLocal(string pin, string action)
    {
        // Counts against the attempt counter like an unlock.
        var result = CheckPin(pin, out var kPin);
        if (result.Result != PinResult.Ok) return result;
        using (kPin)
        {
            VaultKeyFile file;
            lock (_gate) file = RequireKeyFile();
            var kDev = LoadDevKey(file);
            var hw = HardenPin(file.PinKey, file.VaultId, kPin.Bytes);
            try
            {
                using var dek = Unwrap("pin+dev", hw, kDev, "wrong_pin");
                // Only matches while the same vault is open: Grant compares the unwrapped key with
                // the held one.
                Grant(dek, action, "wrong_pin");
            }
            finally { CryptographicOperations.ZeroMemory(kDev); CryptographicOperations.ZeroMemory(hw); }
        }
        return result;
    }

    /// <summary>Re-seals a this-PC vault under <paramref name="bind"/> and a new PIN
    /// (<paramref name="newPin"/>) or the kept one (<paramref name="keepPin"/>), and opens it.</summary>
    private string ReinstallLocal(byte[] dek, VaultKeyFile f, string? newPin,
                                  (byte[] salt, int iter, byte[] kPin)? keepPin, byte[] kDev,
                                  LocalBind bind, string logLine)
    {
        string code;
        var rekeyPending = false;
        RaiseBeforeRekey();
        lock (_gate)
        {
            CloseAll();
            byte[]? openDek = null;
            try
            {
                var (codeOut, forOpen) = InstallKeyFile(dek, rotate: true, legacy: false,
                    f.VaultId, newPin, kDev, "", "", keepPin, local: bind);
                code = codeOut;
                openDek = forOpen;
                if (openDek == null) { rekeyPending = true; _unlocked = true; }
                else OpenEnrolled(openDek, kDev.ToArray(), null);  // a local install keeps no phone share
            }
            finally { if (openDek != null) CryptographicOperations.ZeroMemory(openDek); }
        }
        _log(logLine);
        if (rekeyPending) Lock();   // nothing was read — relock on whatever the later confirm-and-open finds
        RaiseChanged();
        return code;
    }

    /// <summary>
    /// This-PC vault whose device key is lost: open with PIN + recovery code and seal everything
    /// under a fresh device key — with the same PIN, or <paramref name="newPin"/> when given — then
    /// drop the old device key.
    /// </summary>
    public string OpenLocalWithRecovery(string pin, byte[] rc16, string? newPin = null)
    {
        // Both errors share one reason so the reply does not tell which factor was wrong.
        if (!IsValidPin(pin) || rc16.Length != 16) throw new VaultException("wrong_pin_or_code");
        if (newPin != null && !IsValidPin(newPin)) throw new VaultException("bad_pin");
        VaultKeyFile file;
        lock (_gate) file = RequireKeyFile();
        if (!file.IsLocal) throw new VaultException("wrong_mode");
        // No counter: pin+rec needs the recovery code, so a PIN guess alone cannot get in here.
        var kPin = Vault2fCrypto.KPin(pin, file.PinSalt, file.Iter);
        var kRec = Vault2fCrypto.KRec(rc16);
        var kDev = RandomNumberGenerator.GetBytes(32);
        // Dropped again unless the new key file took it over.
        LocalBind? fresh = null;
        try
        {
            // A fresh device key is sealed only after the old PIN + recovery pair has proven
            // correct.
            using var dek = Unwrap("pin+rec", kPin, kRec, "wrong_pin_or_code");
            fresh = NewLocalBind(kDev, file.VaultId);
            var hardware = fresh.PinKey.Length > 0;
            if (newPin != null && newPin.Length < MinLocalPinFor(hardware)) throw new VaultException(hardware ? "pin_short" : "pin_short_no_tpm");
            // Keeping the PIN without a TPM still has to meet the 10-digit floor.
            if (newPin == null && !hardware && pin.Length < MinLocalPinNoTpm) throw new VaultException("pin_short_no_tpm");
            (byte[] salt, int iter, byte[] kPin)? keepPin = newPin == null ? (file.PinSalt, file.Iter, kPin) : null;
            var code = newPin == null
                ? ReinstallLocal(dek.Bytes, file, null, keepPin, kDev, fresh, "vault: new device key after PIN + recovery code")
                : ReinstallLocal(dek.Bytes, file, newPin, null, kDev, fresh, "vault: new device key + new PIN after PIN + recovery code");
            // The file is sealed to the new binding: the lost key's artefacts go now.
            fresh = null;   // its contents now belong to the file just written — not the exception path's to delete
            // The lost device key's artefacts go only after the new file is written and opens.
            DeleteLocalKeys(file);
            return code;
        }
        finally
        {
            if (fresh != null) lock (_gate) DropDevKeyIfUnused(fresh);
            CryptographicOperations.ZeroMemory(kPin);
            CryptographicOperations.ZeroMemory(kRec);
            CryptographicOperations.ZeroMemory(kDev);
        }
    }

    /// <summary>Converts an open phone vault into a this-PC-only one: a new vault id and device
    /// binding, the same PIN (<paramref name="pinLength"/> long) or <paramref name="newPin"/>, and
    /// the data re-sealed under a fresh key. Returns the new recovery code.</summary>
    public string ConvertToLocal(SecretBytes kPin, int pinLength, string? newPin = null)
    {
        if (newPin != null && !IsValidPin(newPin)) throw new VaultException("bad_pin");
        // Converting keeps the old PIN unless a new one is given, so its length is passed in.
        var length = newPin?.Length ?? pinLength;
        if (length < MinLocalPin) throw new VaultException("pin_short");
        VaultKeyFile file;
        lock (_gate)
        {
            if (!_unlocked || _store == null) throw new VaultException("locked");
            if (_readOnly) throw new VaultException("read_only");
            if (_dek == null) throw new VaultException("locked");
            file = RequireKeyFile();
        }
        // Checked outside _gate so PinMatches (which takes it) is not nested.
        if (file.IsLocal) throw new VaultException("wrong_mode");
        if (!PinMatches(file, kPin.Bytes)) throw new VaultException("wrong_pin");

        // A new vault id: the device key is sealed against it and the attempt mirror starts fresh
        // under it.
        var vaultId = Vault2fCrypto.NewVaultId();
        byte[]? kDev = null;
        LocalBind? local = null;
        string code;
        var rekeyPending = false;
        try
        {
            kDev = RandomNumberGenerator.GetBytes(32);
            local = NewLocalBind(kDev, vaultId);
            if (local.PinKey.Length == 0 && length < MinLocalPinNoTpm) throw new VaultException("pin_short_no_tpm");
            // Outside _gate, like every rekey path.
            RaiseBeforeRekey();
            lock (_gate)
            {
                // Re-checked: the vault may have been locked while the device key was being
                // sealed.
                if (!_unlocked || _readOnly || _dek == null) throw new VaultException("locked");
                var dek = _dek.ToArray();
                var kPhone = _kPhone?.ToArray();
                var kPinPending = _kPinPending?.ToArray();
                var kPinCopy = kPin.Bytes.ToArray();
                byte[]? openDek = null;
                try
                {
                    CloseAll();
                    try
                    {
                        (code, openDek) = InstallKeyFile(dek, rotate: true, legacy: false, vaultId, newPin, kDev, "", "",
                            newPin != null ? null : (file.PinSalt, file.Iter, kPinCopy), local: local);
                    }
                    catch (Exception e) when (e is VaultException or IOException or UnauthorizedAccessException)
                    {
                        // The phone shares, including a pending PIN share, are restored as they
                        // were.
                        OpenEnrolled(dek, kPhone?.ToArray(), kPinPending?.ToArray());  // roll back to the phone vault
                        throw;
                    }
                    // The key file names the binding now; the finally must not delete it.
                    local = null;  // the key file now points at it
                    if (openDek == null) { rekeyPending = true; _unlocked = true; }
                    else OpenEnrolled(openDek, kDev.ToArray(), null);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(dek);
                    CryptographicOperations.ZeroMemory(kPinCopy);
                    if (kPhone != null) CryptographicOperations.ZeroMemory(kPhone);
                    if (kPinPending != null) CryptographicOperations.ZeroMemory(kPinPending);
                    if (openDek != null) CryptographicOperations.ZeroMemory(openDek);
                }
            }
        }
        finally
        {
            if (local != null) lock (_gate) DropDevKeyIfUnused(local);
            if (kDev != null) CryptographicOperations.ZeroMemory(kDev);
        }
        _log("vault: converted to this PC only (phone and sync no longer used for it)");
        if (rekeyPending) Lock();   // nothing was read — relock on whatever the later confirm-and-open finds
        RaiseChanged();
        return code;
    }

    /// <summary>Converts an open this-PC-only vault back to PIN + phone: the phone's pairing is
    /// enrolled under the same PIN, the data re-sealed under a fresh key, and the device binding and
    /// attempt mirror are dropped. Returns the new recovery code.</summary>
    public string ConvertToPhone(SecretBytes kPin, string vaultId, ReadOnlySpan<byte> kPhone, string phoneDev, string phoneName)
    {
        if (vaultId.Length != 22 || kPhone.Length != 32 || phoneDev.Length != 22) throw new VaultException("bad_enrolment");
        VaultKeyFile file;
        lock (_gate)
        {
            // _local guards against converting a phone vault opened in the same session.
            if (!_unlocked || _store == null || _readOnly || _dek == null || !_local) throw new VaultException("locked");
            file = RequireKeyFile();
        }
        if (!file.IsLocal) throw new VaultException("wrong_mode");
        if (!PinMatches(file, kPin.Bytes)) throw new VaultException("wrong_pin");

        string code;
        var rekeyPending = false;
        RaiseBeforeRekey();
        lock (_gate)
        {
            // _kPhone here is the device key, needed to roll back to this-PC mode.
            if (!_unlocked || _readOnly || _dek == null || _kPhone == null) throw new VaultException("locked");
            var dek = _dek.ToArray();
            var kDev = _kPhone.ToArray();
            var kPinCopy = kPin.Bytes.ToArray();
            byte[]? openDek = null;
            try
            {
                CloseAll();
                try
                {
                    (code, openDek) = InstallKeyFile(dek, rotate: true, legacy: false, vaultId, null, kPhone,
                        phoneDev, phoneName, (file.PinSalt, file.Iter, kPinCopy));
                }
                catch (Exception e) when (e is VaultException or IOException or UnauthorizedAccessException)
                {
                    OpenEnrolled(dek, kDev.ToArray(), null);  // roll back to the this-PC vault
                    throw;
                }
                if (openDek == null) { rekeyPending = true; _unlocked = true; }
                else OpenEnrolled(openDek, kPhone.ToArray(), null);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dek);
                CryptographicOperations.ZeroMemory(kDev);
                CryptographicOperations.ZeroMemory(kPinCopy);
                if (openDek != null) CryptographicOperations.ZeroMemory(openDek);
            }
        }
        // Removed only after the phone key file is installed; a failure above leaves them for
        // rollback.
        DeleteLocalKeys(file);
        // The phone key file is not local, so the OS mirror for the old vault id is no longer
        // consulted.
        _attempts.Remove(file.VaultId);
        _log("vault: this PC only → PIN + phone");
        if (rekeyPending) Lock();   // nothing was read — relock on whatever the later confirm-and-open finds
        RaiseChanged();
        return code;
    }
}
