using System.Windows.Threading;
using Belrivel.Core;

namespace Belrivel.App;

/// <summary>
/// Runs every feature's ProtectionSources into the one list the shell shows.
///
/// Correctness points:
/// - A failed or slow check keeps that source's last known result — it never paints red.
/// - Results are applied in ONE assignment, so the count and the items cannot disagree.
/// - OwnerOf answers "which section does this item belong to", needed to run its Fix.
/// - Timers are bound to the dispatcher.
/// </summary>
public sealed class ProtectionService : IDisposable
{
    /// <summary>A dead source should cost a few seconds, not stall the whole card.</summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan Periodic = TimeSpan.FromMinutes(30);

    /// <summary>A check is queued again only once the last one is older than this.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Filled only in the constructor; later reads need no lock.
    /// </summary>
    private readonly List<(IFeature Feature, IProtectionSource Source)> _sources = [];
    private readonly Dispatcher _ui;
    private readonly DispatcherTimer _debounce;
    private readonly DispatcherTimer _periodic;
    // The core raises this from worker threads (feature save paths and source watchers), and
    // two of them writing these maps at once would lose an update — so each is locked.
    private readonly Dictionary<IProtectionSource, IReadOnlyList<ProtectionItem>> _last = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<ProtectionItem, IFeature> _owner = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<IProtectionSource, Task> _inflight = new(ReferenceEqualityComparer.Instance);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>True while a check is running right now — what the tray means by
    /// "checking again…".</summary>
    public bool IsChecking { get; private set; }

    /// <summary>Fires (on the UI thread) whenever <see cref="IsChecking"/> changes.</summary>
    public event EventHandler? CheckingChanged;
    /// <summary>
    /// Set when a refresh is requested while one is running; the running loop then checks again
    /// instead of dropping the request.
    /// </summary>
    private bool _again;

    public ProtectionService(IEnumerable<IFeature> features, Dispatcher ui)
    {
        _ui = ui;
        foreach (var f in features)
        {
            try
            {
                foreach (var s in f.ProtectionSources ?? Array.Empty<IProtectionSource>())
                    if (s is not null) _sources.Add((f, s));
            }
            catch (Exception ex) { Log.Error("sources:" + f.Id, ex); }
        }

        _debounce = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => { _debounce.Stop(); _ = RefreshAsync(); }, ui);
        // Both timers are created stopped: the debounce starts on a request, the periodic timer in
        // Start.
        _debounce.Stop();

        _periodic = new DispatcherTimer(Periodic, DispatcherPriority.Background,
            (_, _) => _ = RefreshAsync(), ui);
        _periodic.Stop();
    }

    public void Start()
    {
        ProtectionHub.RefreshRequested += OnRefreshRequested;
        _periodic.Start();
        _ = RefreshAsync();
    }

    /// <summary>The feature an item belongs to — Protection section or a Tools tile.
    /// Unknown items give null.</summary>
    public IFeature? OwnerOf(ProtectionItem item)
    {
        lock (_owner)
            return _owner.TryGetValue(item, out var f) ? f : null;
    }

    /// <summary>Every item a feature currently produces — for the dimmed view the tile
    /// shows while the master switch is off.</summary>
    public IReadOnlyList<ProtectionItem> ItemsOf(IFeature feature)
    {
        lock (_owner)
            return ProtectionHub.Items.Where(i => _owner.TryGetValue(i, out var f) && f == feature).ToList();
    }

    /// <summary>Whether a feature has any source at all.</summary>
    public bool HasSources(IFeature feature) => _sources.Any(s => s.Feature == feature);

    /// <summary>Check again only if the last check is missing or stale.</summary>
    public void RefreshIfStale()
    {
        // A missing timestamp means nothing has been checked yet, which counts as stale.
        if (ProtectionHub.CheckedAt is not { } at || DateTime.Now - at > StaleAfter)
            _ = RefreshAsync();
    }

    public async Task<bool> RunFixAsync(ProtectionItem item)
    {
        if (item.Fix is null) return false;
        var ok = false;
        try
        {
            ok = await item.Fix(_cts.Token);
            Analytics.Event("fix", new Dictionary<string, object?> { ["id"] = item.Id, ["ok"] = ok });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Error("fix:" + item.Id, ex); }

        // Refreshes even after a failed or cancelled fix, so the list shows the real state
        // afterwards.
        await RefreshAsync();
        return ok;
    }

    private void OnRefreshRequested(object? sender, EventArgs e)
    {
        _ui.BeginInvoke(() =>
        {
            _debounce.Stop();
            // Stop then Start restarts the one-second wait, so a burst of requests leads to a
            // single refresh one second after the last one.
            _debounce.Start();
        });
    }

    public async Task RefreshAsync()
    {
        // A zero wait never queues a second runner; a busy gate only marks _again, so a burst
        // collapses into at most one extra pass.
        if (!await _gate.WaitAsync(0))
        {
            _again = true;
            return;
        }
        try
        {
            do
            {
                _again = false;
                await RunOnceAsync();
            } while (_again && !_cts.IsCancellationRequested);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task RunOnceAsync()
    {
        SetChecking(true);
        try
        {
            // Sources run in parallel, and each one reports its own failures, so WhenAll is not
            // expected to throw because of a single source.
            var results = await Task.WhenAll(_sources.Select(s => CheckOneAsync(s.Feature, s.Source)));
            var merged = new List<ProtectionItem>();
            var owner = new Dictionary<ProtectionItem, IFeature>(ReferenceEqualityComparer.Instance);
            foreach (var (feature, items) in results)
                foreach (var item in items) { merged.Add(item); owner[item] = feature; }

            lock (_owner)
            {
                // The owner map is rebuilt from this pass alone, so items that are no longer
                // published stop resolving.
                _owner.Clear();
                foreach (var kv in owner) _owner[kv.Key] = kv.Value;
            }

            // One apply — the hub publishes the count and snapshot together.
            await _ui.InvokeAsync(() => ProtectionHub.Publish(merged));
        }
        catch (Exception ex) { Log.Error("protection", ex); }
        finally { SetChecking(false); }
    }

    private async Task<(IFeature Feature, IReadOnlyList<ProtectionItem> Items)>
        CheckOneAsync(IFeature feature, IProtectionSource source)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        cts.CancelAfter(CheckTimeout);
        try
        {
            Task<IReadOnlyList<ProtectionItem>>? work;
            // Look up, check and register the running check under one lock.
            lock (_inflight)
            {
                // A source still running from an earlier timeout is not started again; its
                // previous result is reused.
                if (_inflight.TryGetValue(source, out var prior) && !prior.IsCompleted)
                {
                    // Starting a second identical read never helps. Show the last result and say so.
                    Log.Write("protection", $"{feature.Id}/{source.Name}: last check still running, keeping last result");
                    return (feature, Previous(source));
                }
                // Task.Run keeps a source that blocks synchronously from holding up the lock or
                // the caller.
                work = Task.Run(() => source.CheckAsync(cts.Token), cts.Token);
                _inflight[source] = work;
            }
            // The linked token reaches the source itself.
            if (await Task.WhenAny(work, Task.Delay(CheckTimeout + TimeSpan.FromSeconds(1))) != work)
            {
                Log.Write("protection", $"{feature.Id}/{source.Name}: timed out after {CheckTimeout.TotalSeconds:0} s, keeping last result");
                // If it faults LATER the unawaited task's exception would go unobserved.
                _ = work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return (feature, Previous(source));
            }

            // A null result from a source counts as an empty list, and that empty list replaces
            // its previous result.
            var items = await work ?? Array.Empty<ProtectionItem>();
            lock (_last)
                _last[source] = items;
            return (feature, items);
        }
        catch (OperationCanceledException)
        {
            Log.Write("protection", $"{feature.Id}/{source.Name}: cancelled or timed out, keeping last result");
            return (feature, Previous(source));
        }
        catch (Exception ex)
        {
            Log.Error("check:" + feature.Id + "/" + source.Name, ex);
            return (feature, Previous(source));
        }
    }

    /// <summary>The last result a source gave, or none if it has never run.</summary>
    private IReadOnlyList<ProtectionItem> Previous(IProtectionSource s)
    {
        lock (_last)
            return _last.TryGetValue(s, out var items) ? items : Array.Empty<ProtectionItem>();
    }

    /// <summary>Tell the tray and any open page, on the UI thread, whether a check is running.</summary>
    private void SetChecking(bool on)
    {
        // Posted rather than invoked, so the true/false pair reaches the UI in order without
        // blocking the worker thread.
        _ui.BeginInvoke(() =>
        {
            IsChecking = on;
            CheckingChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    public void Dispose()
    {
        ProtectionHub.RefreshRequested -= OnRefreshRequested;
        _debounce.Stop();
        _periodic.Stop();
        // Cancelling stops running checks and fixes and ends any pending refresh loop after its
        // current pass.
        try { _cts.Cancel(); } catch { }
    }
}
