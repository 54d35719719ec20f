namespace Belrivel.Passwords.Sync;

/// <summary>Merge and conflict resolution for synced vault items.
///
/// The better copy wins. If the losing copy holds a different, non-empty password that the winner's
/// history does not have yet, that password is added to the winner's history.</summary>
public static class SyncMerge
{
    /// <summary>Cap on how much a full resync can remove. Applied only to <see cref="MergeResult.MissingOnServer"/>—
    /// items this device had already seen, absent from everything just fetched—never to new edits or
    /// deletes. At most 20% of the live local items (never fewer than 5) may be removed, and if the
    /// relay returned nothing at all it is read as unavailable, not as an instruction to clear.</summary>
    public const double SafetyShare = 0.2;

    // 180 days
    private const long TombstoneTtlMs = 15_552_000_000L;

    /// <summary>Orders two copies of an item: by updated, then dev, then deleted, then by their
    /// canonical encoding. The greater copy wins.</summary>
    public static int Compare(VaultItem a, VaultItem b)
    {
        // Every device must pick the same winner for the same pair, so each tie-break has to be
        // deterministic.
        int c = a.Updated.CompareTo(b.Updated);
        if (c != 0)
        {
            return c;
        }
        c = string.CompareOrdinal(a.Dev, b.Dev);
        if (c != 0)
        {
            return c;
        }
        // With the same stamp and device, true sorts above false, so a tombstone beats a live
        // copy.
        c = a.Deleted.CompareTo(b.Deleted);
        if (c != 0)
        {
            return c;
        }
        // Ordinal comparison of the base64 encoding gives a total order even when every field but
        // content matches.
        return string.CompareOrdinal(Canonical(a), Canonical(b));
    }

    /// <summary>Canonical encoding of an item, used as the last tie-break.</summary>
    private static string Canonical(VaultItem it)
    {
        try
        {
            return Convert.ToBase64String(SyncCodec.Encode(it));
        }
        catch (SyncFormatException)
        {
            // an item the codec rejects sorts as empty content; never fatal inside a comparator
            return "";
        }
    }

    /// <summary>
    /// The result starts as a copy of local, so remote items only ever add or replace entries and
    /// never remove them.
    /// </summary>
    public static MergeResult Merge(
        IReadOnlyDictionary<string, VaultItem> local,
        IEnumerable<VaultItem> remote,
        string selfDev,
        SyncClock clock)
    {
        MergeResult r = new();
        foreach (KeyValuePair<string, VaultItem> kvp in local)
        {
            r.Items[kvp.Key] = kvp.Value;
        }

        foreach (VaultItem rem in remote)
        {
            // converge the clock past every remote record, not just winners
            clock.Observe(rem.Updated);
            if (!r.Items.TryGetValue(rem.Id, out VaultItem? cur))
            {
                r.Items[rem.Id] = rem;
                // A new tombstone is stored so the delete is remembered, but it is not counted as
                // an add.
                if (!rem.Deleted)
                {
                    r.Added++;
                }
                continue;
            }
            if (cur.SameContent(rem))
            {
                continue; // idempotent re-pull: never a conflict
            }
            // Strictly greater: if remote and local compare equal, the local copy is kept.
            bool remoteWins = Compare(rem, cur) > 0;
            VaultItem keep = remoteWins ? rem : cur;
            VaultItem lose = remoteWins ? cur : rem;
            // a tombstone or empty password must never enter history as a recoverable password
            if (!keep.Deleted && !lose.Deleted && lose.Password.Length > 0 && lose.Password != keep.Password
                && !keep.History.Any(h => h.Password == lose.Password))
            {
                // Folding in the loser's password changes the item. It gets a fresh stamp from
                // this device, so it outranks both copies and is pushed back to the server.
                keep = keep with
                {
                    History = AddHistory(keep.History, new PasswordHistoryEntry(lose.Password, lose.Updated)),
                    Updated = clock.Next(Math.Max(keep.Updated, lose.Updated)),
                    Dev = selfDev,
                };
                r.Conflicts++;
                r.ToPush.Add(rem.Id);
            }
            else if (!remoteWins)
            {
                // The local copy beat the server's, so the server still needs it.
                r.ToPush.Add(rem.Id);
            }
            // Counters describe how the local view changed. When the local copy was kept
            // unchanged, nothing is counted.
            if (!ReferenceEquals(keep, cur))
            {
                if (keep.Deleted && !cur.Deleted)
                {
                    r.Deleted++;
                }
                else if (!keep.Deleted && cur.Deleted)
                {
                    r.Added++;
                }
                else if (!keep.Deleted)
                {
                    r.Updated++;
                }
            }
            r.Items[rem.Id] = keep;
        }

        return r;
    }

    /// <summary>Merges the server's full item list into the local one and removes local items missing
    /// from the server, unless that would remove more than <see cref="SafetyShare"/> allows; then
    /// <see cref="MergeResult.SafetyStop"/> is set and nothing is removed.</summary>
    public static MergeResult FullResync(
        IReadOnlyDictionary<string, VaultItem> local,
        IReadOnlyCollection<VaultItem> remoteAll,
        long lastSyncAt,
        string selfDev,
        SyncClock clock)
    {
        // Merge never removes anything. The removals below are decided separately, against the
        // server's full id set.
        MergeResult r = Merge(local, remoteAll, selfDev, clock);
        HashSet<string> remoteIds = new(remoteAll.Select(x => x.Id), StringComparer.Ordinal);
        // Local rows missing from the server are pushed again unless they were already reconciled at the
        // last sync: such an old tombstone is dropped, such an old live item counts as missing on the
        // server. If we never synced, every such row is pushed.
        foreach (KeyValuePair<string, VaultItem> e in local)
        {
            if (remoteIds.Contains(e.Key))
            {
                continue;
            }
            VaultItem it = e.Value;
            if (it.Deleted)
            {
                if (lastSyncAt <= 0 || it.Updated > lastSyncAt)
                {
                    r.ToPush.Add(e.Key);
                }
                else
                {
                    r.Items.Remove(e.Key);
                }
                continue;
            }
            // Live rows changed since the last sync are treated as local edits and pushed. They
            // are never candidates for removal.
            if (lastSyncAt <= 0 || it.Updated > lastSyncAt)
            {
                r.ToPush.Add(e.Key);
            }
            else
            {
                r.MissingOnServer.Add(e.Key);
            }
        }
        // The cap is based on live local items before the merge. For example, 40 live items give
        // max(5, floor(8)) = 8 removals. 10 live items give max(5, 2) = 5.
        int localLive = local.Values.Count(x => !x.Deleted);
        int maxRemovals = Math.Max(5, (int)Math.Floor(localLive * SafetyShare));
        // An empty server list blocks any removal at all, even one that would fit under the cap.
        if (r.MissingOnServer.Count > maxRemovals || (remoteAll.Count == 0 && r.MissingOnServer.Count > 0))
        {
            r.SafetyStop = true; // a falsely empty relay must not reset this device
            // The merged items and the push list are still returned. Only the removals are
            // skipped.
            return r;
        }
        foreach (string id in r.MissingOnServer)
        {
            r.Items.Remove(id);
        }
        r.Deleted += r.MissingOnServer.Count;
        return r;
    }

    /// <summary>The local half of saving an edit: the previous password moves to history, and the result
    /// is stamped with a clock value ahead of the record it replaces.</summary>
    public static VaultItem LocalEdit(VaultItem? current, VaultItem edited, string selfDev, SyncClock clock)
    {
        // A missing or deleted current record contributes its history unchanged. Only a live,
        // non-empty password is moved into history.
        IReadOnlyList<PasswordHistoryEntry> history = current?.History ?? [];
        if (current is not null && !current.Deleted && current.Password.Length > 0
            && current.Password != edited.Password
            && !history.Any(h => h.Password == current.Password))
        {
            history = AddHistory(history, new PasswordHistoryEntry(current.Password, current.Updated));
        }
        // Switching back to an old password takes it out of history, so the current password never
        // also appears as a past one.
        history = [.. history.Where(h => h.Password != edited.Password)];
        // The stamp is ahead of the replaced record's, so this edit wins Compare against it.
        long now = clock.Next(current?.Updated ?? 0);
        return edited with
        {
            Id = current?.Id ?? edited.Id,                                      // an edit never moves an item
            Created = current is { Deleted: false, Created: > 0 } ? current.Created // from the record we changed
                : edited.Created > 0 ? edited.Created : now,
            Updated = now,
            Dev = selfDev,
            Deleted = false,
            History = history,
        };
    }

    /// <summary>
    /// The tombstone is stamped ahead of the live record, so the delete beats that copy when
    /// merged.
    /// </summary>
    public static VaultItem LocalDelete(VaultItem current, string selfDev, SyncClock clock) =>
        current.ToTombstone(clock.Next(current.Updated), selfDev);

    /// <summary>Removes expired tombstones from the in-memory map;
    /// returns the number swept (callers persist when &gt; 0).</summary>
    public static int PruneTombstones(IDictionary<string, VaultItem> items, long nowMs)
    {
        // Strictly older than the TTL. A tombstone exactly at the limit is kept.
        List<string> stale = items.Where(kv => kv.Value.Deleted && nowMs - kv.Value.Updated > TombstoneTtlMs)
            .Select(kv => kv.Key).ToList();
        foreach (string id in stale)
        {
            items.Remove(id);
        }
        return stale.Count;
    }

    /// <summary>
    /// The new entry replaces any older entry with the same password. The list is then sorted
    /// newest first by Updated and cut to five, so the entry just added can itself be dropped if it
    /// is older than five others.
    /// </summary>
    private static IReadOnlyList<PasswordHistoryEntry> AddHistory(IReadOnlyList<PasswordHistoryEntry> h, PasswordHistoryEntry e) =>
        new[] { e }.Concat(h.Where(x => x.Password != e.Password)).OrderByDescending(x => x.Updated).Take(5).ToList();
}
