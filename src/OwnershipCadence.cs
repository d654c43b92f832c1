/*
 * Limits an action to one run per interval on a caller-supplied clock. Request forces the next
 * check through.
 */
using System;

namespace TooManyLagsStandalone {
    internal sealed class OwnershipCadence {
        internal float Interval { get; private set; }
        private float next, previous; private bool started;
        internal OwnershipCadence(float interval, float minimum = 0.05f) { Configure(interval, minimum); }
        internal void Configure(float interval, float minimum = 0.05f) {
            // A NaN or infinite interval falls back to 0.05 seconds; other values are clamped
            // between minimum and 5, so 10 becomes 5 and 0.01 becomes 0.05. Reconfiguring makes
            // the next Due true.
            Interval = float.IsNaN(interval) || float.IsInfinity(interval)
                ? 0.05f : Math.Max(minimum, Math.Min(5f, interval));
            started = false;
        }
        internal void Request() { next = float.NegativeInfinity; }
        internal bool Due(float now) {
            if (float.IsNaN(now) || float.IsInfinity(now)) return false;
            // It is also due when now is earlier than the previous call, so a clock that moves
            // backwards cannot leave next stuck far ahead.
            bool result = !started || now < previous || now >= next;
            previous = now;
            if (result) { started = true; next = now + Interval; }
            return result;
        }
    }
}
