using Belrivel.Core;

namespace Belrivel.Shield;

/// <summary>
/// Web Shield: blocks known phishing/malware sites on every browser and app by writing them to the
/// Windows hosts file (domains that never resolve in any browser, a VPN, or a phone tether), plus
/// Safe DNS via Cloudflare 1.1.1.2. No browser extension, no proxy, no traffic inspection.
/// </summary>
public static class WebShield
{
    const string KEnabled = "shield.enabled", KAllow = "shield.allow", KAds = "shield.block_ads", KDns = "shield.dns";
    const string KLapseDay = "shield.lapse_undo_day";

    public const string HostsTask = "shield.hosts";
    public const string HostsUndoTask = "shield.hosts_undo", DnsTask = "shield.dns", DnsUndoTask = "shield.dns_undo",
                        UninstallUndoTask = "shield.uninstall_undo";
    public const string AreaWeb = "Web Shield", AreaDns = "Safe DNS";
    public const string ManualHostsReset =
        "Web Shield: open Notepad as administrator, open C:\\Windows\\System32\\drivers\\etc\\hosts and delete "
        + "the lines from \"# >>> Belrivel Web Shield (do not edit)\" down to \"# <<< Belrivel Web Shield\", then save.";
    public const string ManualDnsReset =
        "Safe DNS: Settings > Network & internet > your Wi-Fi or Ethernet > Hardware properties > DNS server "
        + "assignment > Edit > Automatic (DHCP) (or the servers you used before, if you had typed them in yourself).";
    /// <summary>A feed older than this is flagged as stale in the UI.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(3);

    public static event EventHandler? Changed;

    /// <summary>What the user wants (the hosts block itself lives in the system file, and is the truth).</summary>
    public static bool Wanted { get => Settings.Get(KEnabled, false); private set => Settings.Set(KEnabled, value); }
    /// <summary>Also block ads & trackers (page-level tracking domains).</summary>
    public static bool BlockAds { get => Settings.Get(KAds, false); set { Settings.Set(KAds, value); Raise(); } }
    public static bool SafeDnsWanted => Settings.Get(KDns, false);

    /// <summary>Live, from the hosts file: what is in place right now.</summary>
    public static HostsEditor.SectionInfo State { get; private set; } = new(false, Array.Empty<string>(), null);

    /// <summary>The local copy of the hosts file from before the LAST change - the one Restore puts back.
    /// It's kept even when the block is off (it holds the original - or, after an uninstall, the
    /// user's - file). Null before Belrivel has changed the file.</summary>
    public static HostsEditor.BackupInfo? HostsBackup() => HostsEditor.ReadBackupInfo();

    public static IReadOnlyCollection<string> AllowList => Settings.Get(KAllow, new List<string>());

    public static void SetAllowed(string domain, bool allowed)
    {
        var d = HostName.Normalise(domain, lenient: true);
        if (d is null) return;
        var set = new SortedSet<string>(AllowList, StringComparer.Ordinal);
        if (allowed) set.Add(d); else set.Remove(d);
        Settings.Set(KAllow, set.ToList());
        Raise();
    }

    public static bool IsAllowed(string domain) => HostName.MatchesAny(domain, AllowList.ToHashSet());

    // ---- what would be written (pure) ------------------------------------------------

    /// <summary>The domains that should be in the hosts file, given the current toggles. Pure: feed in.</summary>
    public static List<string> DesiredDomains(ThreatFeed feed)
    {
        var allow = AllowList.ToHashSet(StringComparer.Ordinal);
        var ads = BlockAds;
        return feed.Kinds
            .Where(kv => (ads || kv.Value != "ADS") && HostName.IsValid(kv.Key))
            .Where(kv => !SafeList.IsSafe(kv.Key) && !HostName.MatchesAny(kv.Key, allow))
            .Select(kv => kv.Key)
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The feed's domains that the never-block list stops Belrivel Shield blocking right now.</summary>
    public static List<string> SafeListExclusions(ThreatFeed feed)
        => feed.Kinds.Keys.Where(SafeList.IsSafe).OrderBy(d => d, StringComparer.Ordinal).ToList();

    /// <summary>
    /// True when a feed is loaded and it differs from what's in the hosts file (the Belrivel files were hand-edited,
    /// the computed domain set is stale, or the user flipped the ads-blocking toggle without re-applying).
    /// </summary>
    public static bool UpdateReady { get; private set; }

    public static void RefreshState()
    {
        State = HostsEditor.ReadCurrent();
        UpdateReady = State.Present && ThreatFeed.Current is { } f
                      && !State.Domains.ToHashSet(StringComparer.Ordinal).SetEquals(DesiredDomains(f));
        Raise();
    }

    /// <summary>The verified feed on disk is older than <see cref="StaleAfter"/>, or there is none. Meaningless while off.</summary>
    public static bool IsStale => State.Present && IsFeedOld(ThreatFeed.VerifiedAt, DateTime.Now);

    internal static bool IsFeedOld(DateTime? verifiedAtLocal, DateTime nowLocal) =>
        verifiedAtLocal is not { } v || nowLocal - v > StaleAfter;

    /// <summary>How old the verified list is, in whole days (0 when there is no verified list).</summary>
    public static int FeedAgeDays =>
        ThreatFeed.VerifiedAt is { } v ? Math.Max(0, (int)(DateTime.Now - v).TotalDays) : 0;

    /// <summary>Write the wanted list (fetching it first), or remove it, via elevation.</summary>
    public static async Task<(bool ok, string message)> ApplyAsync(bool on, CancellationToken ct = default)
    {
        try
        {
            await Task.Run(RefreshState, ct).ConfigureAwait(false);
            var before = State;
            List<string>? list = null;
            var domainsArg = "-";
            if (on)
            {
                var feed = await ThreatFeed.LoadAsync(ct, true).ConfigureAwait(false);
                if (ThreatFeed.LastCheck == FeedCheck.Offline && before.Present)
                    return (false, ThreatFeed.VerifiedAt is { } checkedAt
                        ? $"Could not reach threatfeed.example to check for a newer list - Web Shield keeps the list checked on "
                          + $"{checkedAt:d MMM, HH:mm}. Check your internet connection and try again."
                        : "Could not reach threatfeed.example to check for a newer list. Check your internet connection and try again.");
                if (ThreatFeed.LastCheck == FeedCheck.Unverified && before.Present)
                    return (false, "The newer list from threatfeed.example did not carry a valid signature, so it was not used. "
                                   + "Web Shield keeps the last verified list.");
                if (feed is null || feed.Kinds.Count == 0)
                    return (false, ThreatFeed.LastCheck == FeedCheck.Unverified
                        ? "Update could not be verified - the blocked-sites list from threatfeed.example did not carry a valid signature, so it was not used. "
                          + "Try again later."
                        : "The blocked-sites list could not be downloaded. Check your internet connection and try again.");
                list = DesiredDomains(feed);
                if (list.Count == 0) return (false, "Nothing to block: every site on the list is allowed by you or on the never-block list.");
                if (list.Count > HostsEditor.MaxEntries)
                    return (false, $"The list has {list.Count:N0} sites, more than the {HostsEditor.MaxEntries:N0} the hosts file can safely hold. Turn off \"Also block ads & trackers\" and try again.");
                if (before.Present && before.Domains.ToHashSet(StringComparer.Ordinal).SetEquals(list))
                {
                    // The list on disk is already what's wanted - nothing to re-write, just make the intent match the state.
                    Wanted = true;
                    await Task.Run(RefreshState, ct).ConfigureAwait(false);
                    ProtectionHub.RequestRefresh();
                    Log.Write("shield", $"update clicked: list v{feed.Version} already applied - up to date");
                    return (true, $"Web Shield is up to date - checked just now (list version {feed.Version}, {before.Domains.Count:N0} dangerous sites blocked).");
                }
                domainsArg = await Task.Run(() => PrepareList(list, feed), ct).ConfigureAwait(false);
            }
            else if (!before.Present)
            {
                Wanted = false;
                return (true, "Web Shield is already off.");
            }

            var code = await Elevation.RunAsync(HostsTask, on ? (before.Present ? new[] { "refresh", domainsArg } : new[] { "on", domainsArg }) : new[] { "off" }).ConfigureAwait(false);
            if (code != 0) return (false, Failure(code, "the hosts file"));
            Wanted = on;
            await Task.Run(RefreshState, ct).ConfigureAwait(false);
            RecordHostsChange(on, before, State);
            ProtectionHub.RequestRefresh();
            Analytics.Event("shield_" + (on ? "on" : "off"));
            return (true, on ? $"Web Shield is on - {State.Domains.Count:N0} dangerous sites blocked." : "Web Shield is off. The blocked list was removed from the hosts file.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log.Error("shield.apply", ex); return (false, "Something went wrong: " + ex.Message); }
    }

    /// <summary>Undo says where the file went: "Web Shield turned on" (the block added), "Web Shield list updated" (refreshed),
    /// "Web Shield turned off" (removed - that revert entry is itself the undo). Only what changed.</summary>
    static void RecordHostsChange(bool on, HostsEditor.SectionInfo before, HostsEditor.SectionInfo after)
    {
        try
        {
            if (on && !before.Present)
            {
                SystemChanges.Record(AreaWeb, "Web Shield turned on",
                    $"Belrivel added its marked block ({after.Domains.Count:N0} dangerous sites) to the hosts file (C:\\Windows\\System32\\drivers\\etc\\hosts). "
                    + "Nothing else in the file was changed. Undo removes only the Belrivel block.",
                    HostsUndoTask, new[] { "off" }, true);
            }
            else if (on)
            {
                var old = before.Domains.ToHashSet(StringComparer.Ordinal);
                var added = after.Domains.Count(d => !old.Contains(d));
                var removed = old.Count - (after.Domains.Count - added);
                SystemChanges.Record(AreaWeb, "Web Shield list updated",
                    $"The Belrivel block in the hosts file was updated: {added:N0} sites added, {removed:N0} removed ({after.Domains.Count:N0} now). "
                    + "Undo removes the Belrivel block (Web Shield off).",
                    HostsUndoTask, new[] { "off" }, true);
            }
            else
            {
                SystemChanges.Record(AreaWeb, "Web Shield turned off",
                    "Belrivel removed its block from the hosts file; nothing else in the file was changed. "
                    + "This is itself the undo of turning it on - to block the sites again, turn Web Shield on.",
                    null, Array.Empty<string>(), false);
            }
        }
        catch (Exception ex) { Log.Error("shield.journal", ex); }
    }

    /// <summary>Restore the hosts file from the Belrivel backup kept on the PC (the copy written right
    /// before Belrivel's last change - e.g. the file as it was before an uninstall's undo). The backup may be
    /// a day old by now: this puts back the file as it was *then*, even if the user has edited the rest
    /// since, so the dialog and this message say exactly that. Undo puts back the file as it was before the restore.</summary>
    public static async Task<(bool ok, string message)> RestoreHostsBackupAsync()
    {
        try
        {
            var info = await Task.Run(HostsBackup).ConfigureAwait(false);
            if (info is null) return (false, "There is no saved copy of the hosts file to restore.");

            var code = await Elevation.RunAsync(HostsTask, new[] { "restore_backup", info.Hash }).ConfigureAwait(false);
            if (code != 0) return (false, Failure(code, "the hosts file"));

            await Task.Run(RefreshState).ConfigureAwait(false);
            Wanted = State.Present;

            var after = await Task.Run(HostsBackup).ConfigureAwait(false);
            try
            {
                SystemChanges.Record(AreaWeb, "Hosts file restored from the Belrivel backup",
                    $"The hosts file was put back to the copy Belrivel saved on {info.WrittenUtc.ToLocalTime():d MMM yyyy, HH:mm}, "
                    + "right before its last change. Undo puts back the file as it was before this restore.",
                    after is null ? null : HostsUndoTask, after is null ? Array.Empty<string>() : new[] { "restore_backup", after.Hash }, true);
            }
            catch (Exception ex) { Log.Error("shield.journal", ex); }

            ProtectionHub.RequestRefresh();
            Analytics.Event("shield_hosts_restore");
            return (true, "The hosts file was restored from the copy saved before Belrivel's last change.");
        }
        catch (Exception ex) { Log.Error("shield.restore", ex); return (false, "Something went wrong: " + ex.Message); }
    }

    /// <summary>Turn Safe DNS on or off, via elevation.</summary>
    public static async Task<(bool ok, string message)> SetSafeDnsAsync(bool safe)
    {
        try
        {
            if (safe && await Task.Run(SafeDns.RefusalReason).ConfigureAwait(false) is { } refusal)
                return (false, refusal);
            var wasActive = await Task.Run(SafeDns.IsActive).ConfigureAwait(false);
            var code = await Elevation.RunAsync(DnsTask, new[] { safe ? "safe" : "auto" }).ConfigureAwait(false);
            if (code == -1) return (false, "Cancelled - Windows needs your OK to change the DNS setting. Nothing was changed.");
            if (code == SafeDns.ExitNoSafeBackup) return (false, "Belrivel could not save your current DNS servers first, so nothing was changed.");
            if (code == SafeDns.ExitManaged) return (false, "This PC is managed by an organisation (joined to a domain), so Safe DNS stays off. Nothing was changed.");
            if (code == SafeDns.ExitNoEligible) return (false, "The network in use is a VPN, a virtual adapter or a company network with its own DNS servers, so Safe DNS left it alone. Nothing was changed.");
            if (code == SafeDns.ExitNoInternetBefore) return (false, "Belrivel could not confirm that the internet works on this network (it may have a sign-in page). Sign in to the network first, then try again. Nothing was changed.");
            if (code == SafeDns.ExitRevertedNoInternet)
            {
                Settings.Set(KDns, false);
                Raise();
                return (false, "With Safe DNS the internet stopped working on this network (it may only allow its own DNS servers), "
                               + "so Belrivel put your previous DNS back straight away.");
            }
            if (code != 0) return (false, $"The DNS setting could not be changed (code {code}).");
            Settings.Set(KDns, safe);
            if (safe && !wasActive)
            {
                try
                {
                    SystemChanges.Record(AreaDns, "Safe DNS turned on",
                        "The DNS servers of the network adapters in use were set to Cloudflare's malware-blocking servers "
                        + "(1.1.1.2 / 1.0.0.2 and IPv6). "
                        + "Undo = \"Back to automatic\": each adapter gets back the servers it had before (or automatic DNS); "
                        + "adapters that no longer exist are skipped.",
                        DnsUndoTask, new[] { "auto" }, true);
                }
                catch (Exception ex) { Log.Error("shield.journal", ex); }
            }
            Raise();
            Analytics.Event("shield_dns_" + (safe ? "safe" : "auto"));
            return (true, safe ? "Safe DNS is on: Cloudflare now blocks known malware sites for every app on this PC." : "DNS is back to your previous setting.");
        }
        catch (Exception ex) { Log.Error("shield.dns", ex); return (false, "Something went wrong: " + ex.Message); }
    }

    static string PrepareList(IReadOnlyCollection<string> domains, ThreatFeed feed)
    {
        if (feed.RawJson is null || feed.RawSig is null) throw new InvalidOperationException("the list is not a verified feed");
        var dir = AppPaths.Cache;
        WriteAtomic(Path.Combine(dir, "shield_feed.json"), feed.RawJson);
        WriteAtomic(Path.Combine(dir, "shield_feed.json.sig"), feed.RawSig);
        var sb = new System.Text.StringBuilder(domains.Count * 24);
        foreach (var d in domains) sb.Append(d).Append('\n');
        var path = Path.Combine(dir, "shield_hosts.txt");
        WriteAtomic(path, System.Text.Encoding.ASCII.GetBytes(sb.ToString()));
        return path;
    }

    static void WriteAtomic(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    static string Failure(int code, string what) => code switch
    {
        -1 => "Cancelled - Windows needs your OK (the admin prompt) to change " + what + ". Nothing was changed.",
        Elevation.TimedOut => "No answer from the admin step - " + what + " may not have changed. Open Web Shield again to see the current state.",
        HostsEditor.ExitBadList => "The prepared list did not match the verified blocked-sites list, so nothing was changed. Press Refresh list and try again.",
        HostsEditor.ExitBackupInvalid => "The saved copy of the hosts file is missing or changed since it was offered, so nothing was restored.",
        HostsEditor.ExitNoSafeBackup => "Belrivel could not make its protected backup copy first, so " + what + " was not changed.",
        _ => $"Windows did not accept the change (code {code}). If your antivirus protects the hosts file, allow Belrivel and try again.",
    };

    // ---- background refresh -------------------------------------------------------------

    /// <summary>Called (throttled by the caller) from the app's tick: refresh the list and the state.
    /// Does nothing for a user without Premium.</summary>
    public static async Task BackgroundTickAsync(CancellationToken ct)
    {
        if (!Premium.IsActive) return;   // don't pull the threat feed for a user who is not entitled to it
        await ThreatFeed.LoadAsync(ct, false).ConfigureAwait(false);   // refreshes the verified list in the background
        RefreshState();
        if (Wanted && State.Present && UpdateReady)
        {
            // Only re-apply sections Belrivel already owns - do not silently blow away a user's manual hosts edits.
            Log.Write("shield", "update ready - waiting for the user to apply it");
        }
    }

    // ---- uninstall hook -----------------------------------------------------------------

    /// <summary>Uninstaller helper: remove Belrivel's hosts block and restore automatic DNS before files go.</summary>
    public static int HandleUninstallUndo(string[] args)
    {
        if (args.Length != 0) return 3;
        int hosts, dns;
        try { hosts = HostsEditor.HandleUndo(new[] { "off" }); }
        catch (Exception ex) { Log.Error("shield.uninstall", ex); hosts = 1; }
        try { dns = SafeDns.HandleUndo(new[] { "auto" }); }
        catch (Exception ex) { Log.Error("shield.uninstall", ex); dns = 1; }
        var exit = (hosts == 0 ? 0 : 1) | (dns == 0 ? 0 : 2);
        Log.Write("shield.uninstall", $"undo before uninstall: hosts exit {hosts}, dns exit {dns}");
        return exit == 0 ? 0 : 0x100 | exit;
    }

    /// <summary>Is anything Belrivel put into Windows at the moment: the hosts block, or Safe DNS on
    /// some adapter? Read-only - used to ask before an uninstall and to say what afterwards is left.</summary>
    public static (bool hosts, bool dns) LeftInWindows()
    {
        bool hosts = false, dns = false;
        try { hosts = HostsEditor.ReadCurrent().Present; } catch { }
        try { dns = SafeDns.AnyAdapterUsesSafeDns(); } catch { }
        return (hosts, dns);
    }

    /// <summary>The single undo before an uninstall: ONE admin prompt removes the hosts block
    /// and puts DNS server assignment back to automatic. Returns what could NOT be
    /// returned. The hosts file is judged by the on-disk truth, not by the settings flag - the two
    /// can disagree when the file was changed outside Belrivel.</summary>
    public static async Task<(bool hostsLeft, bool dnsLeft, string message)> UndoForUninstallAsync()
    {
        var (left, leftDns) = await Task.Run(LeftInWindows).ConfigureAwait(false);
        if (!left && !leftDns) return (false, false, "");

        int code;
        try { code = await Elevation.RunAsync(UninstallUndoTask, TimeSpan.FromMinutes(5), Array.Empty<string>()).ConfigureAwait(false); }
        catch (Exception ex) { Log.Error("shield.uninstall", ex); code = 1; }

        (left, leftDns) = await Task.Run(LeftInWindows).ConfigureAwait(false);
        if (!left) { try { Settings.Set(KEnabled, false); } catch { } }
        if (!leftDns) { try { Settings.Set(KDns, false); } catch { } }

        if (!left && !leftDns)
        {
            Log.Write("shield.uninstall", "hosts block and Safe DNS undone before uninstall");
            return (false, false, "");
        }
        var msg = (code == -1
                      ? "The Windows admin prompt was cancelled, so Belrivel could not undo its changes."
                      : $"Belrivel could not undo its changes (code {code}).")
                  + " Please reset by hand:\n"
                  + (left ? "• " + ManualHostsReset + "\n" : "")
                  + (leftDns ? "• " + ManualDnsReset : "");
        Log.Write("shield.uninstall", $"left after uninstall undo: hosts={left} dns={leftDns} (code {code})");
        return (left, leftDns, msg.TrimEnd());
    }

    /// <summary>One-shot at startup: when Premium has paused, the hosts block (written while active) keeps
    /// blocking - but the bundled list never refreshes, so it goes stale silently. Pull it, once per day,
    /// like every other paid feature. No-op when there is nothing in the hosts file.</summary>
    public static async Task RemoveBlockIfPremiumLapsedAsync()
    {
        try
        {
            if (!Premium.IsPaused) return;
            var present = await Task.Run(() => HostsEditor.ReadCurrent().Present).ConfigureAwait(false);
            if (!present) return;
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            if (Settings.Get(KLapseDay, "") == today) return;
            Settings.Set(KLapseDay, today);   // before the remove call, so it is tried only once a day
            Log.Write("shield", "Premium paused with the hosts block in place - removing it");
            var (ok, _) = await ApplyAsync(false).ConfigureAwait(false);
            if (ok)
                Notify.Show(NotifyKind.Info, "Web Shield turned off",
                    "Premium has ended, so Belrivel removed its block list from the Windows hosts file instead of leaving an old list in place.", "shield");
            else
                Notify.Show(NotifyKind.Warn, "Web Shield's old block list is still in Windows",
                    "Premium has ended. Open Web Shield and press Turn off to remove the block list, or "
                    + ManualHostsReset, "shield");
        }
        catch (Exception ex) { Log.Error("shield.lapse", ex); }
    }

    internal static void OnJournalChanged() => Task.Run(() =>
    {
        try { RefreshState(); ProtectionHub.RequestRefresh(); }
        catch (Exception ex) { Log.Error("shield.journal", ex); }
    });

    static void Raise() => Changed?.Invoke(null, EventArgs.Empty);
}
