using System;
using System.Collections.Generic;
using System.Linq;

namespace DrainTarPit.Drain
{
    /// <summary>
    /// Per-sender cooldown for the drain RPCs: a sender that asks again before the minimum
    /// gap has passed is refused, and idle senders are dropped once the table grows.
    ///
    /// Pure apart from the clock it is handed: no sleeps, no threads, so the tests decide.
    /// </summary>
    internal sealed class SenderThrottle
    {
        internal const int PruneAbove = 32;
        internal const float PruneAfter = 30f;

        private readonly float _minGap;
        private readonly Dictionary<long, float> _last = new Dictionary<long, float>();

        internal SenderThrottle(float minGap)
        {
            _minGap = minGap;
        }

        internal int Count { get { return _last.Count; } }
        internal string LastReason { get; private set; }

        /// <summary>True and the clock moves on if the sender may ask now; false and the clock is untouched.</summary>
        internal bool Allow(long sender, float now)
        {
            float last;
            var had = _last.TryGetValue(sender, out last);
            var tooSoon = had && (now - last) >= 0f && (now - last) < _minGap;
            if (tooSoon)
            {
                LastReason = "sender " + sender + " asked again after " + (now - last).ToString("0.000") +
                             " s (< " + _minGap.ToString("0.00") + " s): refused";
                return false;
            }
            _last[sender] = now;
            var pruned = _last.Count > PruneAbove ? Prune(now) : 0;
            LastReason = "sender " + sender + (had ? " after " + (now - last).ToString("0.000") + " s" : " (first request)") + ": allowed" +
                         (pruned > 0 ? ", " + pruned + " idle senders dropped" : "");
            float stored;
            return _last.TryGetValue(sender, out stored) && Math.Abs(stored - now) < 1e-6f;
        }

        /// <summary>Drops senders idle for PruneAfter seconds. Returns the number dropped (the snapshot count must match, so -1 on mismatch).</summary>
        internal int Prune(float now)
        {
            var count = _last.Count;
            var stale = _last.Where(kv => now - kv.Value >= PruneAfter).Select(kv => kv.Key).ToList();
            foreach (var s in stale)
            {
                _last.Remove(s);
            }
            var dropped = count - _last.Count;
            return dropped == stale.Count ? dropped : -1;
        }
    }
}
