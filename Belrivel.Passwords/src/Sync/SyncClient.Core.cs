using System.Text.Json.Nodes;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Vault;

namespace Belrivel.Passwords.Sync;

/// <summary>
/// Sync over the Belrivel relay. It links Belrivel devices, not people.
///
/// Records are sealed with the group's keys before SyncRelay sees them.
/// Incoming records are opened, merged into the live vault and acknowledged
/// page by page. Records that will not be understood here (a future kind, a
/// device record under a foreign id) are kept aside under their id and passed
/// on in snapshots rather than dropped.
/// </summary>
public sealed partial class SyncClient
{
    public const int MaxSendRecs = 100;
    public const int MaxBodyChars = 900_000;
    public const long DeviceRecordEveryMs = 20L * 3600_000;
    public const long JoinWaitMs = 10L * 60_000;
    public static readonly TimeSpan PairingTtl = TimeSpan.FromMinutes(5);

    private readonly SyncClientOptions _o;
    private readonly SyncRelay _relay;
    private readonly Func<long> _now;
    private readonly Action<string> _log;
    private SyncState _s;

    // One pass at a time per process. Held across the awaits.
    private readonly SemaphoreSlim _pass = new(1, 1);
    private readonly object _gate = new();

    public SyncClient(SyncClientOptions o)
    {
        _o = o;
        _now = o.NowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = o.Log ?? delegate { };
        _relay = new SyncRelay(o.Http, o.Url, _now);
        _s = SyncState.Load(o.StatePath, _log);
    }

    public event EventHandler? Changed;

    // For the pairing links, which talk to the relay's public account rooms.
    public SyncRelay Relay => _relay;
    public string Url => _relay.Url;

    public bool IsPaired { get { lock (_gate) return _s.IsPaired; } }
    public string DevId { get { lock (_gate) return _s.DevId; } }
    public string GroupId { get { lock (_gate) return _s.GroupId; } }
    public long LastSyncAt { get { lock (_gate) return _s.LastSyncAt; } }
    public long LastAttemptAt { get { lock (_gate) return _s.LastAttemptAt; } }
    public string LastError { get { lock (_gate) return _s.LastError; } }
    public long RetryAt { get { lock (_gate) return _s.RetryAt; } }
    public string Notice { get { lock (_gate) return _s.Notice; } }
    public int OpaqueCount { get { lock (_gate) return _s.Opaque.Count; } }

    /// <summary>
    /// A joined device is catching up and its own logins are held back. Surfaced
    /// so the window and the device screen can say so.
    /// </summary>
    public bool JoinPending { get { lock (_gate) return _s.JoinPending; } }

    public bool Busy => _pass.CurrentCount == 0;

    /// <summary>
    /// Member devices as last reported by the relay: every joined devId, with
    /// the record it last stored — name, server premium, last seen — where that
    /// record has been heard. A device without one still shows; it is in the
    /// group. Present in an order the user did not choose, sorted here, so that
    /// rebuilding the device screen does not shuffle the rows about.
    /// </summary>
    public IReadOnlyList<SyncPeer> Devices
    {
        get
        {
            lock (_gate)
            {
                return _s.Devices
                    .Select(d =>
                    {
                        // This device's own name and server premium are what it
                        // will store, not what an old record of itself in the
                        // local copy says.
                        if (d.Self)
                            return d with { Name = _o.DeviceName, Premium = _o.LocalPremium() };
                        // The relay's platform is preferred; the record's is used only when the
                        // relay sent none.
                        return _s.Peers.TryGetValue(d.DevId, out var r)
                            ? d with
                            {
                                Name = r.Item1.Name,
                                Premium = r.Item1.Premium,
                                RecordUpdated = r.Item1.Updated,
                                Platform = d.Platform.Length > 0 ? d.Platform : r.Item1.Platform,
                            }
                            : d;
                    })
                    .OrderByDescending(d => d.Self)
                    .ThenBy(d => d.Joined)
                    .ToList();
            }
        }
    }

    /// <summary>
    /// Server premium as some other device of this group last said so, for a
    /// device where the user has not turned it on: one member on because the
    /// account is paid for covers every device of the user. A record that has
    /// had no newer one within 48 hours is not on any more even if it says so, so a
    /// premium device that goes for good does not leave the others free.
    /// </summary>
    public bool PeerPremium
    {
        get
        {
            var now = _now();
            // With no member list yet, every record heard counts.
            HashSet<string>? members;
            lock (_gate)
            {
                members = _s.Devices.Count > 0
                    ? _s.Devices.Select(d => d.DevId).ToHashSet(StringComparer.Ordinal)
                    : null;
                // 48 hours is 172,800,000 ms. A record exactly 48 hours old no longer counts.
                return _s.Peers.Values.Any(p => p.Item1.Premium
                    && now - p.Item1.Updated < 48L * 3600_000
                    && (members == null || members.Contains(p.Item1.DevId)));
            }
        }
    }

    public void ClearNotice()
    {
        lock (_gate)
        {
            if (_s.Notice.Length == 0)
                return;
            _s.Notice = "";
            Save();
        }

        // Raised outside the lock, so a handler that reads properties does not re-enter while the
        // gate is held.
        Raise();
    }

    // -------------------------------------------------------------- state IO

    private void Save()
    {
        _s.Save(_o.StatePath);
    }

    private void Raise()
    {
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // A handler that throws is logged and ignored, so it cannot fail the sync pass that
            // raised it.
            _log("sync Changed handler: " + ex.GetType().Name);
        }
    }

    private long NowMs => _now();

    // -------------------------------------------------------- identity & keys

    /// <summary>
    /// Makes sure a Belrivel device identity exists and is registered with the relay.
    /// Idempotent — registering again updates the same row. Returns it.
    /// </summary>
    private async Task<SyncDeviceKey> EnsureRegisteredAsync(CancellationToken ct)
    {
        SyncDeviceKey key;
        lock (_gate)
        {
            if (!_s.HasIdentity)
            {
                _s.NewIdentity();
                Save();
            }

            key = _s.Key();
        }

        // Sent on every call, even when the identity already existed, so the relay has the current
        // platform.
        await _relay.CallAsync(key, "dev_register", new JsonObject
        {
            ["devKey"] = LinkCrypto.B64u(key.DevKey),
            ["devPub"] = LinkCrypto.B64u(key.DevPub),
            ["platform"] = _o.Platform,
        }, ct).ConfigureAwait(false);
        return key;
    }

    private SyncDeviceKey Key()
    {
        lock (_gate) return _s.Key();
    }

    private SyncKeys GroupKeys(out string groupId)
    {
        lock (_gate)
        {
            groupId = _s.GroupId;
            return SyncKeys.Derive(_s.Vsk, _s.Epoch);
        }
    }

    // ------------------------------------------------------------- the pass

    /// <summary>
    /// Runs one sync pass now. Safe to call from anywhere; only one pass runs at
    /// a time in a process. A manual pass ignores the back-off so a click always
    /// does something, unless the relay asked to slow down; the scheduled one
    /// waits it out.
    /// </summary>
    public async Task<SyncReport> SyncNowAsync(bool manual, CancellationToken ct)
    {
        if (!IsPaired)
            return new SyncReport(SyncOutcome.NotPaired, 0, 0, 0, 0, 0, 0, 0, 0, false);

        await _pass.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // LastAttemptAt is stamped after the back-off check: it says a pass
            // actually started. RetryAt is this device's own back-off.
            var started = NowMs;
            lock (_gate)
            {
                // Checked again under the gate: pairing may have been dropped while this call
                // waited for the pass semaphore.
                if (!_s.IsPaired)
                    return new SyncReport(SyncOutcome.NotPaired, 0, 0, 0, 0, 0, 0, 0, 0, false);
                // A manual pass skips only this device's own back-off. When the relay itself said
                // rate_limited, even a click waits until RetryAt.
                if (_s.RetryAt > started && (!manual || _s.LastError == "rate_limited"))
                    return new SyncReport(SyncOutcome.Waiting, 0, 0, 0, 0, 0, 0, 0, 0, false,
                        _s.LastError);
                _s.LastAttemptAt = started;
            }

            Raise();
            try
            {
                var report = await PassAsync(ct).ConfigureAwait(false);
                // Stamp only a pass that completed: a pass that failed partway
                // records nothing, so a failure is never shown as a success.
                lock (_gate)
                {
                    // Reached only when PassAsync returned: success also clears the back-off and
                    // the last error.
                    _s.LastSyncAt = NowMs;
                    _s.Failures = 0;
                    _s.RetryAt = 0;
                    _s.LastError = "";
                    Save();
                }
                _log("sync: " + report);
                return report;
            }
            catch (SyncRelayException ex) when (ex.DeviceGone)
            {
                // This device is no longer in the group: kicked, or the account's
                // other devices deleted the group. Drop the group keys rather
                // than retrying forever. The vault is left alone and the app
                // keeps working.
                lock (_gate)
                {
                    _s.ForgetIdentity();
                    _s.Notice = "removed";
                    Save();
                }
                _log("sync: this device is no longer in a group (" + ex.Code + "); keys dropped, vault kept");
                return new SyncReport(SyncOutcome.Removed, 0, 0, 0, 0, 0, 0, 0, 0, false, ex.Code);
            }
            catch (SyncRelayException ex)
            {
                Backoff(ex);
                _log("sync failed: " + ex.Code + (ex.Detail != null ? " (" + ex.Detail + ")" : ""));
                return new SyncReport(SyncOutcome.Failed, 0, 0, 0, 0, 0, 0, 0, 0, false, ex.Code);
            }
            catch (VaultException ex) when (IsVaultClosed(ex.Reason))
            {
                // Nothing got into the local copy this pass. Say so without
                // writing the reason over LastError: that field holds a *relay*
                // code, which Backoff keeps to choose a wait. To a freshly opened
                // vault this is transient and the next pass proceeds.
                _log("sync: vault " + ex.Reason + ", pass skipped");
                return new SyncReport(SyncOutcome.VaultUnavailable, 0, 0, 0, 0, 0, 0, 0, 0, false, ex.Reason);
            }
            catch (VaultException ex)
            {
                // Any other vault failure is kept as the last error so the user
                // sees it, rather than calling it a relay failure.
                lock (_gate)
                {
                    _s.LastError = "vault_" + ex.Reason;
                    Save();
                }
                _log("sync: vault unavailable (" + ex.Reason + ")");
                return new SyncReport(SyncOutcome.VaultUnavailable, 0, 0, 0, 0, 0, 0, 0, 0, false, ex.Reason);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An unexpected exception backs off like a relay error, so a repeatable client
                // failure does not retry at full rate. Cancellation passes through untouched.
                Backoff(new SyncRelayException("client_error"));
                _log("sync failed: " + ex.GetType().Name);
                return new SyncReport(SyncOutcome.Failed, 0, 0, 0, 0, 0, 0, 0, 0, false, "client_error");
            }
        }
        finally
        {
            _pass.Release();
            // Raised after release, so a handler that reads Busy sees the pass as finished.
            Raise();
        }
    }

    /// <summary>
    /// True for the reasons a VaultException can carry that mean the vault is
    /// simply not open for syncing right now.
    /// </summary>
    internal static bool IsVaultClosed(string reason)
    {
        return reason is "locked" or "read_only" or "not_set_up" or "local_only";
    }

    /// <summary>
    /// Exponential back-off with jitter, and longer waits for the codes that ask
    /// for them. The next scheduled pass waits until RetryAt.
    /// </summary>
    private void Backoff(SyncRelayException ex)
    {
        lock (_gate)
        {
            // Capped at 20 so the count stays bounded through a long outage; the wait is already
            // at its ceiling well before that.
            _s.Failures = Math.Min(_s.Failures + 1, 20);
            // 30 s doubling to 30 min, with jitter so a fleet that lost the relay
            // at once does not retry at once when it returns.
            long wait = 30_000L << Math.Min(6, _s.Failures - 1);
            wait = Math.Min(wait, 1_800_000L);
            // Jitter adds up to a fifth again: a 30 min wait becomes 30 to 36 min. The floors
            // below are applied after the jitter, so they are minimums, not exact waits.
            wait += Random.Shared.NextInt64(0, wait / 5 + 1);
            if (ex.Code == "rate_limited")
                wait = Math.Max(wait, 60_000);
            else if (ex.Code == "quota_exceeded")
                wait = Math.Max(wait, 60 * 60 * 1000);
            else if (ex.Code == "inbox_full")
                // The peer drains it by releasing; wait for that rather than
                // hammering a full inbox at the backlog rate.
                wait = Math.Max(wait, 15 * 60 * 1000);

            _s.RetryAt = NowMs + wait;
            _s.LastError = ex.Code;
            try
            {
                Save();
            }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
            {
                _log("sync state not saved: " + ex2.GetType().Name);
            }
        }
    }

    private async Task<SyncReport> PassAsync(CancellationToken ct)
    {
        var me = Key();
        // Derived under the gate together with the group id, so both come from the same state.
        var keys = GroupKeys(out var groupId);
        try
        {
            int sent = 0, recv = 0, added = 0, updated = 0, deleted = 0, conflicts = 0, skipped = 0, snaps = 0;
            bool expired = false;

            // A join that had to wait for the vault to unlock starts now, holding
            // back this device's own logins until the group's have arrived.
            StartDeferredJoin();

            // A vault that was created anew re-sends everything and asks the
            // group for a snapshot: see SyncState.VaultDev.
            await CheckVaultIdentityAsync(me, ct).ConfigureAwait(false);

            // At most three rounds: a round that leaves changes to send (a merge
            // result, a conflict copy) is followed by another.
            for (int round = 0; round < 3; round++)
            {
                // The count sent keeps growing across rounds.
                sent += await SendOutboxAsync(me, keys, groupId, ct).ConfigureAwait(false);

                var (r, resync, expiredNow) = await ReceiveAllAsync(me, keys, groupId, ct).ConfigureAwait(false);
                recv += r.Received;
                added += r.Added;
                updated += r.Updated;
                deleted += r.Deleted;
                conflicts += r.Conflicts;
                skipped += r.Skipped;
                bool joinCaughtUp;
                // The join ends on another member's device record, or once JoinWaitMs (10 minutes)
                // have passed since JoinAt, whichever comes first.
                lock (_gate)
                    // A record from another member, or ten minutes: the
                    // group's list is then as complete as it gets without
                    // anyone else doing anything. A member that has gone
                    // without ever writing is not waited for.
                    joinCaughtUp = _s.JoinPending
                        && (r.PeerRecord || NowMs - _s.JoinAt > JoinWaitMs);
                if (joinCaughtUp)
                    FinishJoin();
                expired |= expiredNow;

                // An inbox that ran out lost records; a snapshot from another
                // member fills the gap.
                if (expiredNow)
                {
                    await _relay.CallAsync(me, "snapshot_request", null, ct).ConfigureAwait(false);
                    _log("sync: inbox expired, snapshot requested");
                }

                // Asked-for copies go out in this pass rather than idling to
                // the next one.
                foreach (var target in resync)
                {
                    await SendSnapshotAsync(me, keys, groupId, target, ct).ConfigureAwait(false);
                    snaps++;
                }

                int changes = _o.Vault.Access(s => s.Dirty.Count);
                bool joining;
                lock (_gate) joining = _s.JoinPending;
                // Another round runs only when the merge left rows dirty. While a join is pending,
                // the held rows stay dirty, so the loop stops after one round instead of spinning.
                if (changes == 0 || joining)
                    break;
            }

            return new SyncReport(SyncOutcome.Done, sent, recv, added, updated, deleted, conflicts, skipped, snaps, expired);
        }
        finally
        {
            // The group keys are derived for this pass only and released when it ends, including
            // when it throws.
            keys.Dispose();
        }
    }

    /// <summary>
    /// Starts a join that had to wait for the vault to unlock: records the
    /// vault's id and this device's own logins, which are held back until the
    /// group's snapshot has arrived.
    /// </summary>
    private void StartDeferredJoin()
    {
        lock (_gate)
        {
            if (!_s.JoinDeferred)
                return;
        }

        var (devId, own) = _o.Vault.Access(s => (s.DeviceId, s.Items.Keys.ToList()));
        lock (_gate)
        {
            _s.JoinDeferred = false;
            _s.VaultDev = devId;
            // An empty vault has nothing to hold back.
            _s.JoinPending = own.Count > 0;
            _s.JoinAt = NowMs;
            _s.JoinOwn = new HashSet<string>(own, StringComparer.Ordinal);
            Save();
        }

        _log("sync: deferred join started (" + own.Count + " own items held for the group's snapshot)");
    }

    /// <summary>
    /// Compares the vault's own device id with the one this group was last
    /// synced against, every pass, before anything is sent. A vault that was
    /// created anew re-sends every row and asks the group for a snapshot.
    /// </summary>
    private async Task CheckVaultIdentityAsync(SyncDeviceKey me, CancellationToken ct)
    {
        var vdev = _o.Vault.Access(s => s.DeviceId);
        string old;
        lock (_gate)
            old = _s.VaultDev;
        // Return early when the id is unchanged, so an ordinary pass costs one vault read here and
        // nothing else.
        if (old == vdev)
            return;

        // "" means no id was recorded yet (a group made or joined while the
        // vault was locked): only the id is recorded.
        if (old.Length > 0)
        {
            // Every row the local copy holds, including tombstones, is marked for
            // sending.
            _o.Vault.Access(s => { s.ApplySync(s.Items, s.Items.Keys, s.LastSyncAt); return 0; });
            await _relay.CallAsync(me, "snapshot_request", null, ct).ConfigureAwait(false);
            _log("sync: the vault was started again; everything re-sent, snapshot requested");
        }

        lock (_gate)
        {
            _s.VaultDev = vdev;
            Save();
        }
    }

    private void FinishJoin()
    {
        HashSet<string> own;
        lock (_gate)
            own = new HashSet<string>(_s.JoinOwn, StringComparer.Ordinal);

        var merged = _o.Vault.Access(s =>
        {
            var items = new Dictionary<string, VaultItem>(s.Items, StringComparer.Ordinal);
            var dirty = new HashSet<string>(s.Dirty, StringComparer.Ordinal);

            // The group's copy of each login, by its dedupe key: tombstones and
            // this device's own rows left out.
            var bySite = new Dictionary<string, VaultItem>(StringComparer.Ordinal);
            // The group's rows are taken in id order and TryAdd keeps the first, so when several
            // group rows share a dedupe key, the one with the smallest id is the one kept, on
            // every device.
            foreach (var g in items.Values.Where(i => !i.Deleted && !own.Contains(i.Id)).OrderBy(i => i.Id, StringComparer.Ordinal))
                bySite.TryAdd(SyncDomains.DedupeKey(g), g);

            int marked = 0;
            foreach (var mineId in own.OrderBy(x => x, StringComparer.Ordinal))
            {
                if (!items.TryGetValue(mineId, out var mine))
                    continue;
                // An own row that is already deleted, or that has no group row with its key, is
                // released and sent as a new login.
                if (mine.Deleted || !bySite.TryGetValue(SyncDomains.DedupeKey(mine), out var genuine))
                {
                    // Nothing left holds this login: send it like any new one.
                    dirty.Add(mineId);
                    continue;
                }

                // Looked up again in the working copy, because an earlier own row with the same
                // key may already have replaced it in items.
                genuine = items[genuine.Id];
                // Domains and packages from both copies are joined, without duplicates and capped
                // at 50 each, with the group copy's entries first.
                var domains = genuine.Domains.Concat(mine.Domains).Distinct().Take(50).ToList();
                var packages = genuine.Packages.Concat(mine.Packages).Distinct().Take(50).ToList();

                // The genuine copy survives. Same password: merge only. Different
                // password: the newer edit decides, as in the in-pass merge, so a
                // recent change of this device's is not thrown away for one it did
                // not know about.
                VaultItem next;
                if (mine.Password == genuine.Password)
                {
                    next = domains.SequenceEqual(genuine.Domains) && packages.SequenceEqual(genuine.Packages)
                        ? genuine
                        : SyncMerge.LocalEdit(genuine, genuine with { Domains = domains, Packages = packages }, s.DeviceId, s.Clock);
                }
                else if (mine.Updated > genuine.Updated)
                {
                    next = SyncMerge.LocalEdit(genuine, mine with { Id = genuine.Id, Created = genuine.Created, Domains = domains, Packages = packages }, s.DeviceId, s.Clock);
                }
                else
                {
                    // The older of the two passwords goes into the history of the row that
                    // survives, so it is not lost. The history is kept newest first and capped at
                    // 5.
                    var history = new List<PasswordHistoryEntry> { new(mine.Password, mine.Updated) }
                        .Concat(genuine.History.Where(h => h.Password != mine.Password))
                        .OrderByDescending(h => h.Updated)
                        .Take(5)
                        .ToList();
                    next = SyncMerge.LocalEdit(genuine with { History = history }, genuine with { Domains = domains, Packages = packages }, s.DeviceId, s.Clock);
                }

                // The group row is re-sent only when something in it changed; an identical
                // duplicate only adds the tombstone.
                if (!ReferenceEquals(next, genuine))
                {
                    items[genuine.Id] = next;
                    dirty.Add(genuine.Id);
                }

                // This device's own row is retired as a tombstone.
                items[mineId] = SyncMerge.LocalDelete(mine, s.DeviceId, s.Clock);
                dirty.Add(mineId);
                marked++;
            }

            s.ApplySync(items, dirty, s.LastSyncAt);
            return marked;
        });

        lock (_gate)
        {
            _s.JoinPending = false;
            _s.JoinOwn = new HashSet<string>(StringComparer.Ordinal);
            Save();
        }

        _log($"sync: joined group caught up; {merged} duplicate login(s) merged, own items released");
    }

    /// <summary>Writes the dirty rows as sync records. Deletes' rows already hold the tombstone.</summary>
    private async Task<int> SendOutboxAsync(SyncDeviceKey me, SyncKeys keys, string groupId, CancellationToken ct)
    {
        HashSet<string>? held = null;
        lock (_gate)
            if (_s.JoinPending)
                held = new HashSet<string>(_s.JoinOwn, StringComparer.Ordinal);

        // While a join is pending, this device's own earlier logins stay dirty but are not sent;
        // FinishJoin either merges them into the group's copy or releases them.
        var items = _o.Vault.Access(s => s.Dirty
            .Where(id => s.Items.ContainsKey(id) && held?.Contains(id) != true)
            .Select(id => s.Items[id])
            .ToList());

        var outgoing = new List<Outgoing>();
        foreach (var item in items)
        {
            // Records are keyed on the relay by an id derived under the group keys, not by the raw
            // item id.
            var iid = SyncCrypto.ItemId(keys, "login", item.Id);
            // The row already holds the tombstone; no second delete is sent.
            byte[] rec = SyncCodec.Encode(item);
            try
            {
                outgoing.Add(new Outgoing(iid, SyncCrypto.Seal(keys, groupId, iid, rec), item.Id, item.Updated, item.Dev));
            }
            finally
            {
                // The plaintext record is wiped once it has been sealed, including when sealing
                // throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(rec);
            }
        }

        // This device's own record rides along at the end when there is
        // something new to say or one is due.
        var device = DeviceRecordIfDue(keys, groupId);
        if (device != null)
            outgoing.Add(device.Value.Item1);

        if (outgoing.Count == 0)
            return 0;

        // Chunked by both the record count the relay accepts and the size of
        // one request body.
        foreach (var chunk in Chunks(outgoing))
        {
            await SendAsync(me, chunk.Select(x => (x.Iid, x.Blob)), null, ct).ConfigureAwait(false);
            // Only what is still in the vault with the same update time and
            // device is settled. The vault can have changed between reading the
            // outbox and here, and that edit has to survive for the next pass.
            var done = chunk.Where(x => x.ItemId != null)
                .ToDictionary(x => x.ItemId!, StringComparer.Ordinal);
            if (done.Count > 0)
            {
                _o.Vault.Access(s =>
                {
                    // A row stays dirty if it is not in this chunk, is gone from the vault, or was
                    // edited after it was read: the stored Updated or Dev no longer matches what
                    // was sent.
                    var kept = s.Dirty.Where(id =>
                        !done.TryGetValue(id, out var d)
                        || !s.Items.TryGetValue(id, out var now)
                        || now.Updated != d.Updated || now.Dev != d.Dev).ToList();
                    if (kept.Count != s.Dirty.Count)
                        s.ApplySync(s.Items, kept, s.LastSyncAt);
                    return 0;
                });
            }

            // The device record is marked as sent only after the chunk carrying it has been
            // accepted; a failed send leaves it due again.
            if (device != null && chunk.Contains(device.Value.Item1))
            {
                lock (_gate)
                {
                    // This device's own record on the relay is now what was
                    // just sent.
                    _s.MyRecordAt = device.Value.Item2.Updated;
                    _s.MyRecordName = device.Value.Item2.Name;
                    _s.MyRecordPremium = device.Value.Item2.Premium;
                    Save();
                }
            }
        }

        return outgoing.Count;
    }

    /// <summary>
    /// This device's own entry in the group, if it is due to say something again:
    /// first time, changed (name, server premium as the user turned it), or the
    /// throttle's period has elapsed so that a record last updated long ago keeps
    /// the device in lists and counts without anyone taking a new action.
    /// </summary>
    private (Outgoing, SyncDeviceInfo)? DeviceRecordIfDue(SyncKeys keys, string groupId, bool force = false)
    {
        // Names longer than 64 characters are cut to 64 before sending and before being compared
        // with the last one sent, so a long name does not count as changed on every pass.
        var name = _o.DeviceName.Length > SyncDeviceInfo.MaxName ? _o.DeviceName[..SyncDeviceInfo.MaxName] : _o.DeviceName;
        var premium = _o.LocalPremium();
        string devId;
        long now;
        lock (_gate)
        {
            devId = _s.DevId;
            // With force set, a record is always built; a snapshot uses this so the requester gets
            // this device's current entry.
            if (!force && _s.MyRecordAt != 0 && _s.MyRecordName == name
                && _s.MyRecordPremium == premium && NowMs - _s.MyRecordAt <= DeviceRecordEveryMs)
                return null;
            // Always later than the last one sent, so receivers keep the newer
            // record.
            now = Math.Max(NowMs, _s.MyRecordAt + 1);
        }

        var info = new SyncDeviceInfo(devId, name, _o.Platform, premium, now);
        var iid = SyncCrypto.ItemId(keys, "device", devId);
        return (new Outgoing(iid, SyncCrypto.Seal(keys, groupId, iid, info.Encode()), null, 0, ""), info);
    }

    /// <summary>
    /// Splits outgoing records into calls the relay accepts: at most
    /// MaxSendRecs records and about MaxBodyChars characters each.
    /// </summary>
    private static IEnumerable<List<Outgoing>> Chunks(List<Outgoing> all)
    {
        var batch = new List<Outgoing>();
        long bytes = 0;
        foreach (var o in all)
        {
            // A batch closes before a record that would push it over either limit, but a record is
            // always added to an empty batch, so a single blob larger than MaxBodyChars still goes
            // out alone. The 64 allows for each record's JSON wrapping: with MaxBodyChars 900,000,
            // nine blobs of 99,900 characters fill one call (9 × 99,964 = 899,676), and a tenth
            // starts the next.
            if (batch.Count > 0 && (batch.Count >= MaxSendRecs || bytes + o.Blob.Length + 64 > MaxBodyChars))
            {
                yield return batch;
                batch = [];
                bytes = 0;
            }

            batch.Add(o);
            bytes += o.Blob.Length + 64;
        }

        if (batch.Count > 0)
            yield return batch;
    }

    private Task<JsonObject> SendAsync(SyncDeviceKey me, IEnumerable<(string Iid, string Blob)> recs, string? to, CancellationToken ct, bool? last = null)
    {
        var body = new JsonArray();
        foreach (var (iid, blob) in recs)
            body.Add(new JsonObject { ["iid"] = iid, ["blob"] = blob });

        var fields = new JsonObject { ["recs"] = body };
        if (to != null)
        {
            fields["to"] = to;
            if (last != null)
                fields["last"] = last.Value;
        }

        return _relay.CallAsync(me, "send", fields, ct);
    }

    /// <summary>
    /// Reads and reconciles the whole inbox, acking after each page so that a
    /// failure part way through still advances what is safe to advance. Returns
    /// the counts of changes applied, the ids of devices that asked for a
    /// snapshot, and whether the relay reported the inbox running out.
    /// </summary>
    private async Task<(RecvCounts Counts, List<string> Resync, bool Expired)> ReceiveAllAsync(SyncDeviceKey me, SyncKeys keys, string groupId, CancellationToken ct)
    {
        var c = new RecvCounts();
        // Devices that asked for a snapshot, as the relay reports them on the
        // last page read.
        var resync = new List<string>();
        bool expired = false;
        bool more = true;
        long after = 0;
        // At most 100 pages per receive, so a relay that keeps saying "more" cannot hold a pass
        // forever; what is left is read on the next pass.
        for (int page = 0; more && page < 100; page++)
        {
            var resp = await _relay.CallAsync(me, "recv", new JsonObject
            {
                ["after"] = after,
                ["max"] = Math.Clamp(_o.RecvPage, 1, 200),
            }, ct).ConfigureAwait(false);

            more = SyncRelay.Bool(resp, "more");
            expired |= SyncRelay.Bool(resp, "expired");
            // Replaced on every page rather than added to, so only the last page's list counts.
            // Anything that is not a 22-character string, and this device's own id, is dropped so
            // no snapshot goes to itself.
            resync = (resp["resync"] as JsonArray)?.Select(n => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null)
                .Where(s => s is { Length: 22 } && s != me.DevId).Select(s => s!).ToList() ?? [];
            var recs = resp["recs"] as JsonArray;
            JsonObject[] rows = recs == null ? [] : recs.OfType<JsonObject>().ToArray();
            // An empty page ends the loop even when "more" is set, and nothing is acked for it.
            if (rows.Length == 0)
                break;

            var remote = new List<VaultItem>();
            var upTo = after;
            bool peersChanged = false;
            foreach (var row in rows)
            {
                // upTo only moves forward. A page whose ids are all at or below "after" acks the
                // same point again.
                upTo = Math.Max(upTo, SyncRelay.Long(row, "id"));
                c.Received++;
                var iid = SyncRelay.Str(row, "iid") ?? "";
                var blob = SyncRelay.Str(row, "blob") ?? "";
                var from = SyncRelay.Str(row, "from") ?? "";

                byte[]? open = null;
                try
                {
                    // The epoch is checked before opening, so a record under another epoch's keys
                    // is counted as skipped instead of failing to open.
                    if (SyncCrypto.BlobEpoch(blob) != keys.Epoch)
                    {
                        // Sealed under another epoch's keys.
                        c.Skipped++;
                        continue;
                    }

                    open = SyncCrypto.Open(keys, groupId, iid, blob);
                    var rec = SyncCodec.Decode(open);

                    if (rec.Kind == SyncRecordKind.Login && rec.Item != null)
                    {
                        // A login sealed under an id that is not its own is not
                        // applied.
                        if (SyncCrypto.ItemId(keys, "login", rec.Item.Id) != iid)
                        {
                            c.Skipped++;
                            continue;
                        }

                        remote.Add(rec.Item);
                        continue;
                    }

                    if (rec.Kind == SyncRecordKind.Unknown && rec.KindName == "device")
                    {
                        var info = SyncDeviceInfo.Decode(open);
                        if (info != null
                            && SyncCrypto.ItemId(keys, "device", info.DevId) == iid)
                        {
                            lock (_gate)
                            {
                                // Only another member's record ends a pending
                                // join; this device's own is ignored.
                                if (info.DevId != me.DevId)
                                    c.PeerRecord = true;
                                // Among records for the same device, only one at least as new as
                                // the stored one replaces it, so an older copy arriving late, for
                                // instance in a snapshot, does not undo a newer one. Equal
                                // timestamps still replace.
                                if (info.DevId != me.DevId
                                    && (!_s.Peers.TryGetValue(info.DevId, out var known) || known.Item1.Updated <= info.Updated))
                                {
                                    _s.Peers[info.DevId] = (info, iid, blob);
                                    peersChanged = true;
                                }
                            }
                            continue;
                        }
                    }

                    // Kind not understood by this version, or a device record
                    // under an id that does not match: keep the copy so a newer
                    // client can decode it, and a snapshot sent from here
                    // carries it along.
                    lock (_gate)
                    {
                        _s.Opaque[iid] = blob;
                        peersChanged = true;
                    }
                    continue;
                }
                catch (SyncFormatException ex)
                {
                    c.Skipped++;
                    _log("sync: skipped a record from " + (from.Length > 4 ? from[..4] : from) + "… (" + ex.Message + ")");
                    continue;
                }
                finally
                {
                    if (open != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(open);
                }
            }

            // Logins from a whole page are merged in one vault access, before the page is acked,
            // so an ack never covers records that were not applied.
            if (remote.Count > 0)
            {
                _o.Vault.Access(s =>
                {
                    var m = SyncMerge.Merge(s.Items, remote, s.DeviceId, s.Clock);
                    var dirty = new HashSet<string>(s.Dirty, StringComparer.Ordinal);
                    // Rows the merge wants sent back (merge results, conflict copies) are added to
                    // the outbox, and the round loop in PassAsync sends them in this same pass.
                    dirty.UnionWith(m.ToPush);
                    s.ApplySync(m.Items, dirty, s.LastSyncAt);
                    c.Added += m.Added;
                    c.Updated += m.Updated;
                    c.Deleted += m.Deleted;
                    c.Conflicts += m.Conflicts;
                    return 0;
                });
            }

            if (peersChanged)
            {
                // Straight to disk rather than waiting for whatever write comes
                // next.
                lock (_gate) Save();
            }

            // Ack per page: records past this id survive a crash before the call
            // completes, and are simply read again next time.
            await _relay.CallAsync(me, "ack", new JsonObject { ["upTo"] = upTo }, ct).ConfigureAwait(false);
            after = upTo;
        }

        return (c, resync, expired);
    }

    /// <summary>
    /// This device's copy of the group, sent to one device that asked for it:
    /// every vault item, the records kept as they arrived, the other members'
    /// device records and this device's own.
    /// </summary>
    private async Task SendSnapshotAsync(SyncDeviceKey me, SyncKeys keys, string groupId, string target, CancellationToken ct)
    {
        var items = _o.Vault.Access(s => s.Items.Values.ToList());
        // Vault items are sealed afresh; opaque and peer records are re-sent as
        // they arrived.
        var outgoing = new List<Outgoing>();
        foreach (var item in items)
        {
            var iid = SyncCrypto.ItemId(keys, "login", item.Id);
            byte[] rec = SyncCodec.Encode(item);
            try
            {
                outgoing.Add(new Outgoing(iid, SyncCrypto.Seal(keys, groupId, iid, rec), null, 0, ""));
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(rec);
            }
        }
        lock (_gate)
        {
            foreach (var (iid, blob) in _s.Opaque)
                outgoing.Add(new Outgoing(iid, blob, null, 0, ""));
            // The requester's own device record is not sent back to it.
            foreach (var (_, iid, blob) in _s.Peers.Values.Where(p => p.Item1.DevId != target))
                outgoing.Add(new Outgoing(iid, blob, null, 0, ""));
        }

        // This device's own record always goes, current as of now, since it may
        // have gone out long before the requester asked for one.
        var device = DeviceRecordIfDue(keys, groupId, force: true)!.Value;
        outgoing.Add(device.Item1);

        var chunks = Chunks(outgoing).ToList();
        for (int i = 0; i < chunks.Count; i++)
        {
            // The last call of the snapshot says so.
            await SendAsync(me, chunks[i].Select(x => (x.Iid, x.Blob)), target, ct, last: i == chunks.Count - 1).ConfigureAwait(false);
        }

        _log($"sync: snapshot of {outgoing.Count} records in {chunks.Count} call(s) sent to {target[..4]}…");
    }

    // ------------------------------------------------------------ devices

    /// <summary>
    /// The group's member devices, as the relay reports them. Refreshed to disk,
    /// so the list is there when the app opens again offline.
    /// </summary>
    public async Task<IReadOnlyList<SyncPeer>> RefreshDevicesAsync(CancellationToken ct)
    {
        if (!IsPaired)
            return [];

        try
        {
            var resp = await _relay.CallAsync(Key(), "devices", null, ct).ConfigureAwait(false);
            var list = (resp["devices"] as JsonArray)?.OfType<JsonObject>()
                .Select(d => new SyncPeer(SyncRelay.Str(d, "devId") ?? "", "", SyncRelay.Str(d, "platform") ?? "",
                    false, 0, SyncRelay.Long(d, "joined"), SyncRelay.Long(d, "seen"), SyncRelay.Bool(d, "self")))
                .ToList() ?? [];

            lock (_gate)
            {
                _s.Devices = list;
                // Records left behind by devices that are no longer in the group,
                // so they stop counting.
                foreach (var stale in _s.Peers.Keys.Where(k => list.All(d => d.DevId != k)).ToList())
                    _s.Peers.Remove(stale);
                Save();
            }
        }
        catch (SyncRelayException ex) when (ex.DeviceGone)
        {
            lock (_gate)
            {
                _s.ForgetIdentity();
                _s.Notice = "removed";
                Save();
            }
        }

        Raise();
        return Devices;
    }

    /// <summary>Removes a device from the group. Pass this device's own id to leave.</summary>
    public async Task RemoveDeviceAsync(string target, CancellationToken ct)
    {
        // Waits for any running pass, so a removal does not run alongside a pass's relay calls.
        await _pass.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _relay.CallAsync(Key(), "device_remove", new JsonObject { ["target"] = target }, ct).ConfigureAwait(false);
        }
        finally
        {
            _pass.Release();
        }

        lock (_gate)
        {
            // Leaving drops the whole identity here; removing another device only drops what this
            // device knows of it.
            if (target == _s.DevId)
                _s.ForgetIdentity();
            else
            {
                _s.Peers.Remove(target);
                _s.Devices = _s.Devices.Where(d => d.DevId != target).ToList();
            }
            Save();
        }

        Raise();
    }

    /// <summary>
    /// Deletes the group on the relay and forgets it here. Without an identity
    /// there is nothing on the relay to delete.
    /// </summary>
    public async Task DeleteAllAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            // With no identity, only local state is cleared and nothing is sent to the relay.
            if (!_s.HasIdentity)
            {
                _s.ForgetIdentity();
                Save();
                return;
            }
        }

        await _pass.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _relay.CallAsync(Key(), "group_delete", null, ct).ConfigureAwait(false);
        }
        catch (SyncRelayException ex) when (ex.DeviceGone)
        {
        }
        finally
        {
            _pass.Release();
        }

        lock (_gate)
        {
            _s.ForgetIdentity();
            _s.Notice = "";
            Save();
        }

        Raise();
    }

    // ------------------------------------------------------------- pairing

    /// <summary>
    /// This device starts pairing. The relay only passes the pairing messages
    /// between the two devices.
    /// </summary>
    public async Task<SyncJoin> BeginPairingAsync(CancellationToken ct)
    {
        var me = await EnsureRegisteredAsync(ct).ConfigureAwait(false);
        var join = new SyncJoin(this, initiator: true, SyncJoinCrypto.NewPairingSecret(), me);
        await join.PostFirstAsync(ct).ConfigureAwait(false);
        return join;
    }

    /// <summary>
    /// A second of this user's devices joins with the code shown by the one that
    /// started pairing. Returns null for a code that does not parse.
    /// </summary>
    public async Task<SyncJoin?> JoinWithCodeAsync(string input, CancellationToken ct)
    {
        var secret = SyncPairing.Parse(input, out var peerName);
        if (secret == null)
            return null;

        var me = await EnsureRegisteredAsync(ct).ConfigureAwait(false);
        var join = new SyncJoin(this, initiator: false, secret, me) { PeerName = peerName };
        await join.AnswerAsync(ct).ConfigureAwait(false);
        return join;
    }

    internal SyncOptionsView Options => new(_o.DeviceName, _o.Platform, _o.MailboxPoll);

    /// <summary>Whether this device is in a group, and how many live items its vault holds (0 when closed).</summary>
    internal (bool Paired, int LiveCount) GroupFacts()
    {
        int live = 0;
        try
        {
            // A closed vault counts as zero live items rather than failing.
            live = _o.Vault.Access(s => s.LiveCount);
        }
        catch (VaultException)
        {
        }

        return (IsPaired, live);
    }

    // ------------------------------------------ device-to-device join grant

    /// <summary>
    /// The group grant this device would hand to a Belrivel device (via the pairing
    /// join link): its group, group key and current epoch, plus a token the relay
    /// uses to check a join request. If this device has no group yet, a group is
    /// created for it here.
    /// </summary>
    internal async Task<byte[]> MakeGrantAsync(SyncDeviceKey me, CancellationToken ct)
    {
        if (!IsPaired)
        {
            var created = await _relay.CallAsync(me, "group_create", null, ct).ConfigureAwait(false);
            var gid = SyncRelay.Str(created, "groupId") ?? throw new SyncRelayException("bad_response");
            lock (_gate)
            {
                // Any previous group state is cleared before the new group's id, a fresh group key
                // and epoch 1 are set.
                _s.ForgetGroup();
                _s.GroupId = gid;
                _s.Vsk = SyncKeys.NewGroupKey();
                _s.Epoch = 1;
                _s.Notice = "";
                Save();
            }

            // A locked vault leaves the id empty; the first pass records it.
            string dev = "";
            try
            {
                dev = _o.Vault.Access(s => s.DeviceId);
            }
            catch (VaultException ex) when (IsVaultClosed(ex.Reason))
            {
            }

            lock (_gate)
            {
                _s.VaultDev = dev;
                Save();
            }
            _log("sync: group created");
        }

        var inv = await _relay.CallAsync(me, "invite_create", null, ct).ConfigureAwait(false);
        var token = SyncRelay.Str(inv, "token") ?? throw new SyncRelayException("bad_response");

        lock (_gate)
        {
            var grant = new JsonObject
            {
                ["groupId"] = _s.GroupId,
                ["vsk"] = LinkCrypto.B64u(_s.Vsk),
                ["epoch"] = _s.Epoch,
                ["inviteToken"] = token,
            };
            return System.Text.Encoding.UTF8.GetBytes(grant.ToJsonString());
        }
    }

    /// <summary>
    /// Joins a group from a grant delivered over a pairing link (see <see cref="SyncJoin"/>)
    /// and asks for a snapshot. Throws on a bad grant or a rejected join request (SyncRelayException).
    /// </summary>
    internal async Task JoinGroupAsync(SyncDeviceKey me, byte[] grant, CancellationToken ct)
    {
        JsonObject g;
        try
        {
            g = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(grant)) as JsonObject
                ?? throw new SyncFormatException("malformed");
        }
        catch (System.Text.Json.JsonException)
        {
            throw new SyncFormatException("malformed");
        }
        finally
        {
            // The grant holds the group key, so its bytes are wiped once parsed, whether parsing
            // succeeds or not.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(grant);
        }

        var gid = SyncRelay.Str(g, "groupId") ?? "";
        var inviteToken = SyncRelay.Str(g, "inviteToken") ?? "";
        int epoch = (int)SyncRelay.Long(g, "epoch");
        byte[] vsk;
        try
        {
            vsk = LinkCrypto.B64uDecode(SyncRelay.Str(g, "vsk") ?? "");
        }
        catch (FormatException)
        {
            throw new SyncFormatException("malformed");
        }

        // Checked before the relay is called, so a malformed grant never reaches group_join. Ids
        // and the token are 22 characters and the key is 32 bytes.
        if (gid.Length != 22 || inviteToken.Length != 22 || epoch < 1 || vsk.Length != 32)
            throw new SyncFormatException("malformed");

        await _relay.CallAsync(me, "group_join", new JsonObject { ["groupId"] = gid, ["token"] = inviteToken }, ct).ConfigureAwait(false);

        // This device may already hold logins from before joining. Those are
        // held back until the group's snapshot has been merged, so that two
        // copies of the same site are compared.
        string devId = "";
        List<string>? own = null;
        try
        {
            (devId, own) = _o.Vault.Access(s => (s.DeviceId, s.Items.Keys.ToList()));
        }
        catch (VaultException ex) when (IsVaultClosed(ex.Reason))
        {
            // Unknown until the vault unlocks: flagged so the join begins then.
        }

        lock (_gate)
        {
            _s.ForgetGroup();
            _s.GroupId = gid;
            _s.Vsk = vsk;
            _s.Epoch = epoch;
            _s.Notice = "";
            _s.VaultDev = devId;
            // A locked vault has no view of its items yet; the join then waits
            // for the unlock.
            _s.JoinDeferred = own == null;
            _s.JoinPending = own != null && own.Count > 0;
            _s.JoinAt = NowMs;
            _s.JoinOwn = own == null ? [] : new HashSet<string>(own, StringComparer.Ordinal);
            Save();
        }

        // Request the snapshot; the passes merge it in (see StartDeferredJoin
        // and FinishJoin).
        await _relay.CallAsync(me, "snapshot_request", null, ct).ConfigureAwait(false);
        _log("sync: joined a group, snapshot requested");
        Raise();
    }

    /// <summary>One POST to a pairing join link's account room.</summary>
    internal Task<JsonObject> MailboxPostAsync(string jid, string body, CancellationToken ct)
    {
        // Unsigned: these go to the relay's public account rooms, which need no device key.
        return _relay.OpenAsync(new JsonObject { ["action"] = "mbox_post", ["jid"] = jid, ["body"] = body }, ct);
    }

    /// <summary>Polls a pairing join link's account room for bodies from sequence `after`.</summary>
    internal Task<JsonObject> MailboxPollAsync(string jid, long after, CancellationToken ct)
    {
        return _relay.OpenAsync(new JsonObject { ["action"] = "mbox_poll", ["jid"] = jid, ["after"] = after }, ct);
    }

    /// <summary>
    /// A signed relay call on behalf of the pairing, for a paired device only.
    /// </summary>
    internal Task<JsonObject> SignedCallAsync(string action, JsonObject? fields, CancellationToken ct)
    {
        if (!IsPaired)
            throw new SyncRelayException("not_paired");
        return _relay.CallAsync(Key(), action, fields, ct);
    }

    // For the pairing: a copy of the group key, the clock and the log.
    internal byte[]? VskCopy()
    {
        // Null when not paired, so no key from a forgotten group is handed out.
        lock (_gate)
            return _s.IsPaired ? _s.Vsk.ToArray() : null;
    }

    internal Func<long> Clock => _now;
    internal Action<string> LogSink => _log;
    internal void RaiseChanged() => Raise();

    private sealed record Outgoing(string Iid, string Blob, string? ItemId, long Updated, string Dev);

    /// <summary>Incoming counts of one receive.</summary>
    private sealed class RecvCounts
    {
        public int Received, Added, Updated, Deleted, Conflicts, Skipped;
        public bool PeerRecord;
    }

    internal sealed record SyncOptionsView(string DeviceName, string Platform, TimeSpan MailboxPoll);
}
