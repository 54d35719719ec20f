/*
 * Shows a card listing each browser's home page, new-tab and search entries, read through
 * BrowserStartPages and flagged by severity. It also offers buttons to remove forced policy
 * values, restore the last removal, or open the browser's own reset page. The first Loaded event
 * triggers one read on a worker thread, and Render then rebuilds the whole card from scratch.
 * Every action ends by calling RefreshAsync with an optional status message, so the card is
 * re-read and redrawn after each change. Removals and restores first ask for confirmation;
 * declining leaves the card as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Boost;

/// <summary>Browser start pages & search engines — the "Home page & search" card. Only forced
/// (policy) settings can be changed; everything else is reset per browser in-app.</summary>
internal sealed class BrowserStartView : UserControl
{
    /// <summary>
    /// WPF can raise Loaded more than once for the same control; this flag limits the automatic
    /// read to the first time.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// After the first read this holds a single card; both Render and the error path clear it
    /// before adding a new one.
    /// </summary>
    private readonly StackPanel _root = new();

    public BrowserStartView()
    {
        Content = _root;
        Margin = new Thickness(0, 4, 0, 0);
        // Placeholder that stays until the first read replaces it with the real card or the error
        // card.
        _root.Children.Add(Ui.Card(Ui.Text("Reading your browsers' home page and search settings…", "Belrivel.Muted")));

        Loaded += async (_, _) =>
        {
            if (_loaded) return;
            _loaded = true;
            await RefreshAsync();
        };
    }

    /// <summary>
    /// The message appears under the lead text, and error picks the Danger colour instead of Safe.
    /// Both reads run in one Task.Run so registry and file access stay off the UI thread; the await
    /// resumes on the calling UI thread, which lets Render touch controls.
    /// </summary>
    private async Task RefreshAsync(string? message = null, bool error = false)
    {
        List<StartPageEntry> entries;
        List<BrowserTarget> installed;
        try
        {
            (entries, installed) = await Task.Run(() =>
                (BrowserStartPages.ReadAll(), BrowserStartPages.Targets.Where(BrowserStartPages.Installed).ToList()));
        }
        catch (Exception ex)
        {
            // On failure any status message passed in, such as a removal result, is dropped and
            // only the error card is shown.
            Log.Error("boost.startpages.view", ex);
            _root.Children.Clear();
            _root.Children.Add(Ui.Card(Ui.Text("Belrivel couldn't read your browsers' settings.", "Belrivel.Muted")));
            return;
        }
        Render(entries, installed, message, error);
    }

    private void Render(List<StartPageEntry> entries, List<BrowserTarget> installed, string? message, bool error)
    {
        _root.Children.Clear();

        // The highest entry severity drives the header chip and the card tint; with no entries it
        // is Safe. For example, any entry at Risky or above gives a "Hijacked?" chip and a
        // Risky-tinted card, while a highest severity between Caution and Risky gives "Check".
        var top = entries.Count == 0 ? Severity.Safe : entries.Max(e => e.Severity);
        bool concern = top >= Severity.Caution;
        var chip = concern ? Ui.Chip(top >= Severity.Risky ? "Hijacked?" : "Check", top >= Severity.Risky ? Severity.Risky : Severity.Caution)
                           : Ui.Chip("Looks fine", Severity.Safe);
        chip.Margin = new Thickness(0);
        var header = Ui.Row(Ui.Text("Home page & search", "Belrivel.CardTitle"), chip);

        var lead = Ui.Text("Adware often changes the page your browser opens and the search engine it uses, and locks them with a policy so you can't change them back. Belrivel checks Chrome, Edge, Brave and Firefox.", "Belrivel.Muted");
        lead.TextWrapping = System.Windows.TextWrapping.Wrap;
        lead.Margin = new Thickness(0, 4, 0, 6);
        var content = Ui.Stack(header, lead);

        if (!string.IsNullOrEmpty(message))
        {
            var m = Ui.Text(message, "Belrivel.Muted");
            m.TextWrapping = System.Windows.TextWrapping.Wrap;
            m.SetResourceReference(TextBlock.ForegroundProperty, error ? "Belrivel.Danger" : "Belrivel.Safe");
            content.Children.Add(Ui.Margin(m, 0, 0, 0, 6));
        }

        if (installed.Count == 0)
            content.Children.Add(Ui.Text("No Chrome, Edge, Brave or Firefox profile was found for your account.", "Belrivel.Muted"));

        // Installed browsers come first, then any target that is not installed but still has
        // entries, such as a leftover policy. Such a browser gets remove and restore buttons but
        // no reset button, because of the Installed check further down.
        foreach (var b in installed.Concat(BrowserStartPages.Targets.Where(t => !installed.Contains(t) && entries.Any(e => e.BrowserKey == t.Key))))
        {
            var own = entries.Where(e => e.BrowserKey == b.Key).ToList();
            content.Children.Add(Ui.Divider(10));
            var head = Ui.Text(b.Name, "Belrivel.Body");
            head.FontWeight = System.Windows.FontWeights.SemiBold;
            head.Margin = new Thickness(0, 8, 0, 4);
            content.Children.Add(head);

            // A browser with no entries is shown as running with its own defaults.
            if (own.Count == 0)
                content.Children.Add(Ui.Text("Opens its own new-tab page and the search engine it came with.", "Belrivel.Muted"));

            foreach (var e in own)
            {
                // Entries read from a policy get a "(forced)" suffix so they stand apart from
                // ordinary profile settings.
                var kind = Ui.Text(BrowserStartPages.KindLabel(e.Kind) + (e.Source == StartPageSource.Policy ? " (forced)" : ""), "Belrivel.Muted");
                kind.Width = 150;
                var valueTb = Ui.Line(e.Url, "Belrivel.Body");
                valueTb.ToolTip = e.Url + "\n" + e.Where;
                // The labels follow BrowserStartPages.Classify: Suspicious is labelled "Policy", so a
                // forced value that isn't flagged as bad still gets a visible mark, and Warn "Unknown".
                var pill = Ui.Chip(e.Severity >= Severity.Risky ? "Risky" : e.Severity == Severity.Warn ? "Unknown"
                                   : e.Severity == Severity.Suspicious ? "Policy" : "OK", e.Severity, filled: true);
                // The full verdict text is only available on hover; the pill itself shows a short
                // label.
                pill.ToolTip = e.Verdict;

                var grid = Ui.Columns("auto", "*", "auto");
                grid.Children.Add(Ui.At(kind, 0));
                grid.Children.Add(Ui.At(valueTb, 1));
                grid.Children.Add(Ui.At(pill, 2));
                grid.Margin = new Thickness(0, 2, 0, 2);
                content.Children.Add(grid);
            }

            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The account (HKCU) and machine (HKLM) policy locations are checked separately, and
            // each one found adds its own remove button. The machine button is labelled "Remove
            // for all users" only when both exist, so the two buttons read differently.
            bool userPolicy = BrowserStartPages.HasPolicies(Registry.CurrentUser, b.PolicyKey, b.Firefox);
            bool machinePolicy = BrowserStartPages.HasPolicies(Registry.LocalMachine, b.PolicyKey, b.Firefox);
            string key = b.Key;

            if (userPolicy)
                actions.Children.Add(Ui.Margin(Ui.Small("Remove forced settings", "Belrivel.PrimaryButton", async () => await RemoveUserAsync(b)), 0, 0, 8, 6));
            if (machinePolicy)
                actions.Children.Add(Ui.Margin(Ui.Small(userPolicy ? "Remove for all users" : "Remove forced settings", "Belrivel.PrimaryButton",
                    async () => await RemoveMachineAsync(b)), 0, 0, 8, 6));

            // The account-scope restore button is added before the all-users one. LastRemoval
            // returning null means there is nothing saved to put back, and that button is skipped.
            foreach (bool machine in new[] { false, true })
            {
                var last = BrowserStartPages.LastRemoval(key, machine);
                if (last is null) continue;
                string scope = machine ? "all users" : "your account";
                var restore = Ui.Small(machine ? "Restore for all users" : "Restore removed settings", "Belrivel.SecondaryButton",
                    async () => await RestoreAsync(b, machine, last, scope));
                restore.ToolTip = $"Put back what Belrivel removed on {last.WhenUtc.ToLocalTime():g}";
                actions.Children.Add(Ui.Margin(restore, 0, 0, 8, 6));
            }

            if (BrowserStartPages.Installed(b))
                actions.Children.Add(Ui.Margin(Ui.Small(b.Firefox ? "Open " + b.Name + " home settings" : "Reset " + b.Name + " settings", "Belrivel.SecondaryButton",
                    async () =>
                    {
                        // Only a failed open refreshes the card, with an error message; on success
                        // the card stays as it is.
                        if (!BrowserStartPages.OpenReset(key))
                            await RefreshAsync($"Could not open {b.Name}.", error: true);
                    }), 0, 0, 0, 6));

            // The action row is added only when at least one button made it in.
            if (actions.Children.Count > 0) content.Children.Add(actions);
        }

        var hint = Ui.Text("Resetting in the browser restores its start page, new-tab page and search engine, turns off extensions and clears cookies. Your bookmarks, history and saved passwords stay.", "Belrivel.Muted");
        hint.TextWrapping = System.Windows.TextWrapping.Wrap;
        hint.FontSize = 12;
        content.Children.Add(Ui.Margin(hint, 0, 10, 0, 0));

        var refresh = Ui.Small("Check again", "Belrivel.SecondaryButton", async () => await RefreshAsync());
        content.Children.Add(Ui.Margin(refresh, 0, 8, 0, 0));

        // When there is a concern the content sits in a soft card tinted Risky or Caution,
        // matching the header chip; otherwise it uses a plain card.
        _root.Children.Add(concern ? Ui.SoftCard(content, top >= Severity.Risky ? Severity.Risky : Severity.Caution) : Ui.Card(content));
    }

    /// <summary>
    /// Preview lists the exact policy entries to delete. When it finds none, no dialog is shown and
    /// the card refreshes with an explanatory note instead.
    /// </summary>
    private async Task RemoveUserAsync(BrowserTarget target)
    {
        var parts = BrowserStartPages.Preview(target.Key, machine: false);
        if (parts.Count == 0)
        {
            await RefreshAsync($"{target.Name} has no forced home page or search settings for your account.");
            return;
        }
        if (!Ui.ConfirmChange(this, "Remove forced settings",
                $"Belrivel will delete these policy entries that force the home page / search engine of {target.Name} for your account:\n{BrowserStartPages.DescribeParts(parts)}\n\nOther policies stay. Belrivel saves an exact copy first.\nIf your workplace manages this PC, ask your IT team first.",
                canUndo: Ui.CanUndo("Restore button here"), machineWide: false)) return;

        // The account removal is called synchronously on the UI thread, unlike the awaited machine
        // variant. Its ok flag picks the message colour.
        var (ok, msg) = BrowserStartPages.RemoveUserPolicies(target.Key);
        await RefreshAsync(msg, error: !ok);
    }

    private async Task RemoveMachineAsync(BrowserTarget target)
    {
        // This mirrors RemoveUserAsync, but for machine-wide policies; the removal itself is
        // awaited.
        var parts = BrowserStartPages.Preview(target.Key, machine: true);
        if (parts.Count == 0)
        {
            await RefreshAsync($"{target.Name} has no forced home page or search settings for all users.");
            return;
        }
        if (!Ui.ConfirmChange(this, "Remove forced settings for all users",
                $"Belrivel will delete these policy entries that force the home page / search engine of {target.Name} for everyone on this PC:\n{BrowserStartPages.DescribeParts(parts)}\n\nOther policies stay. Belrivel saves an exact copy first (in a folder only administrators can open).\nIf your workplace manages this PC, ask your IT team first.",
                canUndo: Ui.CanUndo("Restore button here"), machineWide: true)) return;

        var (ok, msg) = await BrowserStartPages.RemoveMachinePoliciesAsync(target.Key);
        await RefreshAsync(msg, error: !ok);
    }

    private async Task RestoreAsync(BrowserTarget target, bool machine, SystemChange last, string scope)
    {
        // Detail is the text recorded when the entries were removed. The two Replace calls strip
        // either form of its trailing undo hint, so the dialog lists only what comes back. An
        // empty canUndo is passed because this restore offers no undo of its own.
        if (!Ui.ConfirmChange(this, "Restore forced settings",
                $"Belrivel will put back the {target.Name} policy entries it removed for {scope} on {last.WhenUtc.ToLocalTime():d MMM yyyy HH:mm}, exactly as they were:\n"
                + last.Detail.Replace("\nUndo puts back the exact values from the copy Belrivel saved (administrator approval needed).", "")
                              .Replace("\nUndo puts back the exact values from the copy Belrivel saved.", "")
                + "\n\nThe forced home page / search engine comes back in " + target.Name + ".",
                canUndo: "", machineWide: machine)) return;

        // The undo is looked up by the recorded change Id. On failure the message names the likely
        // cause for each scope, and the card is refreshed either way.
        bool ok = await SystemChanges.UndoAsync(last.Id);
        string msg = ok ? $"Restored the forced {target.Name} settings for {scope}. Restart {target.Name} to see them."
                        : "Could not restore the " + target.Name + " settings" + (machine ? " (administrator approval declined or the saved copy is missing)." : " (the saved copy is missing or damaged).");
        await RefreshAsync(msg, error: !ok);
    }
}
