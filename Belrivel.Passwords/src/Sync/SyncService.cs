/*
 * Lazily builds one shared sync client from settings and the vault session, and runs a background
 * loop that decides when to sync on its own. Start hooks vault edits, which stamp a tick time when
 * the store has dirty entries, and power resume, which sets a flag, then launches the loop. Every
 * five seconds the loop reads those stamps and calls the client's sync when one is due. A user
 * sync shares the last-run stamp, so it pushes back the next automatic one.
 */
using Belrivel.Core;
using Belrivel.Passwords.Vault;
using Microsoft.Win32;

namespace Belrivel.Passwords.Sync;

/// <summary>
/// App-wide owner of the sync client: builds it lazily from settings and the vault session, and
/// runs the background auto-sync loop (after vault edits, on resume and on a fixed interval).
/// </summary>
public static class SyncService
{
    public const string UrlKey = "passwords.sync_url";

    /// <summary>
    /// Periodic trigger: a sync is due once this long has passed since the last run, automatic or
    /// manual.
    /// </summary>
    public static readonly TimeSpan AutoEvery = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Quiet time after the latest dirty edit before it triggers a sync.
    /// </summary>
    public static readonly TimeSpan ChangeDebounce = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Minimum spacing between runs; it holds back even resume and edit triggers.
    /// </summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(10);

    private static readonly object Gate = new();
    private static SyncClient? _client;
    private static int _started;
    /// <summary>
    /// Environment.TickCount64 of the latest dirty edit; 0 means no pending edit. Each new edit
    /// overwrites it, so the debounce counts from the last edit.
    /// </summary>
    private static long _changedAt;
    private static long _lastAutoAt;
    /// <summary>
    /// Set from the power event handler and read by the loop.
    /// </summary>
    private static volatile bool _resumed;

    public static event EventHandler? Changed;

    public static string StatePath => Path.Combine(AppPaths.For("secrets"), "sync.group.bin");

    /// <summary>The relay URL; a test sandbox may override it through the environment.</summary>
    public static string Url
    {
        get
        {
            // The environment variable is consulted only inside an active test sandbox.
            var env = TestSandbox.Active ? Environment.GetEnvironmentVariable("BELRIVEL_SYNC_URL") : null;
            if (string.IsNullOrWhiteSpace(env)) return Settings.Get<string>(UrlKey, SyncRelay.DefaultUrl);
            return env.Trim();
        }
    }

    public static SyncClient Client
    {
        get
        {
            // The lock makes concurrent first readers share one client. Url is copied once, so
            // later setting changes do not reach a client already built.
            lock (Gate)
            {
                if (_client is not null) return _client;
                _client = new SyncClient(new SyncClientOptions
                {
                    StatePath = StatePath,
                    Vault = new SessionVault(VaultService.Session),
                    Http = BelrivelHttp.Client,
                    Url = Url,
                    DeviceName = Environment.MachineName,
                    Platform = "windows",
                    LocalPremium = () => Premium.IsActive,
                    Log = m => Log.Write("sync", m),
                });
                _client.Changed += (_, _) =>
                {
                    // Subscriber exceptions are logged here instead of propagating into the
                    // client.
                    try { Changed?.Invoke(null, EventArgs.Empty); }
                    catch (Exception ex) { Log.Error("sync.changed", ex); }
                };
                return _client;
            }
        }
    }

    /// <summary>Automatic sync runs when this device or a peer holds premium.</summary>
    public static bool AutoAllowed => Premium.IsActive || Client.PeerPremium;

    public static void Start(CancellationToken ct)
    {
        // Only the first call installs handlers and starts the loop; later calls return at once.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;

        VaultService.Session.Changed += (_, _) =>
        {
            try
            {
                var store = VaultService.Session.Store;
                if (store is not null)
                {
                    // Only an edit that leaves dirty entries stamps a change; errors while reading
                    // the store are swallowed.
                    var dirty = store.Dirty;
                    if (dirty is not null && dirty.Count > 0)
                        Interlocked.Exchange(ref _changedAt, Environment.TickCount64);
                }
            }
            catch { }
        };
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Resume) _resumed = true;
        };
        // The loop watches ct itself, so Task.Run gets no token.
        Task.Run(() => LoopAsync(ct), CancellationToken.None);
    }

    private static async Task LoopAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(20), ct); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = Client;
                if (client.IsPaired && !client.Busy && AutoAllowed)
                {
                    var now = Environment.TickCount64;
                    var changedAt = Interlocked.Read(ref _changedAt);
                    // Example: edit stamped at tick 100000; a pass at 108000 finds 8000 ms, under
                    // the 10000 ms debounce, so it waits; a pass at 110000 is due.
                    var due = _resumed
                        || (changedAt != 0 && now - changedAt >= ChangeDebounce.TotalMilliseconds)
                        || now - Interlocked.Read(ref _lastAutoAt) >= AutoEvery.TotalMilliseconds;
                    if (due && now - Interlocked.Read(ref _lastAutoAt) >= MinGap.TotalMilliseconds)
                    {
                        // Triggers are cleared before syncing, so edits made during the sync stamp
                        // again and cause another run.
                        _resumed = false;
                        Interlocked.Exchange(ref _changedAt, 0);
                        Interlocked.Exchange(ref _lastAutoAt, now);
                        var report = await client.SyncNowAsync(false, ct);
                        if (report.Outcome == SyncOutcome.Done && (report.Received > 0 || report.Sent > 0))
                            Log.Write("sync", "auto: " + report?.ToString());
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { Log.Error("sync.loop", ex); }

            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>A user-requested sync; also pushes back the next automatic one.</summary>
    public static Task<SyncReport> SyncNowAsync(CancellationToken ct)
    {
        // Stamping here restarts both the five-minute period and MinGap.
        Interlocked.Exchange(ref _lastAutoAt, Environment.TickCount64);
        return Client.SyncNowAsync(true, ct);
    }

    private sealed class SessionVault : ISyncVault
    {
        private readonly VaultSession _session;

        public SessionVault(VaultSession session) => _session = session;

        public T Access<T>(Func<VaultStore, T> fn) => _session.SyncAccess(fn);
    }
}
