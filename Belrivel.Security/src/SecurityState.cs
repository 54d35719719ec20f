/*
 * Caches the app-wide security results and makes every caller of RunAsync share the run in
 * progress, so only one check runs at a time. The Gate lock guards _running. Last and LastAt keep
 * their values between runs, and Changed fires both when a run starts and when it ends.
 */
using Belrivel.Core;

namespace Belrivel.Security;

/// <summary>
/// The security features' results, cached for the whole app. The Security page and
/// the Protection screen share this, so only one run happens.
/// </summary>
public static class SecurityState
{
    private static readonly object Gate = new();
    private static Task<IReadOnlyList<ProtectionItem>>? _running;

    public static IReadOnlyList<ProtectionItem>? Last { get; private set; }
    public static DateTime? LastAt { get; private set; }
    public static long LastMs { get; private set; }
    public static event EventHandler? Changed;

    public static bool IsChecking { get { lock (Gate) return _running != null; } }

    public static Task<IReadOnlyList<ProtectionItem>> RunAsync(CancellationToken ct)
    {
        Task<IReadOnlyList<ProtectionItem>> task;
        bool started = false;
        lock (Gate)
        {
            if (_running == null) { _running = RunCoreAsync(); started = true; }
            task = _running;
        }
        // Raised outside the lock, and only by the caller that started the run.
        if (started) Changed?.Invoke(null, EventArgs.Empty);  // a run just began
        // WaitAsync cancels only this caller's wait; the shared run keeps going under its own
        // 20-second timeout.
        return task.WaitAsync(ct);
    }

    private static async Task<IReadOnlyList<ProtectionItem>> RunCoreAsync()
    {
        // Hands control back to RunAsync before any work, so _running is assigned inside the lock
        // before the finally can clear it.
        await Task.Yield();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var items = await Task.Run(() => Checks.RunAllAsync(cts.Token));
            Last = items;
            LastAt = DateTime.Now;
            LastMs = sw.ElapsedMilliseconds;
            return items;
        }
        catch (Exception ex)
        {
            Log.Error("security", ex);
            var fallback = new[] { new ProtectionItem("sec.check", "Security check",
                "Couldn't check this PC right now.", Severity.Info, 1)
                { Advice = "Press Check again in a moment." } };
            // A failed run keeps the earlier results and time; the fallback item only fills an
            // empty cache, and LastMs is left unchanged.
            Last ??= fallback;
            LastAt ??= DateTime.Now;
            return Last;
        }
        finally
        {
            // _running is cleared before Changed fires, so handlers already see IsChecking as
            // false.
            lock (Gate) _running = null;
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }
}
