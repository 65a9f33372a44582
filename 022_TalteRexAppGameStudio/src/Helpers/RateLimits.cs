/*
 * Counts requests per bucket name in fixed time windows held in process memory. Each TryAcquire
 * may first sweep stale windows, then gets or creates the bucket's window and locks that window
 * object while it resets, checks and counts.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace TalteRex.App.GameStudio.Helpers
{
    /// <summary>Fixed-window rate limiter for the public GameStudio surface (instance-local, not distributed).</summary>
    public static class RateLimits
    {
        private sealed class Window
        {
            public long StartTicks;
            public int Count;
        }

        private static readonly ConcurrentDictionary<string, Window> Windows = new(StringComparer.Ordinal);
        private static long _lastSweep;

        /// <summary>True if the bucket still has permits in its current window; retryAfter is the wait until it resets.</summary>
        public static bool TryAcquire(string bucket, int permits, TimeSpan window, out TimeSpan retryAfter)
        {
            var now = DateTime.UtcNow.Ticks;
            Sweep(now);
            var w = Windows.GetOrAdd(bucket, _ => new Window { StartTicks = now });
            lock (w)
            {
                // A new window starts at the first call after expiry, not on fixed boundaries.
                // Example: with 5 permits per 60 s, a sixth call 20 s in is refused with a
                // retryAfter of 40 s.
                if (now - w.StartTicks >= window.Ticks) { w.StartTicks = now; w.Count = 0; }
                if (w.Count >= permits)
                {
                    retryAfter = TimeSpan.FromTicks((w.StartTicks + window.Ticks) - now);
                    return false;
                }
                w.Count++;
                retryAfter = TimeSpan.Zero;
                return true;
            }
        }

        /// <summary>Drops windows idle longer than a day so the dictionary can't grow without bound.</summary>
        private static void Sweep(long now)
        {
            var last = Interlocked.Read(ref _lastSweep);
            if (now - last < TimeSpan.TicksPerMinute) return;
            // Only the thread whose compare-exchange succeeds sweeps, so at most one sweep runs
            // per minute. _lastSweep starts at zero, so the first call sweeps.
            if (Interlocked.CompareExchange(ref _lastSweep, now, last) != last) return;
            foreach (var kv in Windows)
                if (now - kv.Value.StartTicks > TimeSpan.TicksPerDay) Windows.TryRemove(kv.Key, out _);
        }
    }
}
