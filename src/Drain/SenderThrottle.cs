/*
 * Keeps, per sender id, the time of that sender's last allowed request, and refuses a new request
 * that comes less than the minimum gap later. A refused request leaves the stored time unchanged.
 * After an allowed request, if more than PruneAbove senders are stored, the entries idle for at
 * least PruneAfter seconds are removed. Each decision is explained in LastReason, and times are
 * whatever clock the caller passes, in seconds.
 */
using System.Collections.Generic;
using System.Linq;
using DrainTarPit.Core;
using UnityEngine;

namespace DrainTarPit.Drain
{
    // Per-sender rate limit: a request is refused when it comes sooner than the minimum gap
    // after the same sender's last allowed request.
    internal sealed class SenderThrottle
    {
        // Map hygiene: idle senders above this count get pruned.
        internal const int PruneAbove = 32;
        /// <summary>
        /// An entry counts as idle when its last allowed time is at least this many seconds before
        /// the time passed to Prune.
        /// </summary>
        internal const float PruneAfter = 30f;

        private readonly float _minGap;
        /// <summary>
        /// Sender id mapped to the time of that sender's last allowed request.
        /// </summary>
        private readonly Dictionary<long, float> _last = new Dictionary<long, float>();

        internal SenderThrottle(float minGap)
        {
            _minGap = minGap;
        }

        internal int Count => _last.Count;
        internal string LastReason { get; private set; }

        // Time since this sender's last ALLOWED request, refusals excluded.
        internal bool Allow(long sender, float now)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("SenderThrottle.Allow", 2,
                    $"SenderThrottle.Allow(sender={sender}, now={now})");
            }
            bool known = _last.TryGetValue(sender, out float last);
            // Example with a gap of 0.5 and a last allowed time of 10.0: a request at 10.3 is
            // refused, and one at 10.6 is allowed. A time earlier than the stored one makes the
            // difference negative and is allowed, so a clock that steps back does not lock the
            // sender out.
            if (known && now - last >= 0f && now - last < _minGap)
            {
                LastReason = "sender " + sender + " asked again after " + (now - last).ToString("0.000") +
                             " s (< " + _minGap.ToString("0.00") + " s): refused";
                bool allowed = false;
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("SenderThrottle.Allow:40", 2,
                        $"SenderThrottle.Allow: returns {allowed} (line 40)");
                }
                return allowed;
            }

            _last[sender] = now;
            // Pruning runs only once the map holds more than 32 senders. The sender just stamped
            // has an idle time of 0, so that same call never drops it.
            int pruned = _last.Count > PruneAbove ? Prune(now) : 0;
            LastReason = "sender " + sender + (known ? " after " + (now - last).ToString("0.000") + " s" : " (first request)") +
                         ": allowed" + (pruned > 0 ? ", " + pruned + " idle senders dropped" : "");
            // The result is read back from the map: true when the stored time for this sender
            // matches now.
            bool result = _last.TryGetValue(sender, out float stored) && Mathf.Approximately(stored, now);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("SenderThrottle.Allow:48", 2,
                    $"SenderThrottle.Allow: returns {result} (line 48)");
            }
            return result;
        }

        internal int Prune(float now)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("SenderThrottle.Prune", 2,
                    $"SenderThrottle.Prune(now={now})");
            }
            int before = _last.Count;
            var stale = _last.Where(kv => now - kv.Value >= PruneAfter).Select(kv => kv.Key).ToList();
            foreach (long s in stale)
            {
                _last.Remove(s);
            }

            int removed = before - _last.Count;
            {
                // Returns the number of entries removed, or -1 when the drop in count differs from
                // the length of the idle list.
                int result = removed == stale.Count ? removed : -1;
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("SenderThrottle.Prune:64", 2,
                        $"SenderThrottle.Prune: returns {result} (line 64)");
                }
                return result;
            }
        }
    }
}
