/*
 * Buffers up to 16 received state frames sorted by host time and reads them back in two ways.
 * TryRead pairs the frame at or before a time with the next one for interpolation. TryReadLive
 * extrapolates the round clock at most 0.2 s past the latest frame at or before the read time, and
 * eases the shown clock toward it instead of jumping. Frame objects are allocated once and
 * recycled, so Add copies the update. The two readers keep separate cursors, and each refuses to
 * move backwards.
 */
using System;
using TheLastJump.GameModes;
using TheLastJump.Rope;

namespace TheLastJump.Networking
{
    internal sealed class MeadowTimeline
    {
        int _count;
        /// <summary>
        /// The latest time TryRead returned; Add rejects frames at or before it.
        /// </summary>
        double _shown = double.NegativeInfinity;
        double _lastRopeSeconds = double.NegativeInfinity;
        double _visibleClock = double.NaN;
        bool _recovering;

        const double MaxCatchUpRate = 1.1;
        const double MaxRecoveryRate = 1.35;
        const double MaxRecoveryLag = 0.75;

        readonly MeadowFrame[] _history = new MeadowFrame[16];

        public MeadowTimeline()
        {
            for (int index = 0; index < _history.Length; index++)
            {
                _history[index] = new MeadowFrame();
            }
        }

        public bool Add(MeadowFrame update)
        {
            if (update is null || !double.IsFinite(update.Seconds)
                || (update.Seconds <= _shown || _count > 0 && update.Capacity != _history[0].Capacity))
            {
                return false;
            }

            // Finds the insertion point from the newest end. An equal timestamp is treated as a
            // duplicate and rejected.
            int insert = _count;
            while (insert > 0 && _history[insert - 1].Seconds > update.Seconds)
            {
                insert--;
            }

            if (insert > 0 && _history[insert - 1].Seconds == update.Seconds)
            {
                return false;
            }

            MeadowFrame recycled;
            // When full, the oldest frame is recycled, and an update older than all 16 is dropped.
            // For example, with times 1–16 and 8.5 arriving, entries 2–8 shift down and 8.5 lands
            // at index 7.
            if (_count == _history.Length)
            {
                if (insert == 0)
                {
                    return false;
                }

                recycled = _history[0];
                insert--;
                Array.Copy(_history, 1, _history, 0, insert);
            }
            else
            {
                // The spare object past the last entry is reused, and later frames shift up one
                // place.
                recycled = _history[_count];
                Array.Copy(_history, insert, _history, insert + 1, _count - insert);
                _count++;
            }

            recycled.CopyFrom(update);
            _history[insert] = recycled;
            return true;
        }

        int LastAtOrBefore(double seconds)
        {
            if (!double.IsFinite(seconds))
            {
                return -1;
            }

            int index = _count - 1;
            while (index >= 0 && _history[index].Seconds > seconds)
            {
                index--;
            }

            return index;
        }

        public bool TryReadRope(double hostSeconds, RoundSettings round, RopeSettings rope, out RopePose pose)
        {
            bool readable = TryReadLive(hostSeconds, round, rope, out LiveMeadow live);
            pose = live.Rope;
            return readable;
        }

        public bool TryReadLive(double hostSeconds, RoundSettings round, RopeSettings rope, out LiveMeadow live)
        {
            live = default;
            int older = LastAtOrBefore(hostSeconds);
            // The read time must not go back from the previous TryReadLive call.
            if (older < 0 || hostSeconds < _lastRopeSeconds)
            {
                return false;
            }

            // This is infinite on the first call, and _visibleClock starts as NaN. So remaining is
            // NaN, the range test fails and the clock snaps to target.
            double frameStep = hostSeconds - _lastRopeSeconds;
            _lastRopeSeconds = hostSeconds;
            MeadowFrame confirmed = _history[older];
            double age = hostSeconds - confirmed.Seconds;
            // A frame more than 0.2 s old marks the result delayed, while extrapolation stays
            // capped at 0.2 s.
            bool delayed = age > 0.2 + 1e-9;
            double lag = Math.Min(age, 0.2);
            if (confirmed.State != RoundState.Countdown && confirmed.State != RoundState.Running)
            {
                _visibleClock = double.NaN;
                _recovering = false;
                // Gathering clocks are extrapolated but never past 0; other states show the
                // frame's clock. Finished is never reported as delayed.
                double clock = confirmed.State == RoundState.Gathering ? Math.Min(0, confirmed.Clock + lag) : confirmed.Clock;
                live = new LiveMeadow(confirmed, clock, default, delayed && confirmed.State != RoundState.Finished);
                return true;
            }

            double target = Math.Min(confirmed.Clock + lag, confirmed.FinishTime);
            // How far behind the shown clock would be after a plain step. Within the window it
            // advances at 1.1×, or 1.35× while recovering and more than 0.04 s behind. Otherwise
            // it snaps, including when it is ahead. For example, step 1/60 s, visible 1.00 and
            // target 1.05 give remaining ≈ 0.033, and visible moves to about 1.018.
            double remaining = target - _visibleClock - frameStep;
            double recoveryLag = _recovering ? MaxRecoveryLag : 0.2;
            if (remaining > 0 && remaining <= recoveryLag)
            {
                double rate = _recovering && remaining > 0.04 ? MaxRecoveryRate : MaxCatchUpRate;
                _visibleClock = Math.Min(target, _visibleClock + frameStep * rate);
            }
            else
            {
                _visibleClock = target;
            }

            // Recovery lasts until the shown clock reaches target, and while it lasts the catch-up
            // window widens to 0.75 s.
            _recovering = delayed || (_recovering && _visibleClock < target - 1e-9);
            live = new LiveMeadow(confirmed, _visibleClock, MeadowSample.PoseAt(_visibleClock, round, rope, confirmed), _recovering);
            return true;
        }

        public bool TryRead(double seconds, out MeadowSample sample)
        {
            sample = default;
            int older = LastAtOrBefore(seconds);
            if (older < 0 || seconds < _shown)
            {
                return false;
            }

            MeadowFrame confirmed = _history[older];
            MeadowFrame next = older + 1 == _count ? confirmed : _history[older + 1];
            // Gaps over 0.2 s are not interpolated; the older frame is held instead.
            if (next.Seconds - confirmed.Seconds > 0.2 + 1e-9)
            {
                next = confirmed;
            }

            // Clamped to the newer frame's time, so a sample never runs past the data and later
            // reads cannot go back.
            _shown = Math.Min(seconds, next.Seconds);
            sample = new MeadowSample(confirmed, next, _shown);
            return true;
        }
    }
}
