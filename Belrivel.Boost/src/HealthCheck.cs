/*
 * Runs a fixed sequence of checks over the PC. Each check returns a group that holds a summary, a
 * severity, optional items and an optional proceed action. A progress label is reported before
 * each step. A step that throws is logged and left out. Cancellation skips the remaining steps and
 * marks the report cancelled, but the partial report is still returned. The security shortcut is
 * always added last, after the other groups are ordered by severity. Proceed and item actions are
 * closures over their own group and item, and they rewrite them in place after running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrivel.Core;
using static Belrivel.Core.Navigator;

namespace Belrivel.Boost;

/// <summary>Guided whole-PC check. Every group states its condition in plain words and offers the
/// fix in the same breath.</summary>
internal static class HealthCheck
{
    /// <summary>
    /// Never throws for a failed or cancelled step, so the caller always receives a report.
    /// </summary>
    public static async Task<HealthReport> RunAsync(IProgress<string> p, CancellationToken ct)
    {
        var rep = new HealthReport();

        (string step, Func<CancellationToken, Task<HealthGroup>> run)[] steps =
        {
            ("Looking for junk files…", JunkAsync),
            ("Checking startup apps…", StartupAsync),
            ("Checking pop-ups and notifications…", c => Task.Run(Popups, c)),
            ("Checking your default browser…", c => Task.Run(Browser, c)),
            ("Checking memory…", c => Task.FromResult(Memory())),
            ("Checking smart boost…", c => Task.FromResult(Smart()))
        };
        // Popups and Browser run on the thread pool. Memory and Smart run synchronously on the
        // calling thread and are wrapped with Task.FromResult.
        try
        {
            foreach (var (step, run) in steps)
            {
                // Checked before each step, so a cancel that arrives between steps stops before
                // the next label is reported.
                ct.ThrowIfCancellationRequested();
                p?.Report(step);
                // The inner handler rethrows cancellation so it reaches the outer catch. Any other
                // exception is logged under "boost.health", and that step's group is simply
                // missing.
                try
                {
                    var g = await run(ct);
                    if (g != null) rep.Groups.Add(g);
                }
                catch (OperationCanceledException) { throw; }
                catch (System.Exception ex) { Log.Error("boost.health", ex); }
            }
        }
        catch (OperationCanceledException) { rep.Cancelled = true; }

        // Added even after a cancel, so the security shortcut is present in every report.
        rep.Groups.Add(Security());
        var sec = rep.Groups[^1];
        // Sorts every group except the last one, which is the security group, with higher Severity
        // values first. OrderByDescending is stable, so groups with equal severity keep their step
        // order.
        var sorted = rep.Groups.Take(rep.Groups.Count - 1).OrderByDescending(g => g.Severity).ToList();
        rep.Groups.Clear();
        rep.Groups.AddRange(sorted);
        rep.Groups.Add(sec);
        return rep;
    }

    // ------------------------------------------------------------------------ junk files

    private static async Task<HealthGroup> JunkAsync(CancellationToken ct)
    {
        // Only categories that are on by default, need no administrator rights and are not
        // launch-only are estimated.
        var ids = CleanupEngine.Categories.Where(c => c.DefaultOn && !c.NeedsAdmin && !c.LaunchOnly)
            .Select(c => c.Id).ToList();
        var g = new HealthGroup { Id = "junk", Title = "Junk files" };
        if (ids.Count == 0) { g.Summary = "Nothing to check."; return g; }

        // Keeps only the available categories that have bytes to free. These same Ids become the
        // clean list at 136.
        var estimates = (await CleanupEngine.EstimateAsync(ids, null, ct))
            .Where(e => e.Available && e.Bytes > 0).ToList();
        long total = estimates.Sum(e => e.Bytes);
        int files = estimates.Sum(e => e.Files);

        // Below 50 MiB (52,428,800 bytes) no action is offered. More than 2 GiB is Warn; anything
        // else, including exactly 2 GiB, is Attention. For example, 300 MiB gives Attention and 3
        // GiB gives Warn.
        if (total < 50L * 1024 * 1024)
        {
            g.Summary = total <= 0 ? "No junk worth cleaning right now." : $"Only {Fmt.Bytes(total)} of junk. Nothing to do.";
            return g;
        }
        g.Severity = total > 2L * 1024 * 1024 * 1024 ? Severity.Warn : Severity.Attention;
        g.Summary = $"{Fmt.Bytes(total)} in {Fmt.Plural(files, "file")} of temporary and cache files can be " +
                    "cleaned. Your documents are not touched.";

        var cleanIds = estimates.Select(e => e.Id).ToList();
        var titles = CleanupEngine.Categories.ToDictionary(c => c.Id, c => c.Title);
        // Only the six largest categories are shown, but cleaning covers every estimated category,
        // including the ones that aren't listed.
        foreach (var e in estimates.OrderByDescending(e => e.Bytes).Take(6))
            g.Items.Add(new HealthItem
            {
                Title = titles.TryGetValue(e.Id, out var t) ? t : e.Id,
                Detail = Fmt.Bytes(e.Bytes)
            });

        g.ProceedLabel = "Clean";
        g.ProceedConfirm = $"Delete {Fmt.Bytes(total)} of temporary and cache files?\n\n" +
            $"{CleanupView.ConfirmText(cleanIds)}\n\nThis cannot be undone.";
        // After cleaning, the closure clears the items and removes the proceed action, so the
        // clean can't be started twice from the same group. A cancelled run stays at Attention and
        // reports the partial amount freed.
        g.Proceed = async (prog, c) =>
        {
            var r = await CleanupEngine.CleanAsync(cleanIds, prog, c, "Health check: junk files");
            g.Items.Clear();
            g.ProceedLabel = null;
            g.Proceed = null;
            g.Severity = r.Cancelled ? Severity.Attention : Severity.Good;
            g.Summary = r.Cancelled
                ? $"Stopped. Freed {Fmt.Bytes(r.FreedBytes)} so far."
                : $"Freed {Fmt.Bytes(r.FreedBytes)} ({Fmt.Plural(r.FilesDeleted, "file")})." +
                  (r.FilesSkipped > 0 ? " " + Fmt.Plural(r.FilesSkipped, "file") + " in use were skipped." : "");
            ProtectionHub.RequestRefresh();
        };
        return g;
    }

    // ------------------------------------------------------------------------ startup apps

    private static async Task<HealthGroup> StartupAsync(CancellationToken ct)
    {
        var list = (await StartupManager.ListAsync(ct)).Where(i => i.Enabled).ToList();
        // Compares Impact as exact, case-sensitive text. Medium entries are used only when no High
        // entry is enabled, and the chosen level drives both the severity and the wording.
        var heavy = list.Where(i => i.Impact == "High").ToList();
        string level = "high";
        if (heavy.Count == 0) { heavy = list.Where(i => i.Impact == "Medium").ToList(); level = "medium"; }

        var g = new HealthGroup { Id = "startup", Title = "Startup apps", ProceedLabel = "Review startup apps", Proceed = Go("apps") };
        // With no heavy entries the group keeps its default severity and has no items, only the
        // review link.
        if (heavy.Count == 0)
        {
            g.Summary = list.Count == 0
                ? "No apps start with Windows."
                : $"{Fmt.Plural(list.Count, "app")} start with Windows. None slows it down much.";
            return g;
        }
        g.Severity = level == "high" ? Severity.Warn : Severity.Attention;
        g.Summary = $"{Fmt.Plural(heavy.Count, "app")} with {level} impact start with Windows. " +
                    "Turning off the ones you don't need makes start-up faster.";

        // At most eight entries are offered for disabling.
        foreach (var it in heavy.Take(8))
        {
            var item = new HealthItem
            {
                Title = it.Name,
                Detail = $"{it.Impact} impact · {it.Location}",
                ActionLabel = "Disable",
                Confirm = $"Stop \"{it.Name}\" from starting with Windows?\n\n" +
                          $"Belrivel marks its startup entry ({it.Location}) as disabled, the same way Task Manager does. " +
                          "The app stays installed and its startup entry is kept.\n\n" +
                          "You can turn it back on in Apps & startup or in Settings > System changes." +
                          (it.NeedsAdmin ? "\n\nThis entry is for all users, so Windows will ask for administrator approval next." : "")
            };
            // The closure captures this item and the group, so the result is written back into
            // them.
            item.Action = async () =>
            {
                var (ok, reason) = await StartupManager.SetEnabledAsync(it, false);
                if (ok)
                {
                    item.Done = true;
                    item.ActionLabel = null;
                    item.Detail = "Turned off. It won't start with Windows.";
                }
                else item.Detail = string.IsNullOrWhiteSpace(reason) ? "Could not turn it off." : reason;
                // Only the listed items are counted. Once every one is done, the group becomes
                // Good, even if more heavy entries exist beyond the first eight.
                if (g.Items.All(x => x.Done)) { g.Severity = Severity.Good; g.Summary = "Done. The heavy startup apps are off."; }
                return (ok, reason);
            };
            g.Items.Add(item);
        }
        return g;
    }

    // ------------------------------------------------------------------------ pop-ups and browser

    private static HealthGroup Popups()
    {
        // Counts the apps whose third tuple element is true.
        int noisy = PopupGuard.NotificationApps().Count(a => a.Item3);
        bool on = PopupGuard.Enabled;
        var g = new HealthGroup { Id = "popups", Title = "Pop-ups and notifications", ProceedLabel = "Review", Proceed = Go("apps") };
        if (on)
        {
            g.Summary = $"Pop-up blocking is on ({Fmt.Plural(PopupGuard.BlockedCount, "pop-up")} blocked). " +
                        $"{Fmt.Plural(noisy, "app")} can show notifications.";
        }
        else
        {
            // While blocking is off the group is never Good. Even zero noisy apps gives Attention,
            // and more than ten gives Warn.
            g.Severity = noisy > 10 ? Severity.Warn : Severity.Attention;
            g.Summary = noisy == 0 ? "Pop-up blocking is off. No apps show notifications."
                : $"Pop-up blocking is off. {Fmt.Plural(noisy, "app")} can show notifications. Turn off the noisy ones.";
        }
        return g;
    }

    private static HealthGroup Browser()
    {
        var d = DefaultBrowser.Current();
        var g = new HealthGroup { Id = "browser", Title = "Default browser" };
        string name = string.IsNullOrWhiteSpace(d.Name) ? "unknown" : d.Name;
        // Warn and the Default apps action appear only when the change happened outside Belrivel.
        // A missing baseline reads as "something else".
        if (DefaultBrowser.ChangedWithoutUser)
        {
            g.Severity = Severity.Warn;
            g.Summary = $"Your default browser changed to {name}. It was {DefaultBrowser.Baseline?.Name ?? "something else"} and you didn't change it in Belrivel.";
            g.ProceedLabel = "Open Default apps";
            g.Proceed = (_, _) => { DefaultBrowser.OpenDefaultApps(); return Task.CompletedTask; };
        }
        else g.Summary = "Your default browser is " + name + ". Belrivel tells you if an app changes it.";
        return g;
    }

    // ------------------------------------------------------------------------ memory

    private static HealthGroup Memory()
    {
        var (used, total, percent) = SystemStatus.Ram();
        var g = new HealthGroup
        {
            Id = "memory",
            Title = "Memory",
            Severity = percent >= 90 ? Severity.Warn : percent >= 80 ? Severity.Attention : Severity.Good,
            Summary = $"{percent}% of memory in use ({Fmt.Bytes(used)} of {Fmt.Bytes(total)}).",
            ProceedLabel = "Boost"
        };
        g.Proceed = async (prog, c) =>
        {
            var r = await MemoryBoost.RunAsync(false, prog, c);
            // A cancelled result with zero duration is read as another boost already running, so
            // only the summary changes.
            if (r.Cancelled && r.Duration == System.TimeSpan.Zero) { g.Summary = "A boost is already running."; return; }
            // After a boost the group is either Warn or Good, never Attention. For example, 85%
            // after the boost gives Good.
            g.Severity = r.RamAfterPercent >= 90 ? Severity.Warn : Severity.Good;
            g.Summary = $"Memory {r.RamBeforePercent}% → {r.RamAfterPercent}%, freed {Fmt.Bytes(r.FreedRamBytes)}.";
        };
        return g;
    }

    // ------------------------------------------------------------------------ smart boost

    private static HealthGroup Smart()
    {
        var g = new HealthGroup { Id = "smart", Title = "Smart boost" };
        if (SmartBoost.Enabled)
        {
            g.Summary = Premium.IsActive
                ? "On. Belrivel frees memory when it runs low and you are away."
                : "On. It runs while Premium is active.";
        }
        else
        {
            g.Severity = Severity.Attention;
            g.Summary = "Off (the default). Turn it on and Belrivel frees memory by itself when it runs low, " +
                        "only while you are away; browsers and call apps are never touched.";
            g.ProceedLabel = "Turn on";
            // Switches the setting on and rewrites the group in place, removing the action so it
            // reads as finished.
            g.Proceed = (_, _) => { SmartBoost.Enabled = true; g.Severity = Severity.Good; g.Summary = "On. Belrivel frees memory when it runs low and you are away."; g.ProceedLabel = null; g.Proceed = null; return Task.CompletedTask; };
        }
        return g;
    }

    // ------------------------------------------------------------------------ security shortcut

    private static HealthGroup Security() => new()
    {
        Id = "security",
        Title = "Viruses and threats",
        Severity = Severity.Attention,
        Summary = "Virus and threat checks live in Scan for Threats.",
        ProceedLabel = "Open Scan for Threats",
        Proceed = Go("scan")
    };

    /// <summary>
    /// Builds a proceed action that ignores progress and cancellation and just navigates. It is
    /// qualified as Navigator.Go because this method's own name would otherwise shadow the
    /// statically imported one.
    /// </summary>
    private static System.Func<IProgress<string>, CancellationToken, Task> Go(string page)
        => (_, _) => { Navigator.Go(page); return Task.CompletedTask; };
}
