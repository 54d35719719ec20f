using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Belrivel.Core;

/// <summary>
/// Belrivel PC Premium: a points balance that funds the live guards.
///
/// <b>Protection you start yourself is never taken away.</b> When the points run out, the live
/// guards stop watching, and scans, checks and fixes keep working.
///
/// <list type="bullet">
///  <item>A new install joins with <see cref="JoinBonus"/> points.</item>
///  <item><see cref="DayCost"/> points a day, charged once per local day while a live guard is on.</item>
///  <item>The wallet id is derived from this PC's MachineGuid and the user's SID,
///        see <see cref="DeriveWallet"/>.</item>
/// </list>
///
/// The balance is kept locally and reconciled with the points ledger on each sync.
/// </summary>
public static class Premium
{
    public const string App = "aegixpc";

    public const int JoinBonus   = 300;
    public const int DayCost     = 10;
    public const int ReferralPoints = 100;
    public const int SharePoints = 10;
    /// <summary>What the month that <see cref="Price"/> buys comes to in points.</summary>
    public const int MonthPoints = 30 * DayCost;
    public const int SenderLifetimeMax = 50;
    public const int NagDays = 5;

    public const string Price = "₹49";
    public const string PageId = "premium";
    public const string DownloadUrl = "https://torrimex.com/projects/belrivel/windows/";
    public const string PointsUrl = "https://torrimex.com/points";

    static readonly object BalanceLock = new();
    static readonly SemaphoreSlim NetGate = new(1, 1);
    static int _started;

    // ── state ──────────────────────────────────────────────────────────────────
    const string KWallet = "pc.wallet";
    const string KFirstSeen = "pc.first_seen";       // UTC, drives the join grace
    const string KJoinedAt = "pc.joined_at";         // set on join
    const string KBalance = "pc.balance";            // points
    const string KCredits = "pc.credits";            // lifetime credited, for new-vs-rejoin copy
    const string KPaidDay = "pc.paid_day";           // yyyy-MM-dd local day the daily cost was charged
    const string KSyncedAt = "pc.synced_at";         // last successful sync, UTC

    // Invite codes.
    const string KCode = "pc.ref_code";              // AEGIXPC-XXXXXXXX, 8 hex
    const string KCodePending = "pc.ref_code_pending"; // minted, not yet handed to the worker
    const string KSenderSynced = "pc.ref_sender_synced"; // confirmed friends already paid for
    const string KConfirmed = "pc.ref_confirmed";    // last friend count the worker answered
    const string KRedeemed = "pc.ref_redeemed";      // "this PC has used a code", local
    const string KShareDay = "pc.share_day";         // local day already paid for a share
    const string KWarnedLow = "pc.warned_low";
    const string KWarnedOut = "pc.warned_out";

    public static event System.EventHandler? Changed;

    /// <summary>True while the payment guard is switched on. While it is off every device is
    /// active and nothing is charged.</summary>
    public static readonly bool Enforce = false;

    /// <summary>A PC that has not joined yet stays active this long after it was first seen.</summary>
    static readonly System.TimeSpan JoinGrace = System.TimeSpan.FromDays(7);
    static readonly System.TimeSpan SyncEvery = System.TimeSpan.FromHours(3);
    static readonly System.TimeSpan TickEvery = System.TimeSpan.FromMinutes(15);
    static System.Nullable<bool> _lastActive;

    // The live guards the balance pays for, by name.
    static readonly List<(string name, System.Func<bool> isOn)> Guards = new();

    /// <summary>Registers a live guard that is funded by points.</summary>
    public static void RegisterLiveGuard(string name, System.Func<bool> isOn) { lock (Guards) Guards.Add((name, isOn)); }

    /// <summary>The guards the balance is actually paying for right now: registered, and
    /// switched on.</summary>
    public static IReadOnlyList<string> GuardsOn()
    {
        List<(string name, System.Func<bool> isOn)> snap;
        // The list is copied so guard callbacks run outside the lock and may register guards
        // themselves.
        lock (Guards) snap = Guards.ToList();
        var foo = new List<string>();
        foreach (var g in snap)
        {
            // A guard whose callback throws is left out, as if it were off.
            try { if (g.isOn()) foo.Add(g.name); }
            catch (System.Exception e) { Log.Write(PageId, "guard " + g.name + ": " + e.Message); }
        }
        return foo;
    }

    public static string Wallet
    {
        get
        {
            var w = Settings.Get(KWallet, "");
            // A stored id is kept only if it is 32 hex characters. Anything else is derived again
            // and overwritten.
            if (w is { Length: 32 } && w.All(System.Uri.IsHexDigit)) return w;
            w = DeriveWallet();
            Settings.Set(KWallet, w);
            return w;
        }
    }

    public static bool IsJoined => !string.IsNullOrEmpty(Settings.Get(KJoinedAt, ""));
    public static int Balance => Settings.Get(KBalance, 0);
    public static int Credits => Settings.Get(KCredits, 0);

    /// <summary>True when today's points have been charged.</summary>
    public static bool PaidToday => Settings.Get(KPaidDay, "") == Today;
    /// <summary>Whole days the current balance keeps the guards on, counting today as one more
    /// day once it has been paid. Display only; never grants.</summary>
    public static int DaysLeft => System.Math.Max(0, Balance) / DayCost + (PaidToday ? 1 : 0);

    /// <summary>Whether the live guards may run: always while the payment guard is off, during
    /// the join grace before joining, and afterwards while points remain or today is paid.</summary>
    public static bool IsActive
    {
        get
        {
            if (!Enforce) return true;
            if (!IsJoined)
            {
                var firstSeen = Settings.Get(KFirstSeen, System.DateTime.MinValue);
                // A PC with no first-seen time counts as within the grace.
                return firstSeen == System.DateTime.MinValue || System.DateTime.UtcNow - firstSeen < JoinGrace;
            }
            // Once today's points are charged, the guards stay on until the local day ends, even
            // at a zero balance.
            return Balance > 0 || PaidToday;
        }
    }

    public static bool NeverPaid => Credits <= 0;

    public static bool ShowLowNotice => Enforce && IsJoined && IsActive && DaysLeft <= NagDays;

    public static bool IsPaused => Enforce && IsJoined && !IsActive;

    /// <summary>The last successful sync in local time, or null when there has been none.</summary>
    public static System.DateTime? LastSynced
    {
        get
        {
            var at = Settings.Get(KSyncedAt, System.DateTime.MinValue);
            return at == System.DateTime.MinValue ? null : at.ToLocalTime();
        }
    }

    /// <summary>Where points are bought for this wallet.</summary>
    public static string BuyUrl => "https://torrimex.com/projects/belrivel/windows/buy?w=" + Wallet;

    /// <summary>The install page link that carries this PC's invite code.</summary>
    public static string InviteUrl
        => "https://torrimex.com/projects/belrivel/windows/?ref=" + System.Uri.EscapeDataString(MyCode);

    /// <summary>
    /// Local calendar day. The charge and the share both roll over at local midnight and move with
    /// a time zone change.
    /// </summary>
    static string Today => System.DateTime.Now.ToString("yyyy-MM-dd"); // local day

    /// <summary>
    /// Starts the background tick once: records when this PC was first seen, then joins,
    /// syncs and charges every <see cref="TickEvery"/>.
    /// </summary>
    public static void Start(System.Threading.CancellationToken ct)
    {
        // Only the first caller starts the loop. Later calls return at once.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        // The first-seen time is written once and never moved. That keeps the join grace from
        // restarting.
        if (Settings.Get(KFirstSeen, System.DateTime.MinValue) == System.DateTime.MinValue)
            Settings.Set(KFirstSeen, System.DateTime.UtcNow);
        // Baseline taken before the loop, so the first tick raises Changed only on a real flip.
        _lastActive = IsActive;

        Task.Run(async () =>
        {
            // A short pause before the first tick. Cancelling during it ends the loop without a
            // tick.
            try { await Task.Delay(System.TimeSpan.FromSeconds(5), ct); }
            catch (System.OperationCanceledException) { return; }
            while (!ct.IsCancellationRequested)
            {
                try { await TickAsync(ct, false); }
                catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (System.Exception e) { Log.Error(PageId, e); }
                try { await Task.Delay(TickEvery, ct); } catch (System.OperationCanceledException) { break; }
            }
        }, System.Threading.CancellationToken.None);
    }

    public static Task RefreshAsync(System.Threading.CancellationToken ct, bool force = false) => TickAsync(ct, force);

    static async Task TickAsync(System.Threading.CancellationToken ct, bool forceSync)
    {
        // A join is attempted on every tick until one succeeds.
        await EnsureJoinedAsync(ct).ConfigureAwait(false);
        if (IsJoined)
        {
            // A PC that has never synced has MinValue here, so a sync is always due.
            var due = forceSync || System.DateTime.UtcNow - Settings.Get(KSyncedAt, System.DateTime.MinValue) > SyncEvery;
            // Registration comes first, because SyncSenderAsync skips while the code is pending.
            await RegisterCodeIfPendingAsync(ct).ConfigureAwait(false);
            if (due)
            {
                await SyncSenderAsync(ct).ConfigureAwait(false);
                await SyncAsync(ct).ConfigureAwait(false);
            }
            // A day charged locally is reported to the ledger at once.
            if (ChargeToday()) await SyncAsync(ct).ConfigureAwait(false);
        }
        CheckNotices();
        RaiseIfFlipped();
    }

    static async Task<JsonObject?> CallAsync(object body, System.Threading.CancellationToken ct)
    {
        try { return await BelrivelHttp.PostJsonAsync("/assets/points/ledger", body, ct).ConfigureAwait(false); }
        catch (System.Exception e) when (!(e is System.OperationCanceledException && ct.IsCancellationRequested))
        { Log.Write(PageId, "ledger unreachable: " + e.GetType().Name); return null; }
    }

    /// <summary>
    /// "ok" must be a JSON true. A missing answer or a missing field is a failure.
    /// </summary>
    static bool Ok(JsonObject? r) => r != null && r["ok"]?.GetValue<bool>() == true;
    /// <summary>
    /// A missing or non-integer field yields the fallback instead of throwing.
    /// </summary>
    static int Int(JsonObject? r, string k, int fallback = 0)
    { try { return (r?[k] as JsonValue)?.GetValue<int>() ?? fallback; } catch { return fallback; } }
    static string? Str(JsonObject? r, string k) { try { return (r?[k] as JsonValue)?.GetValue<string>(); } catch { return null; } }

    // ── join + sync ────────────────────────────────────────────────────────────

    public static async Task<bool> EnsureJoinedAsync(System.Threading.CancellationToken ct)
    {
        if (IsJoined) return true;
        await NetGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate. Two callers that both saw "not joined" would
            // otherwise both send a join.
            if (IsJoined) return true;
            // The wallet id doubles as the device id, so a rejoin from the same PC and user
            // reaches the same ledger entry.
            var r = await CallAsync(new { action = "join", app = App, device_id = Wallet, bonus = JoinBonus }, ct).ConfigureAwait(false);
            if (!Ok(r)) { Log.Write(PageId, "join failed: " + (Str(r, "error") ?? "no answer")); return false; }
            // A missing "first" counts as a rejoin, so the ledger's balance is adopted instead of
            // the bonus.
            var first = r!["first"]?.GetValue<bool>() ?? false;
            lock (BalanceLock)
            {
                // A first join starts from the bonus. A rejoin restores what the ledger holds.
                Settings.Set(KBalance, first ? JoinBonus : Int(r, "balance"));
                Settings.Set(KCredits, first ? 0 : Int(r, "credited_total"));
                Settings.Set(KJoinedAt, Str(r, "joined_at") ?? System.DateTime.UtcNow.ToString("O"));
                Settings.Set(KSyncedAt, System.DateTime.UtcNow);
                // A rejoin with points already on the wallet counts today as paid.
                if (!first && Balance > 0) Settings.Set(KPaidDay, Today);
            }
            Log.Write(PageId, first ? $"joined: {JoinBonus}-point trial" : $"restored: {Balance} points");
            Analytics.Event("pc_premium_join", new Dictionary<string, object> { ["first"] = first });
        }
        finally { NetGate.Release(); }
        // The invite code is minted and marked pending outside the gate. The next tick registers
        // it.
        _ = MyCode; // mint the invite code now
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Sends the local balance and credit total to the ledger and adopts what it credited or
    /// debited, keeping any local change made while the call was out.
    /// </summary>
    public static async Task<bool> SyncAsync(System.Threading.CancellationToken ct)
    {
        if (!IsJoined) return false;
        // The gate serialises join and sync. Code registration and the friend count do not take
        // it.
        await NetGate.WaitAsync(ct).ConfigureAwait(false);
        int credited = 0;
        try
        {
            int was, creditsWas;
            // Balance and credits are snapshotted together so the delta below is measured from the
            // values actually sent.
            lock (BalanceLock) { was = Balance; creditsWas = Credits; }
            var r = await CallAsync(new { action = "sync", app = App, device_id = Wallet, balance = was, balance_credits = creditsWas }, ct).ConfigureAwait(false);
            if (!Ok(r)) { Log.Write(PageId, "sync failed: " + (Str(r, "error") ?? "no answer")); return false; }
            credited = Int(r, "credited");
            var debited = Int(r, "debited");
            lock (BalanceLock)
            {
                // With nothing credited or debited, the local balance stands as sent.
                if (credited > 0 || debited > 0)
                {
                    // Adopt the server's balance plus whatever changed locally in the meantime,
                    // so a local charge is not wiped out.
                    int delta = Balance - was;
                    // Example: the call goes out with was = 100. A local charge during the call
                    // leaves Balance at 90, so delta is -10. If the ledger answers 200, the stored
                    // balance becomes 190.
                    Settings.Set(KBalance, Int(r, "balance", was) + delta);
                }
                // Credits are replaced only when the answer carries the field. Otherwise the local
                // total stays.
                if (r!["credited_total"] != null) Settings.Set(KCredits, Int(r, "credited_total", creditsWas));
                Settings.Set(KSyncedAt, System.DateTime.UtcNow);
            }
            if (credited > 0 || debited > 0) Log.Write(PageId, $"sync adopted: credited {credited}, debited {debited}, balance {Balance}");
        }
        finally { NetGate.Release(); }

        // Notices and the charge run after the gate is released. The charge can then trigger its
        // own sync through the tick without waiting on this one.
        if (credited > 0)
        {
            Settings.Set(KWarnedOut, false);
            Notify.Show(NotifyKind.Safe, "Payment received: +" + credited + " points",
                $"Thank you. Live protection is on for {DaysLeft} more days.", PageId);
            Analytics.Event("pc_premium_credited", new Dictionary<string, object> { ["points"] = credited });
            // Pay today's cost from what was just credited, without waiting for the next tick.
            ChargeToday();
        }
        RaiseChanged();
        return true;
    }

    // The once-a-day charge, and nothing while no live guard is on, because the balance pays
    // for the guards, not for the machine.
    static bool ChargeToday()
    {
        // These cheap checks run before GuardsOn, so the guard callbacks run only when a charge is
        // possible.
        if (!Enforce || !IsJoined || PaidToday) return false;
        var on = GuardsOn();
        // With no guard on, today stays unpaid. A guard switched on later the same day is still
        // charged for that day.
        if (on.Count == 0) return false;
        lock (BalanceLock)
        {
            // Checked again under the lock because another thread may have charged today between
            // the first check and here.
            if (PaidToday || Balance <= 0) return false;
            // The stored balance never goes below zero. A balance of 5 becomes 0 and still pays
            // for the whole day.
            Settings.Set(KBalance, System.Math.Max(0, Balance - DayCost));
            Settings.Set(KPaidDay, Today);
        }
        Log.Write(PageId, $"day {Today} paid: -{DayCost} points ({string.Join(", ", on)}), {Balance} left");
        RaiseChanged();
        return true;
    }

    static void AddPoints(int points, string why)
    {
        // Zero or negative amounts change nothing.
        if (points <= 0) return;
        // A negative balance is floored at zero before the points are added.
        lock (BalanceLock) Settings.Set(KBalance, System.Math.Max(0, Balance) + points);
        // Cleared so that a later pause gets a fresh notice.
        Settings.Set(KWarnedOut, false);
        Log.Write(PageId, $"+{points} points ({why}), balance {Balance}");
        ChargeToday(); // today's cost, paid now not later
        RaiseChanged();
    }

    static void CheckNotices()
    {
        if (!Enforce || !IsJoined) return;
        // Low: five days or fewer left.
        if (IsActive && DaysLeft <= 5)
        {
            // The low notice shows once for each low spell.
            if (!Settings.Get(KWarnedLow, false))
            {
                Settings.Set(KWarnedLow, true);
                Notify.Show(NotifyKind.Info, $"Belrivel Premium: {DaysLeft} {(DaysLeft == 1 ? "day" : "days")} left",
                    $"Live protection needs {DayCost} points a day. Add a month for {Price}, or invite a friend: +{ReferralPoints} points each.", PageId);
            }
        }
        else if (DaysLeft > 5)
        {
            // Resets, so the next low spell is recognised.
            Settings.Set(KWarnedLow, false);
        }
        // The pause notice shows once until the guards are active again.
        if (!IsActive)
        {
            if (!Settings.Get(KWarnedOut, false))
            {
                Settings.Set(KWarnedOut, true);
                Notify.Show(NotifyKind.Warn,
                    NeverPaid ? "Your free month is over" : "Your Premium points have run out",
                    $"Live protection is paused. Scans, checks and fixes still work. {Price} for the next month, or invite a friend: +{ReferralPoints} points each.", PageId);
                Analytics.Event("pc_premium_paused", null);
                return;
            }
        }
        else
        {
            // Clear it the moment Premium returns, so the next slip gets a notice, the same
            // rule as low.
            Settings.Set(KWarnedOut, false);
        }
    }

    static void RaiseIfFlipped()
    {
        var now = IsActive;
        // Before Start, _lastActive is null, so the first refresh always raises Changed once.
        if (_lastActive != now)
        {
            _lastActive = now;
            Log.Write(PageId, now ? "live protection on" : "live protection paused (0 points)");
            RaiseChanged(); // page strip repaints once: on↔paused crossings only
        }
    }

    static void RaiseChanged()
    {
        // Any change re-baselines the flip check, so the next tick does not raise a second event
        // for the same state.
        _lastActive = IsActive; // a refresh re-baselines, so the next poll cannot "notice" one again
        try { Changed?.Invoke(null, System.EventArgs.Empty); } catch (System.Exception e) { Log.Error("premium.changed", e); }
    }

    // ── invite codes ───────────────────────────────────────────────────────────

    public static string MyCode
    {
        get
        {
            var c = Settings.Get(KCode, "");
            if (!string.IsNullOrEmpty(c)) return c;
            // The pending flag and zero count are written before the code. A code is therefore
            // never stored without its pending flag.
            c = MintCode();
            // Pending, and the confirmed count starts at zero, so the first registration
            // (or the duplicate answer that adopts an older one) never counts friends twice.
            Settings.Set(KCodePending, true);
            Settings.Set(KSenderSynced, 0);
            Settings.Set(KCode, c);
            return c;
        }
    }

    /// <summary>Friends whose first sync the worker has confirmed, as of the last answer.</summary>
    public static int FriendsConfirmed => Settings.Get(KConfirmed, 0);
    public static bool HasRedeemed => Settings.Get(KRedeemed, false);

    /// <summary>This PC has already shared today, so a repeat the same day pays nothing.</summary>
    public static bool SharedToday => Settings.Get(KShareDay, "") == Today;

    static string MintCode()
    {
        // 4 random bytes; the server answers code_taken on a collision and another is minted.
        return "AEGIXPC-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    }

    /// <summary>Uppercase, trimmed, 4 to 24 characters of letters, digits and dashes;
    /// anything else is not a code.</summary>
    static string? Normalise(string? code)
    {
        var c = (code ?? "").Trim().ToUpperInvariant();
        // Only ASCII letters, digits and dashes pass. Letters from other scripts that survive
        // uppercasing are rejected.
        return c is { Length: >= 4 and <= 24 } && c.All(ch => ch is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-') ? c : null;
    }

    /// <summary>Registers this machine's own code with the worker while it is pending. If this
    /// wallet already has a code, the worker names it and the client adopts that one, with the
    /// friends it already counts. Nothing the worker answers here adds points; SyncSenderAsync
    /// does that, once per new friend.</summary>
    static async Task RegisterCodeIfPendingAsync(System.Threading.CancellationToken ct)
    {
        // Reading MyCode mints a code if there is none yet.
        var code = MyCode;
        if (!Settings.Get(KCodePending, false)) return;
        var r = await CallAsync(new { action = "register_code", app = App, device_id = Wallet, code }, ct).ConfigureAwait(false);
        if (Ok(r))
        {
            Settings.Set(KCodePending, false);
            Log.Write(PageId, "invite code registered");
            return;
        }
        var error = Str(r, "error");
        if (error == "device_has_code")
        {
            var owned = Normalise(Str(r, "code"));
            if (owned != null)
            {
                // Count the friends already confirmed on the adopted code, so they are not
                // paid for again.
                var cr = await CallAsync(new { action = "referral_status", app = App, owner = owned }, ct).ConfigureAwait(false);
                // If the status call fails, the code stays pending and the whole exchange is
                // retried on the next tick.
                if (!Ok(cr)) return;
                var confirmed = System.Math.Max(0, Int(cr, "confirmed"));
                Settings.Set(KCode, owned);
                Settings.Set(KSenderSynced, confirmed);
                Settings.Set(KConfirmed, confirmed);
                Settings.Set(KCodePending, false);
                Log.Write(PageId, $"adopted this PC's existing invite code, {confirmed} friend(s) already counted");
                RaiseChanged();
                return;
            }
        }
        // After a collision a new code replaces the old one and stays pending, so the next tick
        // registers it. The friend count is still zero from the mint.
        if (error == "code_taken") Settings.Set(KCode, MintCode());
        else Log.Write(PageId, "register_code failed: " + (error ?? "no answer"));
    }

    /// <summary>Pays the referrer for everyone the worker has confirmed since the last
    /// count, up to <see cref="SenderLifetimeMax"/> friends in all.</summary>
    static async Task SyncSenderAsync(System.Threading.CancellationToken ct)
    {
        // A code that never reached the worker has no confirmation to pay against.
        if (Settings.Get(KCodePending, false)) return;
        var code = MyCode;
        var r = await CallAsync(new { action = "referral_status", app = App, owner = code }, ct).ConfigureAwait(false);
        if (!Ok(r)) return;
        // A negative or missing count is taken as zero.
        var confirmed = System.Math.Max(0, Int(r, "confirmed"));
        Settings.Set(KConfirmed, confirmed);
        var synced = Settings.Get(KSenderSynced, 0);
        // A lower count than before never lowers the stored count, so friends already paid are not
        // paid again when the count climbs back.
        if (confirmed <= synced) return;
        // Only friends up to the lifetime cap are paid. Example: synced 48 and confirmed 53 give
        // min(53,50) - min(48,50) = 2 friends. With synced 55 and confirmed 60, both sides are 50
        // and nothing is owed.
        var fresh = System.Math.Min(confirmed, SenderLifetimeMax) - System.Math.Min(synced, SenderLifetimeMax);
        // The uncapped count is stored. Friends above the cap are never paid on a later pass.
        Settings.Set(KSenderSynced, confirmed);
        if (fresh <= 0) return; // only friends above the cap: nothing is owed for them
        AddPoints(fresh * ReferralPoints, $"{fresh} friend(s) joined with your code");
        Notify.Show(NotifyKind.Safe,
            fresh == 1 ? "A friend joined with your code" : $"{fresh} friends joined with your code",
            $"+{fresh * ReferralPoints} points. You now have {DaysLeft} days of live protection.", PageId);
        Analytics.Event("pc_referral_sender", new Dictionary<string, object> { ["friends"] = fresh });
    }

    /// <summary>
    /// Redeems an invite code this PC was given. The worker decides whether it counts; this
    /// PC redeems one code at most, and never its own.
    /// </summary>
    public static async Task<(bool ok, string message)> RedeemAsync(string input, System.Threading.CancellationToken ct)
    {
        var code = Normalise(input);
        if (code == null) return (false, "That does not look like an invite code. It looks like AEGIXPC-1A2B3C4D.");
        if (HasRedeemed) return (false, "This PC has already used an invite code.");
        // The comparison is ordinal, which is enough here because both sides are uppercase.
        if (string.Equals(code, MyCode, System.StringComparison.Ordinal)) return (false, "That is your own code. Share it with a friend instead.");
        // The PC must be joined so the install call has a wallet the ledger knows.
        if (!await EnsureJoinedAsync(ct).ConfigureAwait(false)) return (false, "Could not reach torrimex.com. Check the internet connection and try again.");

        var r = await CallAsync(new { action = "resolve_code", code }, ct).ConfigureAwait(false);
        if (!Ok(r)) return (false, "Could not reach torrimex.com. Check the internet connection and try again.");
        // The code must be explicitly known. A missing flag counts as not found.
        if (r!["known"]?.GetValue<bool>() != true) return (false, "That code was not found. Check it with your friend.");
        var app = Str(r, "app");
        if (app != App) return (false, app == "belrivel" ? "That is an Belrivel phone code. Ask your friend for the code shown in Belrivel on their PC (Premium page)." : "That code is for a different TorriMex app.");

        var i = await CallAsync(new { action = "install", app = App, device_id = Wallet, code }, ct).ConfigureAwait(false);
        // The install call is where a code is actually redeemed.
        if (!Ok(i)) return (false, "Could not reach torrimex.com. Check the internet connection and try again.");
        if (i!["counted"]?.GetValue<bool>() == true)
        {
            // The redeemed flag is set only when the ledger counted this PC. Failed attempts can
            // be retried.
            Settings.Set(KRedeemed, true);
            AddPoints(ReferralPoints, "invite code " + code);
            Analytics.Event("pc_referral_receiver", null);
            // The sync is not awaited and cannot be cancelled by the caller. The reply does not
            // wait on it.
            _ = SyncAsync(System.Threading.CancellationToken.None);
            return (true, $"Code accepted: +{ReferralPoints} points for you, and your friend gets {ReferralPoints} too.");
        }
        var reason = Str(i, "reason");
        // The ledger already holds a redemption for this PC, so the local flag is brought in line.
        if (reason == "already_counted") Settings.Set(KRedeemed, true);
        var notice = reason switch
        {
            "already_counted" => "This PC has already used an invite code.",
            "self" => "That is your own code. Share it with a friend instead.",
            _ => "The code could not be used. Please try again later.",
        };
        return (false, notice);
    }

    /// <summary>
    /// The text to share: with the payment guard on, the invite code and its link; otherwise
    /// the download link.
    /// </summary>
    public static string ShareText()
    {
        if (Enforce)
        {
            return
                "Belrivel PC Security checks your Windows PC for scams and threats: Web Shield blocks known scam and malware sites, Scam Checker reads a suspicious message or link for you, and the security check shows what to fix.\n\n" +
                $"Install it and enter my invite code {MyCode} (Belrivel > Premium > Have an invite code?) and we both get {ReferralPoints} points:\n" +
                InviteUrl + "\n\n" +
                "What TorriMex points are (an in-app score, not money):\n" + PointsUrl;
        }
        return
            "Belrivel PC Security checks your Windows PC for scams and threats: Web Shield blocks known scam and malware sites, Scam Checker reads a suspicious message or link for you, and the security check shows what to fix. It is free - no account, no ads:\n" +
             DownloadUrl;
    }

    /// <summary>
    /// A share is worth <see cref="SharePoints"/> points, once per day. Called after the share
    /// went out.
    /// </summary>
    public static int RecordShare()
    {
        Analytics.Event("pc_share", null);
        // The share is recorded in analytics even when it earns nothing.
        if (!IsJoined || SharedToday) return 0;
        // The day is marked before the points are added, so a second call during AddPoints earns
        // nothing.
        Settings.Set(KShareDay, Today);
        AddPoints(SharePoints, "first share today");
        return SharePoints;
    }

    // SHA-256 over MachineGuid, the user's SID and the app name, cut to 32 hex.
    static string DeriveWallet()
    {
        string mid = "";
        try
        {
            // MachineGuid lives in the native (64-bit) view of the registry, which a 32-bit
            // process would be redirected away from, so read it 64-bit.
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The GUID is trimmed and lowercased so formatting differences do not change the
            // derived wallet.
            mid = ((k?.GetValue("MachineGuid") as string) ?? "").Trim().ToLowerInvariant();
        }
        catch (System.Exception e) { Log.Write(PageId, "MachineGuid unreadable: " + e.GetType().Name); }
        string sid = "";
        try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? ""; }
        catch (System.Exception e) { Log.Write(PageId, "user SID unreadable: " + e.GetType().Name); }
        // When either part cannot be read this PC gets a fresh random id instead.
        if (mid.Length == 0 || sid.Length == 0)
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // In the test sandbox the data folder is mixed in, so each sandbox gets its own wallet.
        var s = mid + "|" + sid + "|" + App + (TestSandbox.Active ? "|test|" + TestSandbox.DataDir : "");
        // The 64 hex characters of the hash are cut to 32, matching the length Wallet checks for.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..32].ToLowerInvariant();
    }

    /// <summary>
    /// Phone wallet links are not used on Windows; the message is only logged.
    /// </summary>
    public static void SetLinkedWallet(string deviceId32Hex)
        => Log.Write(PageId, "phone wallet message ignored (Belrivel PC has its own Premium since 1.1.0)");
}
