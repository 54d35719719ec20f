/*
 * Runs a static background service that polls a relay for paired phones and encrypted messages,
 * checks each message against a locally stored phone book, and keeps received logins in memory for
 * a short time. EnsureLoop starts one poll loop while the page is open or background receiving is
 * on. Each pass runs EnsureReadyAsync (identity, phone book, relay registration) and then
 * PollOnceAsync, which refreshes the pair list and hands each message to HandleMessageCore.
 * StartPairingAsync stores a pending key, and a message opened with that key can turn it into a
 * stored phone key. Gate guards the shared state, SetupGate keeps setup and ResetAsync apart, and
 * WakeSignal cuts a poll wait short.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Belrivel.Core;

namespace Belrivel.Passwords.Link;

/// <summary>
/// Link v2 service for the PC. Keeps a local phone book: trusted phones use v2, earlier ones are
/// named on screen, and nothing is silently upgraded. Messages the PC cannot read are ignored.
/// Notifications carry titles only, never passwords or page URLs.
/// </summary>
public static class LinkService
{
    /// <summary>Settings key: keep receiving logins in the background.</summary>
    public const string BackgroundKey = "passwords.link_background";

    /// <summary>Settings key: the number of paired phones.</summary>
    public const string PairCountKey = "passwords.link_pairs";

    /// <summary>The name paired phones see for this PC -- a fixed product name, never the machine name.</summary>
    public const string PcName = "Belrivel for Windows";

    /// <summary>How long a received login stays on screen.</summary>
    public const int LoginShowSeconds = 60;

    /// <summary>
    /// PruneLogins uses this only for logins never shown (ShownAt is null); a shown login expires
    /// LoginShowSeconds after it was shown instead.
    /// </summary>
    private static readonly TimeSpan UnseenLoginMaxAge = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Guards the phone book, the pending pairing, the pair and login lists, SeenIv and the pairing
    /// properties; methods named with a Locked suffix expect the caller to hold it already.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The maximum count is 1, so several Wake calls before the loop waits collapse into a single
    /// early wake-up instead of several skipped waits.
    /// </summary>
    private static readonly SemaphoreSlim WakeSignal = new(0, 1);
    /// <summary>
    /// Only one holder at a time, so a loop pass cannot load or create an identity while ResetAsync
    /// is deleting and replacing it.
    /// </summary>
    private static readonly SemaphoreSlim SetupGate = new(1, 1);

    private static LinkIdentity? _id;
    private static bool _registered;
    /// <summary>
    /// Set by a bad_secret reply; while true EnsureLoop never starts a loop, and only ResetAsync
    /// clears it.
    /// </summary>
    private static bool _halted;
    /// <summary>
    /// Count of open Link pages, changed with Interlocked because PageOpened and PageClosed can run
    /// on different threads from the loop that reads it.
    /// </summary>
    private static int _pageOpen;
    private static CancellationTokenSource? _loopCts;
    private static Task? _loop;

    /// <summary>
    /// Maps each message IV to the time it was first seen; HandleMessageCore removes entries older
    /// than 10 minutes before checking each new message.
    /// </summary>
    private static readonly Dictionary<string, DateTime> SeenIv = [];
    private static List<PairedPhone> _pairs = [];
    /// <summary>
    /// Phone IDs that were paired when the current code was issued; a phone missing from this set
    /// in a later poll counts as the one that used the code. Null when no pairing is being watched.
    /// </summary>
    private static HashSet<string>? _pairsBefore;
    private static bool _pairsLoaded;
    /// <summary>
    /// True when pairing started before any poll had loaded the pair list, so the first poll
    /// replaces the empty baseline instead of treating every phone as new.
    /// </summary>
    private static bool _pairsBaselinePending;
    private static CancellationToken _appCt;

    /// <summary>
    /// Null until LoadBook or identity creation fills it; TrustOf reports every phone as
    /// Unconfirmed until then.
    /// </summary>
    private static LinkPhoneBook? _book;
    /// <summary>
    /// Holds the link key of the live pairing code until a message opened with it is accepted, a
    /// new code replaces it, or ResetAsync ends pairing.
    /// </summary>
    private static LinkPending? _pending;
    /// <summary>
    /// Newest first and capped at MaxLogins; entries are wiped before they leave the list.
    /// </summary>
    private static readonly List<ReceivedLogin> _logins = [];

    /// <summary>Raised on a background thread whenever state, pairs, or logins change.</summary>
    public static event EventHandler? Changed;

    /// <summary>Raised (on a background thread) for each new login, so the page can show a toast.</summary>
    public static event EventHandler<ReceivedLogin>? LoginReceived;

    /// <summary>The short fingerprint shown on the PC's QR code and typed code.</summary>
    public static string? Fingerprint => _id?.Fingerprint;
    /// <summary>True once a PC identity exists on this machine.</summary>
    public static bool HasIdentity => _id != null;

    /// <summary>A non-fatal notice the page should show once (e.g. a dropped unreadable message).</summary>
    public static (string Text, DateTime At)? Notice { get; private set; }

    /// <summary>
    /// Always written together with StatusText through SetState.
    /// </summary>
    public static LinkState State { get; private set; } = LinkState.Off;
    public static string StatusText { get; private set; } = "Not set up yet";

    // While a pairing code is live
    public static string? PairCode { get; private set; }
    /// <summary>
    /// Chosen in StartPairingAsync from the relay's expiry or a local five-minute expiry, whichever
    /// rule applies there.
    /// </summary>
    public static DateTime PairExpiresUtc { get; private set; }
    /// <summary>Set once a phone used the code; the code itself stays valid for its full five minutes.</summary>
    public static string? PairedWith { get; private set; }
    /// <summary>The name of the phone that has claimed the code but not yet proved it holds the key.</summary>
    public static string? PairClaimedBy { get; private set; }
    /// <summary>What the PC encodes into the pairing QR code. Contains the secret.</summary>
    public static string? PairQr { get; private set; }
    /// <summary>The same secret as <see cref="PairQr"/>, typed.</summary>
    public static string? PairTyped { get; private set; }

    /// <summary>How far this PC trusts a phone: verified (pairing key kept locally), legacy, or unconfirmed.</summary>
    public static PhoneTrust TrustOf(string phoneId)
    {
        lock (Gate)
        {
            if (_book == null) return PhoneTrust.Unconfirmed;
            // A stored key wins over a Legacy entry; accepting a pending pairing also removes the
            // phone from Legacy.
            if (_book.Keys.ContainsKey(phoneId)) return PhoneTrust.Verified;
            return _book.Legacy.Contains(phoneId) ? PhoneTrust.Legacy : PhoneTrust.Unconfirmed;
        }
    }

    /// <summary>
    /// Both getters return copies taken under Gate, so callers can enumerate them while the loop
    /// keeps changing the lists.
    /// </summary>
    public static IReadOnlyList<PairedPhone> Pairs { get { lock (Gate) return [.. _pairs]; } }
    public static IReadOnlyList<ReceivedLogin> Logins { get { lock (Gate) return [.. _logins]; } }

    public static bool BackgroundEnabled
    {
        get => Settings.Get(BackgroundKey, false);
        // Saving the setting immediately starts or stops the loop through EnsureLoop.
        set { Settings.Set(BackgroundKey, value); EnsureLoop(); }
    }

    /// <summary>
    /// Background polling also needs a stored identity, because only the open page may create one.
    /// </summary>
    private static bool WantBackground => BackgroundEnabled && LinkIdentity.StoredExists;
    /// <summary>True if this PC has its own Link identity (in memory or stored), whether or not it is paired.</summary>
    public static bool HasStoredIdentity => _id != null || LinkIdentity.StoredExists;

    /// <summary>The Link page opened or left; the poll loop runs only while someone is watching.</summary>
    public static void PageOpened() { Interlocked.Increment(ref _pageOpen); EnsureLoop(); Wake(); }
    /// <summary>
    /// If a stray close drives the counter below zero it is reset to 0, so the next PageOpened
    /// gives 1 and the loop still starts.
    /// </summary>
    public static void PageClosed() { if (Interlocked.Decrement(ref _pageOpen) < 0) Interlocked.Exchange(ref _pageOpen, 0); EnsureLoop(); }

    /// <summary>Called from the background startup task; starts the loop if it should already be running.</summary>
    public static Task StartAsync(CancellationToken ct)
    {
        _appCt = ct;
        // The callback reads _loopCts when the app token fires, so it cancels whichever loop is
        // current at that moment, not the one that existed at startup.
        ct.Register(() => { lock (Gate) _loopCts?.Cancel(); });
        EnsureLoop();
        return Task.CompletedTask;
    }

    private static void EnsureLoop()
    {
        lock (Gate)
        {
            // The loop should run while a page is open or background receiving is wanted, and
            // never after bad_secret has halted it.
            var want = (Volatile.Read(ref _pageOpen) > 0 || WantBackground) && !_halted;
            if (want)
            {
                // A new loop starts only when none exists or the previous one has finished, so
                // repeated calls leave a single loop running.
                if (_loop == null || _loop.IsCompleted)
                {
                    _loopCts = new CancellationTokenSource();
                    var ct = _loopCts.Token;
                    _loop = Task.Run(() => RunAsync(ct));
                }
            }
            else if (_loopCts != null)
            {
                // The old task stops on its own through its token; clearing the fields lets the
                // next wanted state start a fresh loop. An Error state is kept so the page still
                // shows why polling stopped.
                _loopCts.Cancel();
                _loopCts = null;
                _loop = null;
                if (State != LinkState.Error)
                    SetState(LinkState.Off, "Paused — open this page or turn on background receiving", raise: false);
            }
        }
        // Raised outside the lock so handlers never run while Gate is held.
        RaiseChanged();
    }

    private static void Wake()
    {
        // The count check and the catch together cover two callers racing between the check and
        // Release.
        try { if (WakeSignal.CurrentCount == 0) WakeSignal.Release(); }
        catch (SemaphoreFullException) { }
    }

    private static async Task RunAsync(CancellationToken ct)
    {
        // Counts consecutive failed passes; a successful poll resets it, and it drives the
        // back-off below.
        var fail = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Only a pass that runs while a page is open may create a new identity.
                var id = await EnsureReadyAsync(Volatile.Read(ref _pageOpen) > 0, ct).ConfigureAwait(false);
                // Null means there is no identity and none may be created, so the loop ends; a
                // later EnsureLoop call can start it again.
                if (id == null) break;
                await PollOnceAsync(id, ct).ConfigureAwait(false);
                fail = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (LinkApiException e)
            {
                fail++;
                switch (e.Code)
                {
                    case "unknown_pc":
                        // The next pass runs EnsureReadyAsync again, which registers the PC
                        // because the flag is now false.
                        _registered = false;  // the relay forgot us; register again next pass
                        Log.Write("link", "relay forgot this PC, registering again");
                        break;
                    case "bad_secret":
                        _halted = true;
                        SetState(LinkState.Error, "This PC's identity was rejected. Use \"Reset this PC\" and pair again.");
                        Log.Write("link", "bad_secret, polling stopped");
                        // Returns instead of retrying: the loop ends, and _halted keeps EnsureLoop
                        // from restarting it until ResetAsync.
                        return;
                    case "rate_limited":
                        SetState(LinkState.Warning, "Slowing down — too many requests from this network.");
                        break;
                    case "db_unavailable":
                        SetState(LinkState.Warning, "The relay is unavailable right now. Retrying…");
                        break;
                    // Thrown by EnsureReadyAsync or LoadBook when stored data exists but cannot be
                    // read; the loop keeps retrying and never replaces that data.
                    case "identity_unreadable":
                        SetState(LinkState.Warning, "This PC's Link key could not be read. Retrying… " +
                            "If this keeps happening, use \"Reset this PC\" and pair again.");
                        Log.Write("link", "stored identity unreadable, not replaced");
                        break;
                    default:
                        SetState(LinkState.Warning, "Connection problem. Retrying…");
                        Log.Write("link", "poll failed: " + e.Code);
                        break;
                }
            }
            catch (Exception e)
            {
                fail++;
                Log.Write("link", "poll error: " + e.GetType().Name);
                SetState(LinkState.Warning, "Connection problem. Retrying…");
            }

            PruneLogins();
            // Back-off example with a page open: base 2 s; one failure gives 4 s, two give 8 s,
            // three give 16 s, and four or more give 32 s clamped to 30 s. With no page open it
            // goes 12 s, 24 s, then 30 s.
            var wait = Volatile.Read(ref _pageOpen) > 0 ? 2_000 : 6_000;
            if (fail > 0) wait = Math.Min(30_000, wait * (1 << Math.Min(fail, 4)));
            // Returns early when Wake releases the signal; cancellation ends the loop.
            try { await WakeSignal.WaitAsync(wait, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Loads or creates the PC identity, creates or loads the phone book, and registers the PC with the
    /// relay once. Only the foreground page may CREATE an identity. An identity that exists but cannot be
    /// read is never created over.
    /// </summary>
    private static async Task<LinkIdentity?> EnsureReadyAsync(bool allowCreate, CancellationToken ct)
    {
        await SetupGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_id == null)
            {
                // Load returning null while a stored identity exists means it could not be read,
                // so the pass fails instead of creating a new identity over it.
                _id = LinkIdentity.Load();
                if (_id == null && LinkIdentity.StoredExists)
                    throw new LinkApiException("identity_unreadable", 200);
                // A new identity always comes with a new empty phone book that is saved over any
                // stored book.
                if (_id == null && allowCreate)
                {
                    SetState(LinkState.Busy, "Setting up this PC…");
                    _id = LinkIdentity.Create();
                    var fresh = LinkPhoneBook.NewEmpty();
                    Secrets.Save(BookName, fresh.Serialize());
                    lock (Gate) _book = fresh;
                }
                if (_id == null) return null;
                RaiseChanged();
            }

            // LoadBook throws identity_unreadable rather than starting with an empty book when
            // stored data exists but cannot be used.
            if (_book == null) LoadBook();

            // Registration runs once per identity; unknown_pc replies and ResetAsync clear the
            // flag so it runs again.
            if (!_registered)
            {
                SetState(LinkState.Busy, "Connecting…");
                await LinkApi.PostAsync("pc_register", new Dictionary<string, string>
                {
                    ["pcId"] = _id.PcId, ["pcSecret"] = _id.PcSecret, ["pcPub"] = _id.PubB64, ["name"] = PcName,
                }, ct).ConfigureAwait(false);
                _registered = true;
            }
            return _id;
        }
        finally { SetupGate.Release(); }
    }

    /// <summary>Loads the phone book. If the saved one cannot be read it is kept, the keys are never wiped.</summary>
    private static void LoadBook()
    {
        // A null result can mean either no saved book or one that could not be read, so the file
        // is checked next.
        var raw = Secrets.Load(BookName);
        LinkPhoneBook? book;
        if (raw == null)
        {
            var existing = false;
            // If the existence check itself fails, the book is treated as existing, so no empty
            // book is created over it.
            try { existing = File.Exists(Path.Combine(AppPaths.For("secrets"), "link.phones.bin")); }
            catch (Exception) { existing = true; }
            if (existing) throw new LinkApiException("identity_unreadable", 200);
            book = new LinkPhoneBook();
        }
        else
        {
            // The plain bytes are zeroed after parsing even if Parse throws.
            try { book = LinkPhoneBook.Parse(raw); }
            finally { CryptographicOperations.ZeroMemory(raw); }
            // Parsed but damaged data is kept as stored and reported, never replaced with an empty book.
            if (book == null) { Log.Write("link", "phone book damaged, not replaced"); throw new LinkApiException("identity_unreadable", 200); }
        }
        lock (Gate) _book = book;
    }

    /// <summary>Saves the phone book. Caller holds <see cref="Gate"/>.</summary>
    private static void SaveBookLocked()
    {
        if (_book == null) return;
        var raw = _book.Serialize();
        // The serialized bytes are zeroed even when saving fails.
        try { Secrets.Save(BookName, raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// The form with a phone ID is used for unpair requests; every other call sends only the PC's
    /// ID and secret.
    /// </summary>
    private static Dictionary<string, string> Auth(LinkIdentity id, string? phoneId = null) => phoneId == null
        ? new Dictionary<string, string> { ["pcId"] = id.PcId, ["pcSecret"] = id.PcSecret }
        : new Dictionary<string, string> { ["pcId"] = id.PcId, ["pcSecret"] = id.PcSecret, ["phoneId"] = phoneId };

    private static async Task PollOnceAsync(LinkIdentity id, CancellationToken ct)
    {
        var reply = await LinkApi.PostAsync("pc_poll", Auth(id), ct).ConfigureAwait(false);

        var pairs = new List<PairedPhone>();
        if (reply["pairs"] is JsonArray pairArr)
        {
            foreach (var p in pairArr.OfType<JsonObject>())
            {
                // Entries whose phone ID is not exactly 22 characters are skipped.
                var pid = S(p["phoneId"]);
                if (pid.Length != 22) continue;
                var name = S(p["phoneName"]);
                // A missing or non-numeric time becomes 0, which is shown as the Unix epoch.
                var at = p["at"] is JsonValue av && av.TryGetValue<long>(out var secs) ? secs : 0L;
                // The clamp keeps the value inside the range FromUnixTimeSeconds accepts (up to
                // the last second of year 9999), which would otherwise throw.
                pairs.Add(new PairedPhone(pid, name.Length > 0 ? name : "Android phone",
                    DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(at, 0, 253402300799L))));
            }
        }

        string? claimed = null;
        lock (Gate)
        {
            // The whole list is replaced each poll, so unpairs made on the phone side show here on
            // the next pass.
            _pairs = pairs;
            _pairsLoaded = true;
            // Runs once per phone book: every listed phone without a stored key is recorded as
            // Legacy, and phones that pair later without a key stay Unconfirmed.
            if (_book is { LegacyInit: false })
            {
                foreach (var p in pairs)
                    if (!_book.Keys.ContainsKey(p.PhoneId)) _book.Legacy.Add(p.PhoneId);
                _book.LegacyInit = true;
                SaveBookLocked();
                Log.Write("link", "phone book initialised (" + _book.Legacy.Count + " earlier pairing(s))");
            }
            // Pairing started before any poll, so this poll's list becomes the baseline instead of
            // counting every phone as newly paired.
            if (_pairsBaselinePending && _pairsBefore != null)
            {
                _pairsBefore = [.. pairs.Select(p => p.PhoneId)];
                _pairsBaselinePending = false;
            }
            else if (_pairsBefore != null)
            {
                // Phones absent from the baseline are new; the last one's name is shown as the
                // claimer, and the baseline is cleared so later arrivals are not reported again.
                var next = pairs.Where(p => !_pairsBefore.Contains(p.PhoneId)).ToList();
                if (next.Count > 0)
                {
                    claimed = next[^1].PhoneName;
                    _pairsBefore = null;
                    PairClaimedBy = claimed;
                }
            }
        }

        // Writes the setting only when the count changed.
        if (Settings.Get(PairCountKey, -1) != pairs.Count)
            Settings.Set(PairCountKey, pairs.Count);
        if (claimed != null) Log.Write("link", "pairing code used, waiting for the phone's confirmation");

        // Passes false because RaiseChanged runs once at the end of the poll.
        SetState(LinkState.Ready, pairs.Count == 0
            ? "Ready — pair a phone to receive logins" : "Ready — waiting for a login from your phone", false);

        // Messages are handled after the pair list is updated, so a phone that just used the code
        // is already in pairs.
        if (reply["msgs"] is JsonArray msgs)
            foreach (var m in msgs.OfType<JsonObject>())
                HandleMessage(id, m, pairs, ct);

        RaiseChanged();
    }

    private static void HandleMessage(LinkIdentity id, JsonObject m, List<PairedPhone> pairs, CancellationToken ct)
    {
        string? confirmed = null;
        // The core sets confirmed only when the message was opened with the pending pairing key
        // and that pairing was ended.
        HandleMessageCore(id, m, pairs, ref confirmed);
        if (confirmed != null)
        {
            Log.Write("link", "paired with a phone (v2, confirmed)");
            Analytics.Event("link_paired", null);
            Notify.Show(NotifyKind.Info, "Phone paired", confirmed + " can now send logins to this PC.", "passwords");
        }
    }

    /// <summary>One received message, fully enforced.</summary>
    private static void HandleMessageCore(LinkIdentity id, JsonObject m, List<PairedPhone> pairs, ref string? confirmed)
    {
        try
        {
            // Missing or non-string fields become empty strings through S.
            var iv = S(m["iv"]);
            var phoneId = S(m["phoneId"]);

            // IV replay, first: never a valid message twice on this PC.
            var now = DateTime.UtcNow;
            lock (Gate)
            {
                // Entries older than 10 minutes are removed first, so SeenIv only holds recent
                // IVs.
                foreach (var k in SeenIv.Where(kv => now - kv.Value > TimeSpan.FromMinutes(10)).Select(kv => kv.Key).ToList()) SeenIv.Remove(k);
                // The replay check comes before decryption, so a repeated IV never reaches
                // LinkReceive.Open; an empty IV is dropped the same way.
                if (iv.Length == 0 || SeenIv.ContainsKey(iv)) { Log.Write("link", "message dropped: replay"); return; }
                // The IV is recorded before the message is verified, so a message that later fails
                // to open still blocks its IV.
                SeenIv[iv] = now;
            }

            var phone = pairs.FirstOrDefault(p => p.PhoneId == phoneId);
            // Only phones in this poll's pair list are accepted.
            if (phone == null) { Log.Write("link", "message dropped: unknown phone"); return; }

            var ct64 = S(m["ct"]);
            // Ciphertext text longer than 10923 characters is dropped before any decryption work.
            if (ct64.Length > 10923) { Log.Write("link", "message dropped: oversize"); return; }

            LinkMessage msg;
            LinkPath path;
            LinkPending? openedWith;
            try
            {
                LinkPhoneBook book;
                LinkPending? pending;
                lock (Gate)
                {
                    if (_book == null) throw new LinkDropException("unverified");
                    // Opening works on a clone and a snapshot of the pending pairing, so
                    // decryption runs outside Gate.
                    book = _book.Clone();
                    pending = _pending;
                }
                (msg, path) = LinkReceive.Open(book, pending, DateTime.UtcNow, id.Key, id.PcId, phoneId,
                    S(m["epk"]), iv, ct64);
                // Remembered to check later that the pending pairing was not replaced while the
                // message was being opened.
                openedWith = pending;
            }
            catch (LinkDropException e)
            {
                Log.Write("link", "message dropped: " + e.Message);
                // Stale and unverified drops get their own notice; every other reason gets the
                // generic one.
                var text = e.Message switch
                {
                    "stale" => "A message from " + phone.PhoneName + " arrived too late (over 3 minutes old) and was discarded. Send it again.",
                    "unverified" => "A message for \"" + phone.PhoneName + "\" was ignored: that pairing was never confirmed on this PC. Unpair it, then pair the phone again with the QR code.",
                    _ => "A message from " + phone.PhoneName + " could not be verified and was discarded. If this repeats, unpair the phone and pair it again with the QR code.",
                };
                SetNotice(text);
                return;
            }

            if (path == LinkPath.PendingV2)
            {
                lock (Gate)
                {
                    // The key is stored only if the pending pairing is still the object the
                    // message was opened with; otherwise pairing is still ended, but no key is
                    // saved.
                    if (_book != null && _pending != null && ReferenceEquals(_pending, openedWith))
                    {
                        // The key is copied because EndPairingLocked below zeroes the pending
                        // key's bytes.
                        _book.Keys[phoneId] = [.. _pending.Klink];
                        _book.Legacy.Remove(phoneId);
                        SaveBookLocked();
                    }
                    EndPairingLocked();
                    PairedWith = phone.PhoneName;
                }
                confirmed = phone.PhoneName;
                RaiseChanged();
            }

            switch (msg.Kind)
            {
                case LinkMessageKind.Login:
                    // Title and website are clipped to 200 and 500 characters; username and
                    // password are kept as received.
                    var login = new ReceivedLogin
                    {
                        Title = Clip(msg.Title, 200), Username = msg.Username, Password = msg.Password,
                        Website = Clip(msg.Website, 500), PhoneName = phone.PhoneName,
                        SentAt = DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(msg.Ts, 0, 253402300799999L)),
                    };
                    // The new login goes first; once the list holds more than MaxLogins, the
                    // oldest is wiped and removed, so the 11th login pushes out the first.
                    lock (Gate) { _logins.Insert(0, login); while (_logins.Count > MaxLogins) { _logins[^1].Wipe(); _logins.RemoveAt(_logins.Count - 1); } }
                    Log.Write("link", "login received");
                    Analytics.Event("link_login_received", null);
                    Notify.Show(NotifyKind.Info, "Login received from your phone",
                        login.DisplayTitle, "passwords");
                    // Runs on the loop thread after Gate is released; an exception from a handler
                    // lands in the outer catch below.
                    LoginReceived?.Invoke(null, login);
                    break;
                case LinkMessageKind.Hello:
                    Log.Write("link", "pairing confirmation received");
                    break;
                case LinkMessageKind.Wallet:
                    Premium.SetLinkedWallet(msg.Device);
                    break;
                default:
                    Log.Write("link", "message ignored: unknown type");
                    break;
            }
        }
        catch (Exception e)
        {
            // Never crash the loop over one bad message. Log the type, not the contents.
            Log.Write("link", "message dropped: " + e.GetType().Name);
        }
    }

    private const int MaxLogins = 10;
    private const string BookName = "link.phones";

    /// <summary>Starts a v2 pairing: remembers what the PC will accept and answers with a QR code. The phone completes it.</summary>
    public static async Task StartPairingAsync(CancellationToken ct)
    {
        // May create the identity, because pairing is started from the page.
        var id = await EnsureReadyAsync(allowCreate: true, ct).ConfigureAwait(false) ?? throw new LinkApiException("no_identity", 200);
        JsonObject reply;
        // After an unknown_pc reply the PC registers again and retries pair_start once; a second
        // failure propagates.
        try { reply = await LinkApi.PostAsync("pair_start", Auth(id), ct).ConfigureAwait(false); }
        catch (LinkApiException e) when (e.Code == "unknown_pc")
        {
            _registered = false;
            id = await EnsureReadyAsync(allowCreate: true, ct).ConfigureAwait(false) ?? throw new LinkApiException("no_identity", 200);
            reply = await LinkApi.PostAsync("pair_start", Auth(id), ct).ConfigureAwait(false);
        }
        var code = S(reply["code"]);
        // The code must be exactly six ASCII digits, or the reply is rejected.
        if (code.Length != 6 || !code.All(char.IsAsciiDigit)) throw new LinkApiException("bad_reply", 200);
        var expires = reply["expires"] is JsonValue ev && ev.TryGetValue<long>(out var s) ? s : 0L;
        var phoneExpiry = DateTime.UtcNow.AddSeconds(300);
        // A missing or zero relay expiry falls back to the local 300-second expiry.
        var pcExpiry = expires > 0 ? DateTimeOffset.FromUnixTimeSeconds(expires).UtcDateTime : phoneExpiry;

        // The random pairing secret lives only in this method and is zeroed in the finally block;
        // only the derived key, tag and display strings are kept.
        var kPair = RandomNumberGenerator.GetBytes(LinkCryptoV2.SecretBytes);
        try
        {
            var klink = LinkCryptoV2.PairKey(kPair, id.PcId, id.PubB64);
            var tag = LinkCryptoV2.PairTag(kPair, id.PcId, id.PubB64);
            var qr = LinkPairing.QrLink(code, kPair, id.PubB64, PcName);
            var typed = LinkPairing.TypedCode(code, kPair, tag);
            lock (Gate)
            {
                // Records the current phone IDs as the baseline; if no poll has loaded pairs yet,
                // the first poll replaces this empty baseline.
                _pairsBefore = [.. _pairs.Select(p => p.PhoneId)];
                _pairsBaselinePending = !_pairsLoaded;
                PairCode = code;
                // The relay's expiry is used unless it differs from the local one by more than 60
                // seconds. For example, a relay expiry 290 s ahead is used as is, while one 500 s
                // ahead is replaced by the 300 s local expiry.
                PairExpiresUtc = Math.Abs((pcExpiry - phoneExpiry).TotalSeconds) > 60 ? phoneExpiry : pcExpiry;
                PairedWith = null; PairClaimedBy = null;
                PairQr = qr; PairTyped = typed;
                // The previous pending key is zeroed before it is replaced.
                if (_pending != null) CryptographicOperations.ZeroMemory(_pending.Klink);
                // The pending key is accepted until five minutes after the displayed expiry.
                _pending = new LinkPending(klink, PairExpiresUtc.AddMinutes(5));
            }
            Analytics.Event("link_pair_code", null);
            RaiseChanged();
            // Wakes the loop so the next poll runs now instead of after the current wait.
            Wake();
        }
        finally { CryptographicOperations.ZeroMemory(kPair); }
    }

    public static void CancelPairing()
    {
        lock (Gate)
        {
            PairCode = null; _pairsBefore = null; _pairsBaselinePending = false; PairedWith = null; PairClaimedBy = null;
            PairQr = null; PairTyped = null;
        }
        RaiseChanged(); // the relay code expires on its own within 5 minutes
    }

    /// <summary>Caller holds <see cref="Gate"/>.</summary>
    private static void EndPairingLocked()
    {
        // Zeroes the pending key before dropping it; PairedWith is left for the caller to set.
        if (_pending != null) CryptographicOperations.ZeroMemory(_pending.Klink);
        _pending = null;
        PairCode = null; _pairsBefore = null; _pairsBaselinePending = false; PairClaimedBy = null; PairQr = null; PairTyped = null;
    }

    public static async Task UnpairAsync(string phoneId, CancellationToken ct)
    {
        // Needs a loaded identity, which the loop sets up through EnsureReadyAsync.
        var id = _id ?? throw new LinkApiException("no_identity", 200);
        // The relay call comes first; if it throws, the local pair list and phone book stay
        // unchanged.
        await LinkApi.PostAsync("unpair", Auth(id, phoneId), ct).ConfigureAwait(false);
        lock (Gate)
        {
            _pairs = [.. _pairs.Where(p => p.PhoneId != phoneId)];
            // The non-short-circuit | runs both removals, and the book is saved once if either one
            // changed it.
            if ((_book?.Keys.Remove(phoneId) ?? false) | (_book?.Legacy.Remove(phoneId) ?? false)) SaveBookLocked();
        }
        Settings.Set(PairCountKey, Pairs.Count);
        RaiseChanged();
    }

    /// <summary>
    /// Unpairs every phone, forgets the PC identity, and starts over with a brand new one.
    /// Used when the saved identity cannot be opened. The old one is deleted only from here.
    /// </summary>
    public static async Task ResetAsync(CancellationToken ct)
    {
        // Each phone is unpaired with the old identity; LinkApiException is ignored so a rejected
        // identity does not stop the reset, while other exceptions still propagate.
        var old = _id;
        if (old != null)
            foreach (var p in Pairs)
                try { await LinkApi.PostAsync("unpair", Auth(old, p.PhoneId), ct).ConfigureAwait(false); }
                catch (LinkApiException) { }

        // The setup gate keeps Delete and the reload apart, or the loop could still reload.
        await SetupGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Runs under SetupGate, so a loop pass cannot load the identity between Delete and the
            // fields being cleared.
            LinkIdentity.Delete();
            _id = null; old?.Dispose();
            // Clears the bad_secret halt, so EnsureLoop can start a loop again.
            _registered = false; _halted = false;
            var fresh = LinkPhoneBook.NewEmpty();
            // The new empty book is saved over the old one before it is published under Gate.
            Secrets.Save(BookName, fresh.Serialize());
            lock (Gate) { _book = fresh; EndPairingLocked(); _pairs = []; _pairsLoaded = false; PairedWith = null; }
            Settings.Set(PairCountKey, 0);
        }
        finally { SetupGate.Release(); }

        Log.Write("link", "PC identity reset");
        // The restarted loop creates a new identity only while a page is open, because
        // EnsureReadyAsync allows creation only then.
        SetState(LinkState.Busy, "Setting up this PC…");
        EnsureLoop();
        Wake();
    }

    /// <summary>Removes one login from the in-memory list, zeroing it.</summary>
    public static void RemoveLogin(ReceivedLogin login)
    {
        // The login is wiped before it is removed, under the same lock the loop uses.
        lock (Gate) { login.Wipe(); _logins.Remove(login); }
        RaiseChanged();
    }

    private static void PruneLogins()
    {
        var now = DateTime.UtcNow;
        var removed = false;
        lock (Gate)
            for (var i = _logins.Count - 1; i >= 0; --i)
            {
                var l = _logins[i];
                // A shown login expires 60 seconds after ShownAt; a login never shown expires 15
                // minutes after ReceivedAt.
                bool expired = l.ShownAt is { } shown
                    ? now - shown > TimeSpan.FromSeconds(LoginShowSeconds)
                    : now - l.ReceivedAt > UnseenLoginMaxAge;
                if (expired) { l.Wipe(); _logins.RemoveAt(i); removed = true; }
            }
        if (removed) RaiseChanged();
    }

    private static void SetState(LinkState s, string text, bool raise = true)
    {
        // Written without Gate; readers may briefly see a new State with the old StatusText.
        State = s; StatusText = text;
        if (raise) RaiseChanged();
    }
    private static void SetNotice(string text)
    {
        // Uses local time, unlike the UTC times used elsewhere in this class.
        Notice = (text, DateTime.Now);
        RaiseChanged();
    }
    private static void RaiseChanged()
    {
        // A throwing handler is logged by exception type only, so it cannot break the loop or the
        // caller.
        try { Changed?.Invoke(null, EventArgs.Empty); }
        catch (Exception e) { Log.Write("link", "Changed handler: " + e.GetType().Name); }
    }

    /// <summary>
    /// Returns an empty string for a missing node or a value that is not a string.
    /// </summary>
    private static string S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    /// <summary>
    /// Keeps the first max characters of the string.
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];
}
