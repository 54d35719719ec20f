using Belrivel.Passwords.Sync;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// Orchestrates phone 2FA over a vault's group: the kill-switch lease and the request/reply
/// attempt. A *group* is the vault itself (<see cref="IVaultGroup"/> is a vault) until PC-PC
/// pairing lands and passes one that holds more than the vault's phones — a PC joining the group
/// <i>becomes</i> a group member, and <see cref="IVaultGroup.MembersAsync"/> is already all of
/// them. It never touches network or UI directly: the relay is an <see cref="IVaultGroup"/> and
/// "lock now" is an injected action (a timer-driven background timeout needs it the instant the
/// lease is lost), so it unit-tests with a fake group.
///
/// <para>Existence acquires the lease BEFORE minting key material.</para>
/// </summary>
public sealed class VaultTwoFactor
{
    private readonly VaultSession _session;
    private readonly IVaultGroup _group;
    private readonly Func<long> _now;
    private readonly Action<string> _log;
    private readonly Action<string> _lockNow;
    private readonly TimeSpan _poll;
    private readonly object _gate = new();

    /// Hard sweep TTL over the open (and the quorum budget) — never per-call.
    public static readonly TimeSpan PendingTtl = TimeSpan.FromMinutes(2);

    // The deferred open: held while the lease acquire is in flight. Consumed exactly once — and
    // only when the older lock hands over. A second request while pending reports held.
    private Func<string>? _pendingOpen;
    private Action? _pendingDispose;
    private long _pendingAt;
    private Timer? _pendingTimer;

    /// <param name="group">The 2FA group. The vault itself (<see cref="IVaultGroup"/> is its phones)
    /// until PC-PC pairing lands; the composition root picks it. Its device id is the lease's <c>dev</c>.</param>
    /// <param name="lockNow">How to re-lock the live session now; defaults to <see cref="VaultSession.Lock"/>.
    /// The shell passes the update-honouring path.</param>
    public VaultTwoFactor(VaultSession session, IVaultGroup group, string pcName,
        Func<long>? now = null, Action<string>? log = null, Action<string>? lockNow = null,
        TimeSpan? poll = null)
    {
        _session = session;
        _group = group;
        PcName = pcName;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log ?? (static _ => { });
        // The default lock ignores the reason string.
        _lockNow = lockNow ?? (_ => session.Lock());
        _poll = poll ?? VaultPhoneRequest.DefaultPoll;
        // The lease shares this instance's clock and log, so the TTL comparisons here and in the
        // lease use the same time source.
        Lease = new VaultLease(group, _now, _log);

        // Every lock — a background timeout's, the user's own, or any other — ends the session over the
        // ground the lease was held on. Released off the thread that locked: a timeout runs on a
        // continuation the lease's own wait is `await`ing, and awaiting that wait here would
        // deadlock it. Best-effort, fire and forget.
        session.AfterLock += ReleaseInBackground;
    }

    private void ReleaseInBackground()
    {
        // A null id means there is no lease to release, for example after a second lock or one
        // that never held a lease.
        string? id = Lease.TakeForRelease();
        // A failed release leaves the lease to decay at most one TTL, another device
        // re-pulling the vault drops our own row, and this instance is unconditionally dead now —
        // so a follower loses nothing. No queue, no retry.
        if (id != null) _ = Task.Run(() => Lease.ReleaseIdAsync(id, CancellationToken.None));
    }

    public string PcName { get; }
    public VaultLease Lease { get; }

    /// <summary>The 2FA group (the vault until PC-PC pairing adds more).</summary>
    public IVaultGroup Group => _group;

    /// <summary>True while this vault's <see cref="Group"/> holds a phone — i.e. the relay open stood.
    /// The vault itself always does; a candidate PC never witnessed does not. This gates the relay
    /// attempt (only members are listed, and every attempt fans out 2×PBKDF2), not the group.</summary>
    public bool GroupReady => _group.IsPaired;

    /// <returns>The request handle; throws when no 2FA is set up.</returns>
    public VaultPhoneRequest BeginUnlock()
    {
        // A null enrolment fails the pattern and reports not_set_up.
        if (_session.Enrolment is not (var vaultId, _, _)) throw new VaultException("not_set_up");
        return new VaultPhoneRequest(_group, "unlock", vaultId, PcName, _now, _log, _poll);
    }

    /// <summary>A handle for enrolment/audit — unlock and recovery take theirs from
    /// <see cref="BeginUnlock"/>, whose <c>v</c> is this vault's. Minting an id is one RNG brick.</summary>
    public VaultPhoneRequest BeginEnrol() =>
        new(_group, "enrol", Vault2fCrypto.NewVaultId(), PcName, _now, _log, _poll);

    /// <summary>Wait for a reply to <paramref name="req"/>: an unlock only from the enrolled phone, an
    /// enrolment from any current member (the group is re-listed each poll, so a phone enrolled
    /// mid-wait counts immediately).</summary>
    public Task<PhoneReply> WaitAsync(VaultPhoneRequest req, CancellationToken ct)
    {
        // Unlock replies are matched against the enrolled phone only. Every other op goes through
        // the group-membership check below.
        if (req.Op == "unlock")
        {
            string phone = _session.Enrolment?.Item2 ?? "";
            return req.WaitAsync((dev, _) => Task.FromResult(dev == phone), ct);
        }
        // A PC-PC quorum reply must come from a current group member other than this device — the
        // vault's own phones count, so a brand-new vault names its first phone here.
        return req.WaitAsync(async (dev, c) =>
            dev != _group.DevId && await _group.IsMemberAsync(dev, c).ConfigureAwait(false), ct);
    }

    /// <summary>The enrolled phone's display name (post-rename rides the envelope), for the banner.</summary>
    public string PhoneName
    {
        get
        {
            if (_session.Enrolment is not (_, var devId, var name)) return "your phone";
            // An empty stored name falls back to the group's name for that device.
            return name.Length > 0 ? name : _group.NameOf(devId);
        }
    }

    /// <summary>Unlock: acquire the lease — free or ours opens now; archivable defers (the caller
    /// fires the backup reminder, the pairing sit waits, <see cref="LockThereAndOpenAsync"/> consumes);
    /// otherwise held.</summary>
    public Task<OpenResult> UnlockAsync(SecretBytes kPin, SecretBytes kPhone, CancellationToken ct)
    {
        // Unwrapping happens before the lease acquire, so a wrong PIN or key throws here without
        // touching the lease.
        SecretBytes dek = _session.UnwrapPinPhone(kPin, kPhone.Bytes);
        // Copies the phone key because the caller keeps ownership of kPhone. The copy lives until
        // the open runs, is discarded, or expires.
        SecretBytes kp = SecretBytes.Copy(kPhone.Bytes);
        return AcquireThenAsync(() => { _session.OpenWithPhone(dek, kp.Bytes); return null; },
            () => { dek.Dispose(); kp.Dispose(); }, ct);
    }

    // The three funnels. Every one is an open and acquires its lease like one.

    /// <summary>(a) This PC — PIN + recovery set — on a phone's plain group. The lease acquire no
    /// longer manufactures the fork this recipe could only cure by overwriting.</summary>
    public Task<OpenResult> RecoverLostPhoneAsync(SecretBytes kPin, byte[] rc16, CancellationToken ct)
    {
        SecretBytes dek = _session.UnwrapPinRecovery(kPin, rc16);
        // The PIN is copied for the same reason as the phone key: the open may run later, after
        // the caller has disposed kPin.
        SecretBytes pin = SecretBytes.Copy(kPin.Bytes);
        return AcquireThenAsync(() => { _session.OpenWithRecovery(dek, pin); return null; },
            () => { dek.Dispose(); pin.Dispose(); }, ct);
    }

    /// <summary>(b) A phone you still have + recovery set, choosing a new PIN.</summary>
    public Task<OpenResult> RecoverForgotPinAsync(byte[] rc16, SecretBytes kPhone, string newPin,
        CancellationToken ct)
    {
        // The new PIN is validated before any unwrap or lease work is done.
        if (!VaultSession.IsValidPin(newPin)) throw new VaultException("bad_pin");
        SecretBytes dek = _session.UnwrapPhoneRecovery(kPhone.Bytes, rc16);
        SecretBytes kp = SecretBytes.Copy(kPhone.Bytes);
        return AcquireThenAsync(() => _session.ResetPinAndOpen(dek, kp.Bytes, newPin),
            () => { dek.Dispose(); kp.Dispose(); }, ct);
    }

    /// <summary>(c) New phone, vault_id witness (fired automatically when the gate tag fails). Same
    /// blob-then-lease order as existence: enrol, then acquire before anything is exposed.</summary>
    public Task<OpenResult> EnrolAsync(string pin, VaultPhoneRequest req, PhoneReply reply,
        CancellationToken ct)
    {
        // Only a successful enrolment reply carrying a phone key is accepted, and only for an
        // enrol request.
        if (reply.Kind != PhoneReplyKind.Granted || reply.KPhone == null || req.Op != "enrol")
            throw new VaultException("bad_enrolment");
        SecretBytes kp = SecretBytes.Copy(reply.KPhone.Bytes);
        // Values are captured now so that the deferred open does not read req or reply after this
        // call returns.
        string vaultId = req.VaultId, dev = reply.Dev, name = _group.NameOf(reply.Dev);
        return AcquireThenAsync(() => _session.Enrol(pin, vaultId, kp.Bytes, dev, name),
            kp.Dispose, ct);
    }

    /// <summary>Owner-confirmed relay swap: one <c>items</c> push under a fresh epoch (the CAS is
    /// the gate). Prompt or non-TTY callers must never invoke this.</summary>
    public string ReplacePhone(VaultPhoneRequest req, PhoneReply reply)
    {
        if (reply.Kind != PhoneReplyKind.Granted || reply.KPhone == null || req.Op != "enrol")
            throw new VaultException("bad_enrolment");
        return _session.ReplacePhone(req.VaultId, reply.KPhone.Bytes, reply.Dev,
            _group.NameOf(reply.Dev));
    }

    // ---------- cross-over (unlocked, writable) ----------

    /// <summary>Relay → local: converts the session, then releases the lease, which a local vault no
    /// longer holds.</summary>
    public string ConvertToLocal(SecretBytes kPin, int pinLength, string? newPin = null)
    {
        string path = _session.ConvertToLocal(kPin, pinLength, newPin);
        // The release runs only after the conversion returns. If the conversion throws, the lease
        // stays held.
        ReleaseInBackground();
        return path;
    }

    /// <summary>Local → relay: the open half of <see cref="VaultSession.ConvertToPhone"/>. One RelayWins
    /// round trip (<see cref="AcquireThenAsync"/> burns it exactly as the other opens do) adopts the
    /// existing vault and rekeys THIS local file onto it — the session stays unlocked on this PC.</summary>
    public Task<OpenResult> ConvertToPhoneAsync(SecretBytes kPin, VaultPhoneRequest req,
        PhoneReply reply, CancellationToken ct)
    {
        if (reply.Kind != PhoneReplyKind.Granted || reply.KPhone == null || req.Op != "enrol")
            throw new VaultException("bad_enrolment");
        SecretBytes kp = SecretBytes.Copy(reply.KPhone.Bytes);
        SecretBytes pin = SecretBytes.Copy(kPin.Bytes);
        string vaultId = req.VaultId, dev = reply.Dev, name = _group.NameOf(reply.Dev);
        return AcquireThenAsync(() => _session.ConvertToPhone(pin, vaultId, kp.Bytes, dev, name),
            () => { kp.Dispose(); pin.Dispose(); }, ct);
    }

    // ---------- lease + deferred open ----------

    // Every existence state (i)/(ii)/(iii) acquires the lease BEFORE the RelayWins round trip that
    // would otherwise manufacture the fork. A pending open is held <= PendingTtl and a second
    // request reports held; the busy lock's own tick consumes it — there is no consent prompt
    // (the only prompt is the archive reminder, posted where the lease is detected lost).
    private async Task<OpenResult> AcquireThenAsync(Func<string> open, Action dispose, CancellationToken ct)
    {
        // Any earlier parked open is dropped and its secrets disposed before this acquire starts,
        // so at most one open is ever pending.
        CancelPending();
        LeaseResult acq;
        try { acq = await Lease.AcquireAsync(ct).ConfigureAwait(false); }
        catch { dispose(); throw; }

        if (acq.Kind == LeaseStart.Held)
        {
            lock (_gate)
            {
                _pendingOpen = open;
                _pendingDispose = dispose;
                _pendingAt = _now();
                _pendingTimer?.Dispose();
                _pendingTimer = new Timer(_ =>
                {
                    bool wasLive;
                    // Compares by reference so that a timer left over from an earlier parked open
                    // cannot cancel a newer one that replaced it. Only the timer whose own dispose
                    // is still parked expires anything.
                    lock (_gate) wasLive = ReferenceEquals(_pendingDispose, dispose);
                    if (wasLive) { _log("vault: pending open expired"); CancelPending(); }
                }, null, PendingTtl, Timeout.InfiniteTimeSpan);
            }
            // A Held result is expected to carry the holder's id, which is shown by name.
            return new OpenResult(OpenKind.Held, _group.NameOf(acq.Holder!), acq.Holder, null, "");
        }

        if (acq.Kind == LeaseStart.Failed)
        {
            // Nothing will be opened, so the copied secrets are released immediately.
            dispose();
            // Unreachable for archivable flows (RelayWins means a missing witness answers Free); a
            // misbehaving relay or a genuine pairing disagreement lands here rather than opening on
            // forked state.
            return new OpenResult(OpenKind.Failed, null, null, null, acq.Error);
        }

        // Free, or our own left-behind lease — this device holds (or now owns) the lease before
        // any witness exists anywhere.
        return RunOpen(open, dispose);
    }

    private OpenResult RunOpen(Func<string> open, Action dispose)
    {
        // The blob-then-lease invariant: the lease is held before this point, so a failed
        // open releases the lease on the way out and never strands a witnessless
        // lease.local on disk — the next unlock then sees free, not our own.
        try
        {
            string? path = open();
            return new OpenResult(OpenKind.Opened, null, null, path, "");
        }
        catch
        {
            // A failed open gives the lease back before rethrowing. The secrets are still disposed
            // by the finally.
            ReleaseInBackground();
            throw;
        }
        finally { dispose(); }
    }

    /// <summary>The catch-up funnel's consume: the pending open is current (first plaintext
    /// for review, that review taken), so revoke the OLDER lock — revoke is first-come-first-served
    /// and the bounded wait IS the pairing sit's transport (a revoke landing after its TTL changes
    /// nothing) — then acquire and open. Failure or timeout discards the pending open and the
    /// eviction plays out normally, loud lock included.</summary>
    public async Task<OpenResult> LockThereAndOpenAsync(CancellationToken ct,
        TimeSpan? max = null)
    {
        Func<string>? open;
        Action? dispose;
        long at;
        lock (_gate)
        {
            open = _pendingOpen; dispose = _pendingDispose; at = _pendingAt;
            // Take and clear under the gate, so a concurrent cancel or timer sees nothing left and
            // cannot dispose these secrets a second time.
            _pendingOpen = null; _pendingDispose = null;
            _pendingTimer?.Dispose(); _pendingTimer = null;
        }
        if (open == null || dispose == null)
            return new OpenResult(OpenKind.Failed, null, null, null, "nothing_pending");
        // The timer may not have fired yet, so the age is checked again here. For example, parked
        // at 1000 ms and consumed at 121001 ms exceeds the 120000 ms TTL.
        if (_now() - at > (long)PendingTtl.TotalMilliseconds)
        {
            dispose();
            return new OpenResult(OpenKind.Failed, null, null, null, "pending_expired");
        }
        try
        {
            // The revoke's result is ignored. Success is judged only by a later acquire coming
            // back Acquired.
            _ = await Lease.RevokeAsync(ct).ConfigureAwait(false);
            // The deadline is absolute. With now at 1000 ms and the default 60 s, attempts stop
            // once the clock reaches 61000 ms.
            long until = _now() + (long)(max ?? TimeSpan.FromSeconds(60)).TotalMilliseconds;
            while (true)
            {
                LeaseResult acq = await Lease.AcquireAsync(ct).ConfigureAwait(false);
                // Passes a no-op dispose because the finally below already disposes the parked
                // secrets exactly once.
                if (acq.Kind == LeaseStart.Acquired) return RunOpen(open, () => { });
                // A non-transient failure ends the wait at once. Transient ones keep polling until
                // the deadline.
                if (acq.Kind == LeaseStart.Failed && !IsTransient(acq.Error))
                    return new OpenResult(OpenKind.Failed, null, null, null, acq.Error);
                if (_now() >= until) return new OpenResult(OpenKind.Failed, null, null, null, "lease_timeout");
                await Task.Delay(_poll, ct).ConfigureAwait(false);
            }
        }
        catch (SyncRelayException e)
            { return new OpenResult(OpenKind.Failed, null, null, null, e.Code); }
        finally { dispose(); }
    }

    /// <summary>
    /// Reuses the exception's own transient classification so that lease result codes and thrown
    /// relay codes are judged alike.
    /// </summary>
    private static bool IsTransient(string code) => new SyncRelayException(code).Transient;

    /// <summary>Drop a parked open (shell teardown / explicit decline). Idempotent.</summary>
    public void CancelPending()
    {
        Action? d;
        lock (_gate)
        {
            d = _pendingDispose;
            _pendingOpen = null; _pendingDispose = null;
            _pendingTimer?.Dispose(); _pendingTimer = null;
        }
        // Dispose runs outside the gate so that disposing secrets never happens while holding the
        // lock.
        d?.Invoke();
    }

    public bool HasPending { get { lock (_gate) return _pendingOpen != null; } }

    /// <summary>The housekeeping tick: refresh via the lease; a definitive loss locks the session
    /// immediately. No-op while locked/read-only — the next unlock acquires/defers under
    /// the funnels, so a lease still ours resumes and others route through the busy lock.
    /// Returns the reason when it locked, else null.</summary>
    public async Task<string?> TickAsync(CancellationToken ct)
    {
        // Only a writable, unlocked session that holds the lease is checked. Every other state
        // returns null without touching the relay.
        if (_session.State != VaultState.Unlocked || _session.ReadOnly || !Lease.Held) return null;
        // `lease_lost` (our row missing from a reachable group) and `lease_offline` (relay
        // unreachable a full TTL — locks, tick backoff on the shell side bounds hammering).
        string? heldBefore = Lease.LeaseId;
        // A false result from the lease tick means the lease is still good, so nothing locks.
        if (!await Lease.TickAsync(ct)) return null;
        // If the lease id was cleared by the tick, the row was definitively lost. Otherwise the
        // lease is still nominally held and the loss is put down to the relay being unreachable.
        string reason = Lease.LeaseId == null && heldBefore != null ? "lease_lost" : "lease_offline";
        _log("vault locked: " + reason);
        _lockNow(reason);
        return reason;
    }
}
