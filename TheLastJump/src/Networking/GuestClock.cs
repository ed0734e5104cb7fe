/*
 * Turns host-stamped state arrivals into a running estimate of host time and counts losses in a
 * 64-bit received mask. Receive records the sequence, drops stale or out-of-order stamps, and sets
 * a correction; Estimate advances with local time and spends that correction gradually.
 */
using System;

namespace TheLastJump.Networking
{
    // Estimates host time from stamped states and tracks packet loss over a
    // sliding window of recent sequence numbers.
    internal sealed class GuestClock
    {
        const int WindowSize = 64;
        const int WarmupStates = 16;
        const double MaxRateCorrection = 0.25;

        uint _newest;
        ulong _received;
        int _expected;
        double _lastStamp = double.NegativeInfinity;
        double _oneWaySeconds;
        double _localSeconds;
        double _estimate = double.NaN;
        double _correction;

        internal int LossPercent
        {
            get
            {
                // -1 means not enough states yet. Bits are cleared one at a time to count
                // received; e.g. 64 expected with 60 bits set gives (400 + 32) / 64 = 6 percent,
                // rounded to nearest.
                if (_expected < WarmupStates) return -1;
                var missing = _expected;
                for (var bits = _received; bits != 0; bits &= bits - 1) missing--;
                return (missing * 100 + _expected / 2) / _expected;
            }
        }

        internal void Receive(uint sequence, double hostSeconds, double arrivalSeconds, int pingMs)
        {
            if (!double.IsFinite(hostSeconds) || hostSeconds < 0
                || !double.IsFinite(arrivalSeconds) || arrivalSeconds < 0)
                return;
            // The sequence is recorded before the other checks, so a late packet still counts as
            // received even when its stamp is rejected.
            if (!RecordSequence(sequence) || hostSeconds <= _lastStamp || arrivalSeconds < _localSeconds) return;
            _lastStamp = hostSeconds;
            // A round-trip ping in ms is halved and converted to seconds, capped at 0.16; e.g. 100
            // ms gives 0.05. A negative ping keeps the previous value.
            if (pingMs >= 0) _oneWaySeconds = Math.Min(pingMs / 2000.0, 0.16);
            var target = hostSeconds + _oneWaySeconds;
            // Each new correction replaces the pending one rather than adding to it.
            if (double.IsNaN(_estimate)) { _estimate = target; _localSeconds = arrivalSeconds; return; }
            // The sample's offset is spread over later estimates.
            _correction = target - Estimate(arrivalSeconds);
        }

        // Advance the host-time estimate with local time, applying the pending
        // correction at no more than a bounded fraction of the elapsed time.
        internal double Estimate(double nowSeconds)
        {
            if (!double.IsFinite(nowSeconds) || nowSeconds < 0) return double.NaN;
            if (double.IsNaN(_estimate) || nowSeconds <= _localSeconds) return _estimate;

            var delta = nowSeconds - _localSeconds;
            var limit = delta * MaxRateCorrection;
            var applied = Math.Clamp(_correction, -limit, limit);
            // E.g. delta 0.2 and pending correction 0.1: limit 0.05, estimate advances 0.25, and
            // 0.05 stays pending.
            _estimate += delta + applied;
            _correction -= applied;
            _localSeconds = nowSeconds;
            return _estimate;
        }

        bool RecordSequence(uint sequence)
        {
            // The unsigned difference is cast to int, so sequence wraparound still gives a small
            // positive step; the very first sequence is taken as a step of 1.
            var offset = (int)(_expected == 0 ? 1 : unchecked(sequence - _newest));
            if (offset <= 0)
            {
                // A duplicate or late sequence sets its bit if it is still inside the window and
                // is not treated as newer.
                var index = -offset;
                if (index < _expected) _received |= 1UL << index;
                return false;
            }

            _newest = sequence;
            // Bit 0 is always the newest sequence; e.g. expected 10, newest 100, then 103 shifts
            // by 3, leaving 101 and 102 as zero bits, and expected becomes 13. A jump of 64 or
            // more restarts the mask but counts a full window, so the gap shows as loss.
            _received = offset >= WindowSize ? 1 : (_received << offset) | 1;
            _expected = offset >= WindowSize ? WindowSize : Math.Min(WindowSize, _expected + offset);
            return true;
        }
    }
}
