using System;

namespace Belrivel.Passwords.Sync;

/// <summary>
/// Wall-clock-proof, per-vault monotonic stamps. A vault's clock only ever moves
/// forward: a stamp is <c>max(now, last + 1, above + 1)</c>, so the user's last
/// edit always wins even if the real clock jumps backwards, and a record we have
/// merged (`above`) never out-runs us. A single lock serialises the read-modify-
/// write so concurrent saves cannot hand out the same stamp twice.
/// </summary>
public sealed class SyncClock
{
    /// <summary>
    /// A remote stamp more than this far ahead of local time is clamped by Observe, so one device's
    /// fast clock can push the others forward by at most a day.
    /// </summary>
    public const long MaxSkewMs = 86_400_000; // 24h

    // UnixTimeMilliseconds range (DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()).
    private const long MaxStamp = 253_402_300_799_999;

    private readonly object _gate = new();
    private readonly Func<long> _now;
    private long _last;

    public SyncClock(long last = 0, Func<long>? now = null)
    {
        // A negative persisted value is treated as 0, so the first Next still returns at least 1.
        _last = Math.Max(0, last);
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public long Last
    {
        get { lock (_gate) return _last; }
    }

    /// <summary>
    /// The next stamp for this vault. Strictly greater than the previous stamp,
    /// than "now", and than <paramref name="above"/> (the best stamp the caller
    /// has merged from the group, or 0).
    /// </summary>
    public long Next(long above = 0)
    {
        lock (_gate)
        {
            // Example: now=1000, last=1500, above=1200 gives 1501, so a clock that has gone
            // backwards still yields a strictly later stamp.
            var t = Math.Max(Math.Max(_now(), _last + 1), above + 1);
            // Once the cap is reached, every later call returns MaxStamp again, so stamps stop
            // being strictly increasing there.
            if (t > MaxStamp) t = MaxStamp; // stays within the codec's valid range
            _last = t;
            return t;
        }
    }

    /// <summary>
    /// Record observing a (presumably sane) stamp received from the group, so the
    /// next <see cref="Next"/> cannot undercut it. Observed stamps are clamped to
    /// within a day of local time first, so a single device with a runaway clock
    /// cannot push every device's stamps arbitrarily far into the future (and then
    /// be stuck: even "now" would read as an older edit).
    /// </summary>
    public void Observe(long remote)
    {
        lock (_gate)
        {
            if (remote <= _last) return; // already at or past it: nothing to learn
            // Example: now=1000 and remote=now+2 days give last=1000+MaxSkewMs, not the remote
            // value.
            var max = _now() + MaxSkewMs;
            _last = Math.Max(_last, Math.Min(remote, max));
        }
    }
}
