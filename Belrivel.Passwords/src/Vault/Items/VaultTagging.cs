using System.Collections.Generic;
using System.Linq;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault.Format;

namespace Belrivel.Passwords.Vault.Items
{
    // Pure tag math + filtering. Nothing here asks what an item "is"; it only reads/edits tag sets.
    //
    // Match semantics, everywhere: case-insensitive equality of the whole (trimmed) tag. "wor"
    // does not match "work"; "work" does. Empty tag = no filtering.
    public static class VaultTagging
    {
        // True when `tags` carries `tag` (whole-tag, case-insensitive).
        public static bool Has(IReadOnlyList<string> tags, string tag)
        {
            string want = tag?.Trim();
            // A null, empty or all-space tag matches everything, so a blank filter never excludes
            // an item.
            if (string.IsNullOrEmpty(want)) { return true; }
            if (tags == null) { return false; }
            foreach (string t in tags)
            {
                // Only the wanted tag is trimmed, so a stored tag with surrounding spaces will not
                // match here.
                if (string.Equals(t, want, System.StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        // The canonical Normalize path over "existing + incoming" — no bespoke merge rule.
        // The caller writes the result to the item.
        public static IReadOnlyList<string> Union(IReadOnlyList<string> existing, IEnumerable<string> incoming)
            => VaultTags.Normalize((existing ?? System.Array.Empty<string>()).Concat(incoming ?? System.Array.Empty<string>()));

        // Same tag SET, regardless of order/case-as-typed — used for "did this edit
        // change anything?".
        internal static bool SameSet(IReadOnlyList<string> a, IReadOnlyList<string> b)
        {
            a ??= System.Array.Empty<string>();
            b ??= System.Array.Empty<string>();
            // Equal counts plus every element of a found in b gives set equality only when neither
            // list holds case-insensitive duplicates.
            return a.Count == b.Count && a.All(x => Has(b, x));
        }

        // LIVE items currently carrying exactly this tag; a blank tag returns every live item.
        public static IReadOnlyList<VaultItem> LiveWithTag(this VaultStore store, string tag)
            => string.IsNullOrWhiteSpace(tag)
                ? store.Live
                : store.Live.Where(i => Has(i.Tags, tag)).ToList();

        // Count of items carrying each tag, case-insensitive — one tag per bucket, first-seen
        // casing, sorted by tag, so two spellings can't produce two rows.
        internal static IReadOnlyList<(string Tag, int Count)> Count(IEnumerable<IReadOnlyList<string>> tagLists)
        {
            var byTag = new Dictionary<string, (string Tag, int Count)>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var tags in tagLists)
            {
                // Distinct keeps an item that lists "Work" and "work" from adding two to the same
                // bucket; each list counts at most once per tag.
                foreach (string t in tags.Distinct(System.StringComparer.OrdinalIgnoreCase))
                {
                    // The first spelling seen stays as the bucket's label, and later spellings
                    // only raise the count. Two lists holding "Work" and "work" give one row
                    // ("Work", 2).
                    byTag[t] = byTag.TryGetValue(t, out var v) ? (v.Tag, v.Count + 1) : (t, 1);
                }
            }
            // The sort uses current-culture order, so row order can differ between locales.
            return byTag.Values.OrderBy(v => v.Tag, System.StringComparer.CurrentCultureIgnoreCase)
                                .Select(v => (v.Tag, v.Count)).ToList();
        }
    }
}
