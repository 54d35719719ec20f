/*
 * Acts as the app-wide entry point to the Vault. It lazily builds a single VaultSession and a
 * single VaultTwoFactor, and Start wires up the timers and Windows events that lock the Vault. It
 * also turns reason codes into messages for the user. Every lock by timer, system event or lease
 * goes through LockNow: that raises BeforeLock first, so windows holding key copies can close, and
 * only then locks the session. LockOnUi moves that work onto the WPF dispatcher thread when the
 * caller is on another thread. The lease lambda passed to VaultTwoFactor stores LastLockReason
 * before locking, so the next window can show it once through TakeLockReason.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Belrivel.Passwords.Sync;
using AppLog = Belrivel.Core.Log;
using AppPaths = Belrivel.Core.AppPaths;
using VaultViewerWindow = Belrivel.Passwords.UI.VaultViewerWindow;

namespace Belrivel.Passwords.Vault;

public static class VaultService
{
    /// <summary>
    /// Created only through Session. The timers and handlers read this field directly, so a tick
    /// never creates a session that nobody has asked for yet.
    /// </summary>
    private static VaultSession? _session;
    private static VaultTwoFactor? _twoFactor;
    /// <summary>
    /// Idle timer, created in Start. Stop halts it but never clears it.
    /// </summary>
    private static DispatcherTimer? _idle;
    private static DispatcherTimer? _lease;
    /// <summary>
    /// Set once by Start and never reset, even by Stop, so a second call to Start after Stop does
    /// nothing.
    /// </summary>
    private static bool _hooked;
    /// <summary>
    /// Guards the async lease tick. DispatcherTimer keeps firing while an awaited TickAsync is
    /// still pending, so without this flag a slow tick would run alongside the next one.
    /// </summary>
    private static bool _leaseBusy;

    /// <summary>
    /// The first read builds the session from the "passwords" folder and a DPAPI key file named
    /// passwords.vault.bin under the "secrets" folder. Every later read returns that same instance.
    /// </summary>
    public static VaultSession Session =>
        _session ??= new VaultSession(
            AppPaths.For("passwords"),
            new DpapiKeyFile(Path.Combine(AppPaths.For("secrets"), "passwords.vault.bin")),
            log: m => AppLog.Write("vault", m));

    /// <summary>Phone 2FA (PIN fallback): the Vault's lease with the sync service.</summary>
    public static VaultTwoFactor TwoFactor =>
        _twoFactor ??= new VaultTwoFactor(
            Session,
            new SyncClientVaultGroup(SyncService.Client),
            Environment.MachineName,
            log: m => AppLog.Write("vault", m),
            lockNow: reason => { LastLockReason = reason; LockOnUi(); });

    /// <summary>Why the Vault locked itself, if it did.</summary>
    public static string? LastLockReason { get; private set; }

    /// <summary>The reason, once: the next window that opens shows it.</summary>
    public static string? TakeLockReason()
    {
        // Read-and-clear: after one call returns a reason, the next call returns null until
        // another lease lock sets it again.
        var r = LastLockReason;
        LastLockReason = null;
        return r;
    }

    /// <summary>Idle lock, and locking when the PC sleeps or the session is switched.</summary>
    public static void Start()
    {
        // Makes Start idempotent, so event handlers are not attached twice and timers are not
        // doubled.
        if (_hooked) return;
        _hooked = true;
        // The idle lock is checked only every 10 s, so the Vault can stay open up to about 10 s
        // past its idle limit. For example, if IdleLeftMs reaches 0 three seconds after a tick,
        // the lock comes about 7 s later.
        _idle = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _idle.Tick += (_, _) =>
        {
            // Skips when no session exists yet, when it is not unlocked, or when idle time
            // remains. Only a positive IdleLeftMs keeps the Vault open.
            if (_session is null || _session.State != VaultState.Unlocked || _session.IdleLeftMs > 0) return;
            // Handlers run before LockIfIdle, so windows that hold key copies are closed before
            // the session drops its key. The log line is written only when LockIfIdle reports that
            // it locked.
            RaiseBeforeLock();
            if (_session.LockIfIdle()) AppLog.Write("vault", "locked after idle");
        };
        _idle.Start();
        // The phone's lease, re-checked every second.
        _lease = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // An async lambda on a timer event has no caller to receive exceptions, so each failure is
        // caught here and logged by type name only. The tick then ends normally.
        _lease.Tick += async (_, _) =>
        {
            // _twoFactor stays null until the TwoFactor property is first read, so lease checks do
            // not start until then, even though this timer is already running.
            if (_session is null || _twoFactor is null || _leaseBusy) return;
            _leaseBusy = true;          // two awaited ticks never overlap
            try { await _twoFactor.TickAsync(CancellationToken.None); }
            catch (Exception ex) { AppLog.Write("vault", $"lease tick: {ex.GetType().Name}"); }
            finally { _leaseBusy = false; }
        };
        _lease.Start();
        // A window holds its own copy of the old key, so none may survive it.
        Session.BeforeRekey += () =>
        {
            // With no WPF application there is no dispatcher, and no windows are closed.
            var d = Application.Current?.Dispatcher;
            if (d is null) return;
            // Invoke blocks until CloseAll has run on the UI thread. Rekeying therefore continues
            // only after every viewer window holding the old key is gone.
            if (d.CheckAccess()) VaultViewerWindow.CloseAll();
            else d.Invoke(VaultViewerWindow.CloseAll);
        };
        // SystemEvents are static, so these handlers live as long as the process does unless Stop
        // removes them.
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPower;
        // Stop runs on application exit, which also locks the Vault on the way out.
        if (Application.Current is { } app) app.Exit += (_, _) => Stop();
    }

    /// <summary>
    /// Halts both timers and removes the system event handlers, then locks through LockNow so
    /// BeforeLock handlers still get to close windows.
    /// </summary>
    private static void Stop()
    {
        _idle?.Stop();
        _lease?.Stop();
        Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPower;
        LockNow();
    }

    /// <summary>
    /// Every open window holds a copy of the key; closing the Vault must close
    /// them too.
    /// </summary>
    public static event Action? BeforeLock;

    /// <summary>
    /// A throwing handler is logged and swallowed so that the lock still happens. Following
    /// multicast delegate rules, any handlers after the one that threw are not called.
    /// </summary>
    private static void RaiseBeforeLock()
    {
        try { BeforeLock?.Invoke(); }
        catch (Exception ex) { AppLog.Write("vault", $"BeforeLock handler: {ex.GetType().Name}"); }
    }

    /// <summary>
    /// BeforeLock handlers close windows, so this expects the UI thread. Callers from other threads
    /// go through LockOnUi.
    /// </summary>
    public static void LockNow()
    {
        RaiseBeforeLock();
        _session?.Lock();
    }

    private static void OnSessionSwitch(object s, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // Only disconnects, logoff and lock trigger a lock. Other reasons, such as unlock or
        // connect, are ignored.
        if (e.Reason is Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect
            or Microsoft.Win32.SessionSwitchReason.RemoteDisconnect
            or Microsoft.Win32.SessionSwitchReason.SessionLogoff
            or Microsoft.Win32.SessionSwitchReason.SessionLock)
            LockOnUi();
    }

    private static void OnPower(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Only Suspend locks. Resume and StatusChange do nothing.
        if (e.Mode == Microsoft.Win32.PowerModes.Suspend) LockOnUi();
    }

    private static void LockOnUi()
    {
        var d = Application.Current?.Dispatcher;
        // Without a dispatcher the session is locked directly and BeforeLock is not raised,
        // because there are no windows to close.
        if (d is null) { _session?.Lock(); return; }
        // BeginInvoke queues the lock without blocking the caller's thread. That caller may be a
        // SystemEvents thread or the lease callback.
        if (d.CheckAccess()) LockNow();
        else d.BeginInvoke((Action)LockNow);
    }

    /// <summary>
    /// Words for a failed move to a new key. The one that matters most:
    /// the key is still the old one, and nothing needs to be undone.
    /// </summary>
    public static string RekeyProblem(string? reason, VaultSession s) => reason switch
    {
        "items_unreadable" => s.LastRekeyUnreadable switch
        {
            1 => "1 item in your Vault cannot be opened with its current key (damaged, or changed outside Belrivel), so they cannot move to a new key.",
            > 1 => $"{s.LastRekeyUnreadable} items in your Vault cannot be opened with its current key (damaged, or changed outside Belrivel), so they cannot move to a new key.",
            _ => "Some items in your Vault cannot be opened with its current key (damaged, or changed outside Belrivel), so they cannot move to a new key.",
        },
        "disk_full" when s.LastRekeySpace is { } sp =>
            $"The drive needs about {FormatSize(sp.NeedBytes)} free for a second copy of your Vault while it gets its new key; {FormatSize(sp.FreeBytes)} is free. Free some space, then try again.",
        "disk_full" => Describe(reason) + " Free some space, then try again.",
        "verify" => "Belrivel could not check the new copies it wrote, so it kept the current key.",
        "write" or "read" => "A Vault file is in use by another program, or the disk is full. Try again in a moment.",
        "" or null => "Belrivel could not give your Vault a new key.",
        _ => Describe(reason),
    };

    /// <summary>
    /// At 1 GiB (2^30 bytes) or more, shows GB with one decimal; below that, shows whole MB rounded
    /// up, with a minimum of 1. For example, 1610612736 bytes gives "1.5 GB", 5000000 gives
    /// (5000000 + 1048575) &gt;&gt; 20 = 5, so "5 MB", and 0 gives Max(1, 0), so "1 MB".
    /// </summary>
    internal static string FormatSize(long b) => b >= 1 << 30 ? $"{b / (double)(1L << 30):0.0} GB" : $"{Math.Max(1L, (b + (1L << 20) - 1) >> 20)} MB";

    /// <summary>Why the Vault would not open or change, in words.</summary>
    public static string Describe(string? reason) => reason switch
    {
        "key_missing" or "key_unreadable" => "The key that opens your Vault is missing or belongs to another Windows account (for example after the Belrivel folder was copied from another PC).",
        "key2_unreadable" => "The file that protects your Vault key could not be read. It may belong to another Windows account.",
        "not_a_vault" or "decrypt" or "version" or "malformed" => "The saved-passwords file is damaged.",
        "newer" => "Your Vault was last saved by a newer version of Belrivel. Update Belrivel to open it.",
        "write" or "read" => "A Vault file is in use by another program, or the disk is full. Try again in a moment.",
        "lock_unreadable" => "The Belrivel PIN file could not be read.",
        "too_many" => $"The vault is full ({VaultStore.MaxItems:N0} items).",
        "locked" => "Your Vault is locked.",
        "not_set_up" => "The Vault is not set up yet.",
        "read_only" => "Your Vault is open read-only. Protect it (\"Protect it now\" on the Vault page) to add or change things.",
        "wrong_phone" => "This phone is not the one that protects this Vault.",
        "wrong_code" => "That recovery code does not open this Vault. Check it and try again.",
        "needs_phone" => "Protect your Vault with your new phone first.",
        "not_paired" => "Pair Belrivel on your phone with this PC first (Sync with your phone, below).",
        "already_set_up" => "The Vault is already set up.",
        "bad_pin" => "The PIN is 6 to 12 digits.",
        "bad_enrolment" => "Your phone's answer could not be used. Try again.",
        "lease_lost" => "Your Vault was opened on another device, so it was locked here.",
        "lease_offline" => "Your Vault locked because Belrivel could not reach sync.example for 45 seconds.",
        "lease_timeout" => "The Vault is still open on your other device. Lock it there and try again.",
        "pending_expired" => "That took too long, so Belrivel forgot the keys you gave it. Unlock again.",
        "reauth" => "For your safety, confirm it is you (your Belrivel PIN, and your phone if it protects the Vault) right before saving a copy or a backup.",
        "rekey_pending" => "Your Vault got a new key. Belrivel finishes moving your files to it the next time you unlock.",
        "rekey_journal" => "Belrivel could not finish renewing your Vault key (a work file is damaged). Nothing was deleted.",
        "rekey_unfinished" => "Belrivel has not finished giving your Vault its new key: a Vault file is in use by another program. Close other programs (or restart the PC) and try again. Nothing was deleted.",
        "items_unreadable" => "Some items in your Vault cannot be opened with its current key (damaged, or changed outside Belrivel).",
        "disk_full" => "There is not enough free space on the drive for a second copy of your Vault while it gets its new key.",
        "vault_unreadable" => "The saved-passwords file cannot be opened with the current key.",
        "phone_removed" => "Your lost phone was removed from this Vault. Open it with your Belrivel PIN and your recovery code, then protect it with your new phone.",
        "wrong_pin" => "That is not your Belrivel PIN.",
        "local_only" => "This Vault is kept on this PC only, so it is not synced.",
        "device_key_missing" => "This PC's own key for your Vault is gone (for example after the PC's security chip (TPM) was reset or Windows was reinstalled). Open it with your Belrivel PIN and your recovery code.",
        "device_key" => "Windows could not protect the Vault key on this PC. Try again; if it keeps failing, restart the PC.",
        "wrong_pin_or_code" => "That PIN and recovery code do not open this Vault. Check both and try again.",
        "pin_short" => "A PIN for a Vault kept on this PC only needs at least 8 digits. Choose a longer PIN.",
        "pin_short_no_tpm" => "This PC has no security chip (TPM) that Belrivel can use, so your Vault's key is protected by Windows only and is not tied to hardware. Choose a longer PIN: at least 10 digits.",
        "wrong_mode" => "This step does not apply to how your Vault is protected. Close this window and try again.",
        "erase_pending" => "Belrivel is still erasing the old Vault: a file is in use by another program. Close other programs (or restart the PC) and try again.",
        "offline" => "No internet connection, or sync.example cannot be reached.",
        // Photos and files.
        "files_unreadable" => "The list of your photos, videos and files could not be read. Nothing was changed and nothing will overwrite it. Restart Belrivel and try again.",
        "notes_unreadable" => "Your notes could not be opened. They are kept as they are and nothing will overwrite them.",
        "too_large" => "That file is too large for the Vault (photos up to 40 MB, other files up to 200 MB, as on the phone).",
        "note_too_long" => "That note is too long (a title of up to 200 characters, a text of up to 100,000).",
        "short_passphrase" => "The backup passphrase needs at least 10 characters.",
        "integrity" => "This item failed its integrity check: its encrypted file was changed outside Belrivel, so it was not opened.",
        "empty" => "That file is empty.",
        "not_a_photo" => "That file is not a photo.",
        "verify" => "The encrypted copy could not be verified, so it was not added.",
        "source_unreadable" => "The file could not be read. Check that it still exists and is not open in another program.",
        "not_found" => "That item is no longer in the Vault.",
        null => "",
        string r when r.StartsWith("bad_item", StringComparison.Ordinal) => "One saved item in the file is damaged.",
        _ => "Something went wrong (" + reason + ").",
    };
}
