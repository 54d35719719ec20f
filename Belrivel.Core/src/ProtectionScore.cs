using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrivel.Core;

/// <summary>Belrivel's own protection score, computed locally from the live check results.</summary>
public static class ProtectionScore
{
    public static int Compute(IEnumerable<ProtectionItem> items)
    {
        // Info items neither earn nor cost points. With nothing left to judge, the score is a full
        // 100.
        var list = items.Where(i => i.Severity != Severity.Info).ToList();
        if (list.Count == 0) return 100;

        // A weight of zero or below still counts as 1. Example: ok weights 10 and 20 out of
        // 10+10+20 gives 30/40 = 75.
        var max = list.Sum(i => Math.Max(1, i.Weight));
        var got = list.Where(i => i.Severity == Severity.Ok).Sum(i => Math.Max(1, i.Weight));
        // Math.Round uses banker's rounding, so 62.5 becomes 62.
        var score = (int)Math.Round(100.0 * got / max);

        // A single red item should not hide behind a high average.
        if (list.Any(i => i.Severity == Severity.Critical)) score = Math.Min(score, 49);
        else if (list.Any(i => i.Severity == Severity.High)) score = Math.Min(score, 79);

        // The Critical cap (49) and High cap (79) only ever lower the score; the clamp bounds the
        // result to 0..100.
        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Worst severity first, then heaviest weight. LINQ ordering is stable, so ties keep input
    /// order. Returns null when every item is ok.
    /// </summary>
    public static ProtectionItem? NextFix(IEnumerable<ProtectionItem> items)
        => items.Where(i => !i.IsOk)
                .OrderByDescending(i => i.Severity)
                .ThenByDescending(i => i.Weight)
                .FirstOrDefault();
}
