/*
 * Connects Web Shield to the app host by supplying its page, one protection source and background
 * work started by StartAsync. After a 20-second delay the background task calls
 * WebShield.RemoveBlockIfPremiumLapsedAsync once, then runs WebShield.BackgroundTickAsync every
 * hour until cancelled. A separate handler reacts to network address changes and checks whether
 * Safe DNS leaves the PC without internet. WebShieldSource refreshes the shield state and turns it
 * into one status item whose fix re-applies the list.
 */
using System.Windows;
using Belrivel.Core;

namespace Belrivel.Shield;

public sealed class WebShieldFeature : IFeature
{
    public string Id => "shield";
    public string Title => "Web Shield";
    public string Glyph => "\uEA18";
    public int Order => 30;
    public IReadOnlyList<IProtectionSource> ProtectionSources { get; } = new IProtectionSource[] { new WebShieldSource() };

    /// <summary>
    /// Starts at MinValue so the first failed check always passes the one-hour gate.
    /// </summary>
    private DateTime _lastDnsWarning = DateTime.MinValue;
    /// <summary>
    /// Set to 1 while a DNS check is queued or running, and reset to 0 when it ends.
    /// </summary>
    private int _dnsCheckPending;

    public FrameworkElement CreatePage() => new WebShieldPage();

    public Task StartAsync(CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            // If cancelled during the startup delay, the task ends before doing any shield work.
            try { await Task.Delay(TimeSpan.FromSeconds(20), ct); } catch (OperationCanceledException) { return; }
            await WebShield.RemoveBlockIfPremiumLapsedAsync();
            while (!ct.IsCancellationRequested)
            {
                // Other errors are logged and the loop keeps going, so a failed tick is retried an
                // hour later.
                try { await WebShield.BackgroundTickAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Log.Error("shield.tick", ex); }
                try { await Task.Delay(TimeSpan.FromHours(1), ct); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
        // Work runs in the background, so StartAsync returns a completed task at once.
        WatchNetworkForSafeDns(ct);
        return Task.CompletedTask;
    }

    // Whenever the computer gets a different network address (new Wi-Fi, a VPN
    // connected, ethernet plugged in), check once whether the current DNS can
    // still reach the internet. If Safe DNS is on and it can't, the app tells
    // the user, at most once an hour.
    private void WatchNetworkForSafeDns(CancellationToken ct)
    {
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) =>
        {
            // Exchange returns the old flag value. If a burst of three address changes arrives,
            // the first one starts a check and the other two return here.
            if (ct.IsCancellationRequested || Interlocked.Exchange(ref _dnsCheckPending, 1) == 1) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    // Waits 20 seconds so the new network can settle before it is tested.
                    await Task.Delay(TimeSpan.FromSeconds(20), ct);
                    if (!WebShield.SafeDnsWanted || DateTime.UtcNow - _lastDnsWarning < TimeSpan.FromHours(1)) return;
                    // A warning is only possible when Safe DNS is wanted, is actually active, and
                    // the internet test fails.
                    var fine = !SafeDns.IsActive() || await SafeDns.InternetWorksAsync();
                    if (fine) return;
                    _lastDnsWarning = DateTime.UtcNow;
                    Log.Write("shield.dns", "network changed: no internet while Safe DNS is on - user told");
                    Notify.Show(NotifyKind.Warning, "No internet on this network with Safe DNS",
                        "This network may need its own DNS (for example a Wi-Fi sign-in page). Open Web Shield and press Back to automatic, then sign in.",
                        "shield");
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Log.Error("shield.dns_watch", ex); }
                finally { Interlocked.Exchange(ref _dnsCheckPending, 0); }
            });
        };
    }
}

// Reports whether the blocked-sites list is in place and current. The fix
// re-applies it through WebShield.ApplyAsync.
internal sealed class WebShieldSource : IProtectionSource
{
    public string Name => "Web Shield";

    public async Task<IReadOnlyList<ProtectionItem>> CheckAsync(CancellationToken ct)
    {
        // RefreshState runs on the thread pool. Because of ConfigureAwait(false), the rest of the
        // method may continue off the UI thread.
        await Task.Run(WebShield.RefreshState, ct).ConfigureAwait(false);
        var s = WebShield.State;
        ProtectionItem item;
        if (!s.Present)
        {
            item = new ProtectionItem("shield.web", "Web Shield is off",
                "Known scam, phishing and malware websites can open in any browser on this PC.",
                Severity.Exposed, 10)
            {
                FixLabel = "Turn on",
                Fix = async c => (await WebShield.ApplyAsync(true, c)).ok,
                Advice = "Web Shield blocks about two thousand dangerous sites for every app, using the same list as Belrivel on your phone."
            };
        }
        else if (WebShield.IsStale || WebShield.UpdateReady)
        {
            // Zero days selects the "not checked yet" text, and any positive count selects the
            // "for N days" text.
            var days = WebShield.FeedAgeDays;
            item = new ProtectionItem("shield.web", "Web Shield list needs an update",
                WebShield.UpdateReady ? "A newer blocked-sites list is ready to apply." :
                days > 0 ? $"Belrivel has not been able to check for a newer list for {days} days." :
                           "Belrivel has not checked for a newer list yet.",
                Severity.Caution, 10)
            {
                FixLabel = WebShield.UpdateReady ? "Update" : "Check now",
                Fix = async c => Report(await WebShield.ApplyAsync(true, c)),
                Advice = "New scam sites appear every day. Updating needs your OK once (the Windows admin prompt)."
            };
        }
        else item = new ProtectionItem("shield.web", "Web Shield is on", $"{s.Domains.Count:N0} dangerous sites blocked.", Severity.Protected, 10);
        // Every path returns exactly one item, all with the id "shield.web" and a weight of 10.
        return new[] { item };
    }

    /// <summary>
    /// Logs the result of the update, shows a warning dialog with the message if it failed, and
    /// returns Ok as the fix's success. Errors raised by the dialog are logged, not thrown.
    /// </summary>
    private static bool Report((bool Ok, string Message) r)
    {
        Log.Write("shield", $"home update: ok={r.Ok} - {r.Message}");
        if (!r.Ok) try { Belrivel.Core.Theme.BelrivelDialog.Show(null, r.Message, "Web Shield", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None); } catch (Exception ex) { Log.Error("shield.report", ex); }
        return r.Ok;
    }
}
