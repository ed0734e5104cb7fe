/*
 * Keeps up to sixteen motion frames in a ring ordered by time and produces a delayed presentation
 * frame for any requested time. Add inserts out-of-order snapshots in their place and evicts the
 * oldest frame when the ring is full. TrySample blends the two frames around a time. Reset starts
 * a new history from one frame and refuses every earlier frame until Clear lifts that floor.
 */
using UnityEngine;

namespace TheLastJump.Networking
{
    /// <summary>
    /// Bounded time history of snapshots already accepted from the owner. Late
    /// snapshots are inserted in serial order and can therefore become the older
    /// endpoint of a later interval.
    /// </summary>
    internal sealed class MotionHistory
    {
        public const int Capacity = 16;

        /// <summary>
        /// Presentation only palliates one lost immediate successor. Beyond this
        /// passing gap control follows the accepted history; after an exported
        /// opening gap there is intentionally no guessed catch-up.
        /// </summary>
        public const double MaxInterpolationGapSeconds = 0.2d;

        /// <summary>
        /// Ring storage. Logical index i lives at Slot(i), so index 0 is the oldest accepted frame
        /// and Count - 1 the newest.
        /// </summary>
        readonly MotionFrame[] _frames = new MotionFrame[Capacity];

        // Inclusive lifetime of this chart. Late snapshots from an earlier
        // seed must never be reintroduced after the teleport reset.
        double _startSeconds = double.NegativeInfinity;

        // Ring base lets an insertion compact the older side instead of moving
        // up to all sixteen frames through every reliable packet.
        int _oldest;

        /// <summary>Accepted contiguous slots beginning with the oldest frame.</summary>
        public int Count { get; private set; }

        /// <summary>
        /// Maps a logical index to a ring slot. For example, with _oldest 14, index 3 is slot 1.
        /// </summary>
        int Slot(int index) => (_oldest + index) % Capacity;

        public void Clear()
        {
            Count = _oldest = 0;
            // A start of negative infinity means any valid frame time is accepted again.
            _startSeconds = double.NegativeInfinity;
        }

        /// <summary>Everything before a teleport belongs to another chart or mode.</summary>
        public void Reset(in MotionFrame first)
        {
            if (!first.IsValid) throw new System.ArgumentOutOfRangeException(nameof(first));

            _oldest = 0;
            _frames[0] = first;
            _startSeconds = first.Seconds;
            Count = 1;
        }

        public bool Add(in MotionFrame frame)
        {
            // Frames older than the start of the current history are refused, so snapshots from
            // before a Reset cannot return.
            if (!frame.IsValid || frame.Seconds < _startSeconds) return false;

            // Walks back from the newest frame until it finds an older or equal time; insert ends
            // as the logical index the new frame will take.
            int insert = Count;
            while (insert > 0 && _frames[Slot(insert - 1)].Seconds > frame.Seconds)
            {
                insert--;
            }

            // Duplicate or same-millisecond conflict: keep the sample already
            // found.
            if (insert > 0 && _frames[Slot(insert - 1)].Seconds == frame.Seconds) return false;

            // When full, a frame that would become the oldest is dropped. Otherwise the oldest
            // frame is evicted by advancing the ring base, which shifts every logical index down
            // by one. For example, in a full ring with _oldest 0 and insert 15, _oldest becomes 1
            // and insert 14; the old newest frame moves into freed slot 0 and the new frame lands
            // in slot 15.
            if (Count == Capacity)
            {
                if (insert == 0) return false;
                _oldest = Slot(1);
                insert--;
            }
            else
            {
                Count++;
            }

            // Moves newer frames up one index to open the insert position; appending at the end
            // moves nothing.
            for (int i = Count - 1; i > insert; i--)
            {
                _frames[Slot(i)] = _frames[Slot(i - 1)];
            }

            _frames[Slot(insert)] = frame;
            return true;
        }

        /// <summary>
        /// Delayed interpolation except for an explicitly short packet gap.
        /// Rope phase at the returned time is the renderer's authority.
        /// </summary>
        public bool TrySample(double seconds, out MotionFrame frame)
        {
            frame = default;
            if (Count == 0 || !double.IsFinite(seconds)) return false;

            // Finds the newest frame at or before the requested time; if every frame is later,
            // right stops at 0.
            int right = Count - 1;
            while (right > 0 && _frames[Slot(right)].Seconds > seconds) right--;

            var before = _frames[Slot(right)];
            frame = before;
            // Before the oldest frame the oldest is held, and past the newest the newest is held,
            // so nothing is extrapolated.
            if (right == Count - 1 || seconds <= before.Seconds) return true;

            var after = _frames[Slot(right + 1)];
            double span = after.Seconds - before.Seconds;
            // A pair more than about 0.2 seconds apart holds the older frame instead of blending.
            if (span > 0.200000001d) return true;

            // For example, before at 1.00 s, after at 1.05 s and a request at 1.02 s give a
            // fraction of 0.4. Yaw blends along the shorter arc, and state always comes from the
            // older frame.
            float fraction = (float)((seconds - before.Seconds) / span);
            bool sameState = before.State == after.State;
            frame = new MotionFrame(
                seconds,
                Vector3.Lerp(before.Position, after.Position, fraction),
                Mathf.LerpAngle(before.Yaw, after.Yaw, fraction),
                before.State,
                // Lateral speed across a state edge has no single interpolant,
                // nor has vertical speed while bridging the actual transition.
                sameState ? Mathf.Lerp(before.GroundSpeed, after.GroundSpeed, fraction)
                          : before.GroundSpeed,
                sameState ? Mathf.Lerp(before.VerticalSpeed, after.VerticalSpeed, fraction)
                          : before.VerticalSpeed);
            return true;
        }
    }
}
