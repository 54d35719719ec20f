using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;

namespace Belrivel.Passwords.Vault;

// What an acquire came to. Held carries the holder and expiry the server
// reported; Failed carries the error code.
public sealed record LeaseResult(LeaseStart Kind, string? Holder = null, long Expires = 0,
                                 string Error = "");

// The shared vault lease: says who is mid-edit on a group vault.
//
//   network stalls       our own renew stops; at OfflineLockMs - LockMarginMs
//                        the desk locks on its own, before the server's 45 s
//   no drop call lands   server TTL expiry, 45 s
public sealed class VaultLease
{
    public const int TtlSeconds = 45;
    public const long RenewEveryMs = 15_000;
    public const long OfflineLockMs = 45_000;
    public const long LockMarginMs = 1000;
    public const long TickEveryMs = 1000;
    private const long LockAfterMs = OfflineLockMs - LockMarginMs;

    private readonly IVaultGroup _group;
    private readonly Func<long> _now;
    private readonly Action<string> _log;
    private string? _leaseId;
    private long _lastOk, _lastTry;
    private int _ticking;
    private readonly object _gate = new();

    // The renew call's own ceiling, shortened to the local grace left so a
    // stalled link cannot sit on the socket past our self-lock.
    public TimeSpan RenewTimeout { get; set; } = TimeSpan.FromSeconds(10);

    public VaultLease(IVaultGroup group, Func<long> now, Action<string> log)
    {
        _group = group;
        _now = now;
        _log = log;
    }

    public bool Held { get { lock (_gate) return _leaseId is not null; } }

    internal string? LeaseId { get { lock (_gate) return _leaseId; } }

    // "Held" is a verdict, not a failure: it carries the holder's name and an
    // expiry the caller can count down from.
    public async Task<LeaseResult> AcquireAsync(CancellationToken ct)
    {
        string id = LinkCrypto.RandomB64u(16);
        long sent = _now();
        try
        {
            await _group.CallAsync("lease_acquire",
                new() { ["leaseId"] = id, ["ttl"] = TtlSeconds }, ct)
                .ConfigureAwait(false);
        }
        catch (SyncRelayException x) when (x.Code == "lease_held")
        {
            return new(LeaseStart.Held,
                Holder: SyncRelay.Str(x.Reply, "holder"),
                Expires: SyncRelay.Long(x.Reply, "expires"));
        }
        catch (SyncRelayException x)
        {
            _log("vault lease acquire: " + x.Code);
            return new(LeaseStart.Failed, Error: x.Code);
        }
        // The send time, not the reply time, starts the clock, so a slow reply cannot stretch the
        // local grace past the server TTL.
        lock (_gate) { _leaseId = id; _lastOk = _lastTry = sent; }
        return new(LeaseStart.Acquired);
    }

    // Administrative revoke; returns the holder and expiry the server reports.
    public async Task<(string? Holder, long Expires)> RevokeAsync(CancellationToken ct)
    {
        JsonObject r = await _group.CallAsync("lease_revoke", null, ct).ConfigureAwait(false);
        return (SyncRelay.Str(r, "holder"), SyncRelay.Long(r, "expires"));
    }

    // One heartbeat step: cheap every second, a renew every 15, and the
    // one-margin self-lock. Returns true exactly when the caller must lock.
    //
    // Renewing is gated on a single call in flight, but the lock check is
    // not, so one stalled request cannot keep the lease looking fresh.
    public async Task<bool> TickAsync(CancellationToken ct)
    {
        long now = _now();
        bool due;
        long grace;
        string? id;
        lock (_gate)
        {
            if ((id = _leaseId) is null) return false;
            // Due is measured from the last attempt, not the last success, so failed renews still
            // space out to one every 15 s.
            due = now - _lastTry >= RenewEveryMs;
            // Grace counts toward LockAfterMs (44 000 ms) since the last success; with the last
            // success 30 000 ms ago, 14 000 ms are left.
            grace = LockAfterMs - (now - _lastOk);
        }
        // This lock check runs ahead of the in-flight gate, so a tick can demand a lock while
        // another tick's renew is still stalled.
        if (grace <= 0)
        {
            _log("vault lease: no renew for 45 s");
            return true;
        }
        // Only one renew is ever in flight; a concurrent tick skips the renew and just rechecks
        // the deadline.
        if (due && Interlocked.Exchange(ref _ticking, 1) == 0)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The renew is capped at the grace left, e.g. 3 000 ms rather than the 10 s default,
            // so it cannot outlast the self-lock.
            cts.CancelAfter(TimeSpan.FromMilliseconds(
                Math.Min(RenewTimeout.TotalMilliseconds, grace)));
            try
            {
                lock (_gate) _lastTry = now;    // throttle against our own pace
                await _group.CallAsync("lease_renew",
                    new() { ["leaseId"] = id, ["ttl"] = TtlSeconds }, cts.Token)
                    .ConfigureAwait(false);
                // The id check stops a renew that finishes after a release from touching a lease
                // this process no longer holds.
                lock (_gate) if (_leaseId == id) _lastOk = now;
            }
            catch (SyncRelayException x) when (x.Code == "lease_lost" || x.DeviceGone)
            {
                _log("vault lease: " + x.Code);
                // The server has dropped us or the device is gone, so the lease is forgotten and
                // the caller must lock now.
                lock (_gate) { if (_leaseId == id) _leaseId = null; }
                return true;
            }
            catch (SyncRelayException x) { _log("vault lease renew: " + x.Code); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _log("vault lease renew: timeout");    // RenewTimeout bound the call
            }
            finally { Interlocked.Exchange(ref _ticking, 0); }
        }
        lock (_gate)
        {
            // If the lease was released while the renew was in flight, nothing is left to lock.
            if (_leaseId != id) return false;   // released by the caller meanwhile
            // The clock is read again because the renew may have taken seconds since now was
            // sampled.
            if (_now() - _lastOk >= LockAfterMs)
            {
                _log("vault lease: no renew for 45 s");
                return true;
            }
        }
        return false;
    }

    // Best-effort release. Idempotent, so whichever release runs second is a
    // no-op.
    public Task ReleaseAsync(CancellationToken ct) => ReleaseIdAsync(TakeForRelease(), ct);

    // Claims this process's id for release and forgets it, under the same
    // lock TickAsync checks, so a release that starts while a heartbeat tick
    // is already renewing cannot undo the renew. After this, Held is false.
    internal string? TakeForRelease()
    {
        lock (_gate) { string? id = _leaseId; _leaseId = null; return id; }
    }

    // Release by id alone. Relay errors are logged and swallowed.
    internal async Task ReleaseIdAsync(string? id, CancellationToken ct)
    {
        if (id is null) return;
        try
        {
            await _group.CallAsync("lease_release", new() { ["leaseId"] = id }, ct)
                .ConfigureAwait(false);
        }
        catch (SyncRelayException x) { _log("vault lease release: " + x.Code); }
    }
}
