using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belrivel.Core;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault.Format;
using Belrivel.Passwords.Vault.Items;
using Microsoft.Win32;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// The PC vault's lifecycle: one PIN in front of <b>one</b> vault key. The key file holds that key
/// wrapped under pairs of factors — PIN + phone, PIN + recovery code and phone + recovery code, or
/// for a this-PC-only vault PIN + device and device + recovery code.
///
/// On disk (<see cref="Dir"/>):
/// <list type="bullet">
///   <item><c>lock.bin</c> — DPAPI: the pre-2.0 PIN's salt, iterations, hash, fails and lockout.</item>
///   <item>the key file (<see cref="KeyFilePath"/>) — the vault id, the PIN salt, the wrapped copies
///         of the key and the attempt counter (<see cref="VaultKeyFile"/>).</item>
///   <item><c>vault.bin</c>, <c>notes.bin</c>, <c>files</c> — the store, sealed with the vault key.</item>
/// </list>
/// The retired machine-local key and <c>lock.bin</c> are wiped once a vault is enrolled
/// (<see cref="WipeLegacy"/>).
/// </summary>
public sealed partial class VaultSession
{
    /// <summary>6-12 digits.</summary>
    public const int MinPin = 6;
    /// <summary>
    /// The PIN rule itself; the this-PC floors below only raise the lower bound, never the upper.
    /// </summary>
    public const int MaxPin = 12;
    /// <summary>
    /// Minimum PIN length for <b>this PC only</b>: with hardware binding the PIN+device factor
    /// carries the floor; without it the PIN must be longer.
    /// </summary>
    public const int MinLocalPin = 8;
    /// <summary>
    /// Without a TPM PIN key, guesses are not bound to hardware, so the floor is two digits higher.
    /// </summary>
    public const int MinLocalPinNoTpm = 10;
    /// <summary>Five wrong PINs in a row come free — then the wait grows, with no fail limit of
    /// its own.</summary>
    public const int FreeTries = 5;
    /// <summary>PBKDF2 iterations of a legacy lock file's PIN hash.</summary>
    public const int PinIterations = 150_000;
    /// <summary>
    /// Five minutes; the same figure as the IdleTimeoutMs initialiser below.
    /// </summary>
    public const long DefaultIdleMs = 300_000;
    /// <summary>
    /// Backoff: 30 s after the fifth failure, doubling each further one (30 s, 60 s, 120 s ...).
    /// </summary>
    private const long FirstWaitMs = 30_000;
    /// <summary>
    /// The cap on every wait: 15 min = 900,000 ms, reached at the 10th failure (30 s &lt;&lt; 5 =
    /// 960 s, clipped).
    /// </summary>
    private const long MaxWaitMs = 15 * 60_000;
    /// <summary>Idle time after which <see cref="LockIfIdle"/> locks the vault. Default is 5 minutes.</summary>
    public long IdleTimeoutMs { get; set; } = DefaultIdleMs;

    /// <summary>PBKDF2 iterations for a <b>new</b> PIN wrap (upgrades, setup, erase+setup). Tests lower it.</summary>
    internal int NewPinIterations { get; set; } = Vault2fCrypto.Iterations;
    /// <summary>
    /// Held across a whole attempt, so two attempts cannot both read the same counter and each get
    /// a "free" try.
    /// </summary>
    private readonly object _pinGate = new();  // serialises PIN unlock attempts in this session
    /// <summary>
    /// Also taken by erase and by journal recovery, so neither runs while a rekey rewrites the
    /// files.
    /// </summary>
    private readonly object _rekeyGate = new();  // one rekey (or its recovery) at a time, per session
    /// <summary>The retired machine-local identity — kept until the one-time upgrade has re-wrapped
    /// everything.</summary>
    private readonly IVaultKeyStore _keys;
    /// <summary>
    /// Wall-clock milliseconds, used for grant and wall-clock lockout deadlines; see MonoMs for
    /// elapsed waits.
    /// </summary>
    private readonly Func<long> _now;
    private VaultStore? _store;
    private VaultFilesStore? _files;
    private VaultNotesStore? _notes;
    /// <summary>
    /// Set from _now on every touch, read, write or item activity; LockIfIdle compares against it.
    /// </summary>
    private long _lastActivity;
    private bool _unlocked;
    /// <summary>
    /// Set by UnlockLegacy; Write, SyncAccess and the renewals refuse while it is true.
    /// </summary>
    private bool _readOnly;  // legacy machine-local key: decrypted, never rewritten

    // The in-memory key material while unlocked. The DEK is the vault key itself.
    private byte[]? _dek;           // vault key
    /// <summary>
    /// In a this-PC vault this slot holds the device key, so code that needs "the phone share" also
    /// works there.
    /// </summary>
    private byte[]? _kPhone;         // phone's share (the device key in local mode)
    /// <summary>
    /// Only set by OpenWithRecovery; ReplacePhone requires it and PhonePending reports it.
    /// </summary>
    private byte[]? _kPinPending;   // PIN share kept after a phone+recovery reset, until the new phone enrols
    private bool _local;            // opened without a phone: this-PC vault, no sync, no network
    private readonly Action<string> _log;
    private readonly IDeviceKeyProtector _devKeys;
    private readonly IAttemptMirror _attempts;  // OS-level mirror of the attempt counter for local vaults
    /// <summary>
    /// Copied from the key file by OpenEnrolled; RekeyDue exposes it only while open for writing.
    /// </summary>
    private string? _rekeyDue;  // non-empty = a rekey didn't finish here
    internal int KdfRunsForTests;  // counts PIN attempts actually run through the KDF
    /// <summary>
    /// Volatile: EnsureRecovered and ReadKeyFile read it outside _rekeyGate to skip our own live
    /// journal.
    /// </summary>
    private volatile bool _rekeyRunning;  // our own rekey, so its short-lived journal isn't "interrupted"
    public const long ExportConfirmMs = 60_000;            // see ConfirmWithPhone — single use, short-lived
    /// <summary>
    /// A grant is only honoured if Gen still equals _openGen, so a lock or re-open voids it.
    /// </summary>
    private (string Action, long Until, int Gen)? _exportGrant;  // Gen: the unlock the grant was made on
    private int _openGen;                                       // bumped on every lock / open (see _exportGrant)
    /// <summary>
    /// Environment.TickCount64 value of the last erase retry; 0 means never tried.
    /// </summary>
    private long _eraseTriedAt;                                 // the 5 s backoff on the erase retry (EnsureErased)
    /// <summary>
    /// Guards every field above; _pinGate and _rekeyGate are taken outside it, never inside, in the
    /// shown code.
    /// </summary>
    private readonly object _gate = new();

    public VaultSession(string dir, IVaultKeyStore legacyKeys, string? keyFilePath = null,
                        Func<long>? now = null, Action<string>? log = null, IDeviceKeyProtector? deviceKeys = null,
                        IAttemptMirror? attempts = null)
    {
        Dir = dir;
        _log = log ?? (_ => { });
        // Order: _log must be set before the device-key protector, which is given it.
        _devKeys = deviceKeys ?? new WindowsDeviceKey(_log);
        _attempts = attempts ?? new RegistryAttemptMirror();
        _keys = legacyKeys;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // With a test clock both the wall clock and the monotonic tick are the same fake, so waits
        // elapse as the test advances it.
        MonoMs = now ?? (() => Environment.TickCount64);  // tests pass a fake clock
        // A fixed boot id under a test clock keeps stored ticks from ever reading as another
        // boot's.
        BootId = now != null ? () => 1L : () => CurrentBootId.Value;
        // Beside a DPAPI legacy key file the new key file sits in that file's folder; otherwise in
        // the vault directory.
        KeyFilePath = keyFilePath ?? (legacyKeys is DpapiKeyFile f
            ? Path.Combine(Path.GetDirectoryName(f.Path)!, "passwords.vault2.bin")
            : Path.Combine(dir, "vault2.bin"));
        // Temp copies from a previous run are cleared first; a failure only logs, it never stops
        // construction.
        try { VaultFilesStore.SweepTemp(dir); }
        catch (Exception e) { _log("temp sweep: " + e.GetType().Name); }
        // An interrupted erase is finished before anything reads this directory. ReadKeyFile also
        // checks every time, in case an erase lands mid-session.
        EnsureErased(force: true);
        // An interrupted rekey is finished at start, too.
        EnsureRecovered();
    }

    public string Dir { get; }
    public string VaultPath => Path.Combine(Dir, "vault.bin");
    public string LockPath => Path.Combine(Dir, "lock.bin");
    public string KeyFilePath { get; }
    public string FilesDir => Path.Combine(Dir, "files");
    public string NotesPath => Path.Combine(Dir, "notes.bin");
    public string ViewDir => Path.Combine(Dir, "view");  // decrypted copies while open (AppServer)
    public event EventHandler? Changed;
    /// <summary>Raised right after the vault locks — outside the session lock, so a handler can
    /// re-enter it.</summary>
    public event Action? AfterLock;
    public string? Error { get; private set; }

    /// <summary>The vault has a PIN to unlock (the key file exists, or the previous one while a
    /// rekey is being finished). False while an erase is still pending.</summary>
    public bool IsEnrolled
    {
        get
        {
            // Checked before recovery so a half-erased directory is never recovered into a vault
            // again.
            if (EnsureErased(force: false)) return false;  // an erase nobody finished: still no vault
            EnsureRecovered();                              // never show the wrong state for a moment
            // ".old" counts: between a rekey's two renames only the previous key file may exist.
            return File.Exists(KeyFilePath) || File.Exists(KeyFilePath + VaultRekey.OldSuffix);
        }
    }
    /// <summary>An old-format vault (key held by the pre-2.0 PC identity): the whole key is in memory,
    /// nothing is rewritten, and it cannot pair with a phone until it has been re-created with one.</summary>
    public bool IsLegacy => !IsEnrolled && !ErasePending && File.Exists(LockPath);

    /// <summary>Old- or new-format PIN file exists (either format counts as a PIN-locked vault).</summary>
    public bool HasPin => IsEnrolled || (!ErasePending && File.Exists(LockPath));

    /// <summary>True when the key file exists but no longer carries the phone's share.</summary>
    public bool PhoneRemoved
    {
        get
        {
            // An unreadable key file reads as "not removed", so this getter never throws.
            try { var f = ReadKeyFile(); return f is { PhoneRemoved: true }; }
            catch (VaultException) { return false; }
        }
    }

    /// <summary>Set while unlocked for writing: the key file records a rekey that did not finish.
    /// Null when nothing is owed.</summary>
    public string? RekeyDue
    {
        get
        {
            // Reported only when open and writable; a locked or read-only session sees null.
            lock (_gate) return _unlocked && _store != null && !_readOnly ? _rekeyDue : null;
        }
    }

    /// <summary>Whether the ciphertext file exists on disk (true even when it cannot be opened).</summary>
    public bool VaultFileExists => File.Exists(VaultPath);

    /// <summary>The open vault came from a legacy machine-local key: it is read only and must be
    /// re-created with a pairing before it can sync or change a PIN.</summary>
    public bool ReadOnly { get { lock (_gate) return _unlocked && _readOnly; } }

    /// <summary>Opened with PIN + recovery code after the phone was lost: the new phone has not been
    /// enrolled yet (<see cref="ReplacePhone"/>).</summary>
    public bool PhonePending { get { lock (_gate) return _unlocked && !_readOnly && _kPinPending != null; } }

    /// <summary>Unlocked, unreadable, locked or not set up.</summary>
    public VaultState State
    {
        get
        {
            // Unreadable needs _unlocked with no store: OpenStore sets _unlocked before the open
            // that may fail.
            lock (_gate)
                return _unlocked && _store != null ? VaultState.Unlocked
                    : _unlocked && Error != null ? VaultState.Unreadable
                    : HasPin ? VaultState.Locked : VaultState.NotSetUp;
        }
    }

    /// <summary>Local mode (PIN-only, no sync), read from the key file so a conversion in either
    /// direction changes it without anything restarting.</summary>
    public bool IsLocalMode => Mode == VaultKeyMode.Local;

    /// <summary>The PC vault's configured mode, read from the key file — no decryption.</summary>
    public VaultKeyMode Mode
    {
        get
        {
            try
            {
                var f = ReadKeyFile();
                // Throws (→ Unknown) while another run's rekey journal is on disk; see
                // ReadKeyFile.
                if (f != null) return f.IsLocal ? VaultKeyMode.Local : VaultKeyMode.Phone;
                // No key file but the previous one is there: a rekey was interrupted between its
                // two renames and is being finished, so the mode is not known yet.
                return !ErasePending && File.Exists(KeyFilePath + VaultRekey.OldSuffix) ? VaultKeyMode.Unknown : VaultKeyMode.None;
            }
            catch (VaultException) { return VaultKeyMode.Unknown; }
        }
    }

    /// <summary>
    /// Whether the this-PC-only vault's PIN is bound to this device's hardware. True when the key
    /// file carries a PIN key (the PIN goes through the TPM); false when there is none. Null when no
    /// local vault is configured.
    /// </summary>
    public bool? LocalHardwareBound
    {
        get
        {
            // A PIN key exists only when the device was sealed by the TPM (NewLocalBind), so its
            // length is the binding flag.
            try { var f = ReadKeyFile(); return f is { IsLocal: true } ? f.PinKey.Length > 0 : null; }
            catch (VaultException) { return null; }
        }
    }

    /// <summary>Whether the recovery code has not yet been confirmed kept. Cleared by
    /// <see cref="ConfirmRecoveryCodeKept"/>.</summary>
    public bool RecoveryCodeUnconfirmed
    {
        // A read failure reports "confirmed", so the prompt is never shown from an unreadable
        // file.
        get { try { return ReadKeyFile() is { CodeUnconfirmed: true }; } catch (VaultException) { return false; } }
    }

    /// <summary>The shown code went on screen: clear the flag in the key file. Best effort: a failed
    /// write keeps the flag set.</summary>
    public void ConfirmRecoveryCodeKept()
    {
        // Under _gate so the read-modify-write cannot interleave with a rekey's or attempt
        // counter's write.
        lock (_gate)
            try
            {
                var f = ReadKeyFile();
                if (f is { CodeUnconfirmed: true })
                    (f with { CodeUnconfirmed = false }).Write(KeyFilePath);
            }
            catch (VaultException e) { _log($"vault: code confirmation not saved ({e.Reason})"); }
        // Raised even when the write failed, so the view re-reads the flag.
        RaiseChanged();
    }

    /// <summary>Whether the open vault is a this-PC-only one (opened without a phone).</summary>
    public bool LocalOpen { get { lock (_gate) return _unlocked && _store != null && !_readOnly && _local; } }

    /// <summary>The key file's pairing — its identity and the phone it names. Null when there is no
    /// readable key file; it never shows the recovery code.</summary>
    public (string VaultId, string PhoneDev, string PhoneName)? Enrolment
    {
        get
        {
            try { var f = ReadKeyFile(); return f != null ? (f.VaultId, f.PhoneDev, f.PhoneName) : null; }
            catch (VaultException) { return null; }
        }
    }

    /// <summary>
    /// Returns the store even when Files and Notes are null, because those also require the store
    /// open.
    /// </summary>
    public VaultStore? Store { get { lock (_gate) return _unlocked ? _store : null; } }
    public VaultFilesStore? Files { get { lock (_gate) return _unlocked && _store != null ? _files : null; } }
    public VaultNotesStore? Notes { get { lock (_gate) return _unlocked && _store != null ? _notes : null; } }

    /// <summary>Every tag in use across passwords, files and notes, with how often it appears.</summary>
    public IReadOnlyList<(string Tag, int Count)> AllTags()
    {
        // Item lists are copied under _gate; files and notes are queried outside it because they
        // have their own activity callback, which takes _gate.
        List<IReadOnlyList<string>> lists;
        VaultFilesStore? files;
        VaultNotesStore? notes;
        lock (_gate)
        {
            // Locked or unreadable gives an empty list rather than a throw.
            if (!_unlocked || _store == null) return Array.Empty<(string, int)>();
            lists = _store.Live.Select(i => i.Tags).Where(t => t.Count > 0).ToList();
            files = _files;
            notes = _notes;
        }
        // All(null) — no filter — so every file's tags count.
        if (files != null) lists.AddRange(files.All(null).Select(f => f.Tags).Where(t => t.Count > 0));
        if (notes != null) lists.AddRange(notes.AllTagLists());
        return VaultTagging.Count(lists);
    }

    /// <summary>PIN: 6-12 digits.</summary>
    public static bool IsValidPin(string? pin) =>
        pin is { } p && p.Length is >= MinPin and <= MaxPin && p.All(c => c is >= '0' and <= '9');

    /// <summary>PIN floor for a this-PC vault: <see cref="MinLocalPin"/> with hardware binding,
    /// <see cref="MinLocalPinNoTpm"/> without.</summary>
    public static int MinLocalPinFor(bool hardware) => hardware ? MinLocalPin : MinLocalPinNoTpm;

    /// <summary>A this-PC vault's PIN: the 6-12 rule with its length floor.</summary>
    public static bool IsValidLocalPin(string pin, bool hardware) => IsValidPin(pin) && pin.Length >= MinLocalPinFor(hardware);

    /// <summary>The key file, or null when there is none (or an erase is pending). Refuses while a
    /// rekey journal that is not our own is still on disk.</summary>
    private VaultKeyFile? ReadKeyFile()
    {
        // A pending erase reads as "no key file", never as the one about to be wiped.
        if (EnsureErased(force: false)) return null;
        EnsureRecovered();
        // Someone else's unfinished journal means the key file on disk may be mid-swap; refusing
        // avoids unlocking against a half-written one.
        if (!_rekeyRunning && File.Exists(Path.Combine(Dir, VaultRekey.JournalName)))
            throw new VaultException("rekey_unfinished");
        return VaultKeyFile.Read(KeyFilePath);
    }

    private VaultKeyFile RequireKeyFile() => ReadKeyFile() ?? throw new VaultException("not_set_up");

    private void OpenStore(IVaultKeyStore keys, bool readOnly)
    {
        // Set before the open so a failure still shows the Unreadable state, not Locked.
        _unlocked = true;
        _readOnly = readOnly;
        _lastActivity = _now();
        try
        {
            _store = VaultStore.Open(VaultPath, keys, _now, readOnly);
            Error = null;
            OpenItems(keys, readOnly);
        }
        catch (VaultException e)
        {
            // A failed open leaves no store and no item layers, only the reason in Error.
            _store = null;
            CloseItems();
            Error = e.Reason;
            _log("open failed: " + e.Reason);
        }
    }

    /// <summary>Opens the files and notes layers on keys derived from the vault key.</summary>
    private void OpenItems(IVaultKeyStore keys, bool readOnly)
    {
        CloseItems();
        // The loaded key copy is wiped in finally; each layer keeps only its own HKDF-derived key.
        var key = keys.Load() ?? throw new VaultException("key_missing");
        try
        {
            // Separate HKDF labels give files and notes independent 32-byte keys from the one
            // vault key; changing a label makes existing data unreadable.
            _files = new VaultFilesStore(Dir, VaultCryptoCore.Hkdf(key, null, "belrivel-pc-vault-v1|files", 32), _now, ItemsActivity)
                { ReadOnly = readOnly };
            _notes = new VaultNotesStore(NotesPath, VaultCryptoCore.Hkdf(key, null, "belrivel-pc-vault-v1|notes", 32), _now, ItemsActivity)
                { ReadOnly = readOnly };
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private void CloseItems()
    {
        _files?.Close();
        _notes?.Close();
        _files = null;
        _notes = null;
    }

    /// <summary>Closes the store and wipes every key held in memory.</summary>
    private void CloseAll()
    {
        // Key material is wiped before references drop, so nothing is left for the GC to keep
        // around.
        _store?.WipeKey();
        _store = null;
        CloseItems();
        Zero(ref _dek);
        Zero(ref _kPhone);
        Zero(ref _kPinPending);
        _readOnly = false;
        _local = false;
        // Every close voids the export grant and bumps the generation, so an earlier grant cannot
        // be reused after re-opening.
        _exportGrant = null;
        _openGen++;
    }

    private static void Zero(ref byte[]? b)
    {
        if (b != null) CryptographicOperations.ZeroMemory(b);
        // Zeroed in place first: other holders of the same array see zeros, not the key.
        b = null;
    }

    private void ItemsActivity(bool changed)
    {
        lock (_gate)
            if (_unlocked) _lastActivity = _now();
        // Raised outside _gate so handlers may call back into the session.
        if (changed) RaiseChanged();
    }

    public void Lock()
    {
        bool wasOpen;
        lock (_gate)
        {
            wasOpen = _unlocked;
            // Cleared before CloseAll so no reader sees "unlocked" with the keys already wiped.
            _unlocked = false;
            CloseAll();
            Error = null;
        }
        // Decrypted temp copies are swept on every lock, even if nothing was open.
        try { VaultFilesStore.SweepTemp(Dir); }
        catch (Exception e) { _log("temp sweep: " + e.GetType().Name); }
        // AfterLock and Changed only fire for a real open→locked transition.
        if (wasOpen)
        {
            try { AfterLock?.Invoke(); }
            catch (Exception e) { _log("AfterLock handler: " + e.GetType().Name); }
            RaiseChanged();
        }
    }

    public void Touch()
    {
        lock (_gate)
            if (_unlocked) _lastActivity = _now();
    }

    /// <summary>Locks the vault when it has been idle for <see cref="IdleTimeoutMs"/>.</summary>
    public bool LockIfIdle()
    {
        // Only the check runs under _gate; Lock takes it itself and then raises events outside.
        lock (_gate)
            if (!_unlocked || _now() - _lastActivity < IdleTimeoutMs) return false;
        Lock();
        return true;
    }

    public long IdleLeftMs
    {
        // Clamped at 0 so an overdue session reports no time left instead of a negative value.
        get { lock (_gate) return _unlocked ? Math.Max(0, IdleTimeoutMs - (_now() - _lastActivity)) : 0; }
    }

    public T Write<T>(Func<VaultStore, T> write)
    {
        T result;
        lock (_gate)
        {
            var store = RequireUnlocked();
            // A legacy vault is open only for reading; every writer is refused here, not by the
            // store.
            if (_readOnly) throw new VaultException("read_only");
            _lastActivity = _now();
            // The callback runs under _gate: it must not call back into members that raise events
            // synchronously it depends on.
            result = write(store);
        }
        RaiseChanged();
        return result;
    }

    public T Read<T>(Func<VaultStore, T> read)
    {
        lock (_gate)
        {
            var store = RequireUnlocked();
            _lastActivity = _now();
            return read(store);
        }
    }

    private VaultStore RequireUnlocked()
    {
        if (!_unlocked || _store == null) throw new VaultException("locked");
        return _store;
    }

    /// <summary>Store access for sync: refused for a legacy or this-PC-only vault.</summary>
    public T SyncAccess<T>(Func<VaultStore, T> fn)
    {
        T result;
        lock (_gate)
        {
            // The message tells a locked vault from one that was never set up.
            if (!_unlocked || _store == null) throw new VaultException(HasPin ? "locked" : "not_set_up");
            if (_readOnly) throw new VaultException("read_only");
            // A this-PC vault never syncs: no store access is handed to sync at all.
            if (_local) throw new VaultException("local_only");
            result = fn(_store);
        }
        RaiseChanged();
        return result;
    }

    private void RaiseChanged()
    {
        // A faulty handler must not undo the operation that raised the event; it is logged by type
        // only.
        try { Changed?.Invoke(this, EventArgs.Empty); }
        catch (Exception e) { _log("Changed handler: " + e.GetType().Name); }
    }

    /// <summary>This boot's identifier, for telling a monotonic tick from a previous boot's.</summary>
    private static readonly Lazy<long> CurrentBootId = new(() =>
    {
        try
        {
            // The OS boot counter, read once per process; a stored monotonic tick is only trusted
            // when it was stamped under the same value.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
            // The DWORD comes back as a signed int; the uint cast keeps values above 2^31
            // positive.
            return key?.GetValue("BootId") is int id ? (uint)id : 0L;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Without access the id is 0 for every boot, so ticks from an earlier boot may be
            // taken as current.
            return 0L;
        }
    });
}
