/*
 * Keeps one guest's copy of the host's replicated frames and decides which host time to show.
 * ReceiveState parses into a reused frame and adds it to the timeline; the newest frame also
 * updates this guest's own seat, which feeds the outgoing control ticks. TryPresent eases the
 * displayed time toward the clock estimate and reads live state at that time and other seats a
 * fixed delay earlier.
 */
using System;
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using TheLastJump.Player;
using TheLastJump.Rope;

namespace TheLastJump.Networking
{
    // One guest's view of the host's replicated state and its own control stream.
    internal sealed class GuestGroup
    {
        // Other seats are rendered this far behind the estimated host time.
        internal const double ViewDelaySeconds = 0.16;

        private readonly MeadowTimeline _timeline = new MeadowTimeline();
        private readonly ControlSampler _controls = new ControlSampler();
        // Bounds for easing the displayed time toward the estimate.
        private const double MaxRateCorrection = 0.05;
        /// <summary>
        /// Time constant for the exponential easing in TryPresent.
        /// </summary>
        private const double CorrectionSeconds = 0.4;
        /// <summary>
        /// Largest difference treated as drift to be eased; larger jumps are handled separately.
        /// </summary>
        private const double MaxGapSeconds = 0.2;

        private double _lastReceived = double.NegativeInfinity;
        private double _displayed = double.NaN;
        public int Slot { get; }
        public uint Assignment { get; }

        public GuestGroup(int slot, uint assignment)
        {
            // Seat 0 is the host's, so a guest seat must be from 1 up to one below the player
            // maximum.
            if (slot is < 1 or >= TheLastJump.GameModes.ScoreChase.MaxPlayerCount)
                throw new ArgumentOutOfRangeException(nameof(slot));
            // Zero marks an empty seat in SeatFrame, so it cannot be a guest's assignment.
            if (assignment == 0) throw new ArgumentOutOfRangeException(nameof(assignment));
            Slot = slot;
            Assignment = assignment;
        }

        public bool ReceiveState(ReadOnlySpan<byte> bytes) =>
            MeadowMessages.TryReadState(bytes, _incoming) && ReceiveFrame(_incoming);

        internal bool ReceiveFrame(MeadowFrame state)
        {
            // Frames too small to hold this seat are rejected.
            if (Slot >= state.Capacity || !_timeline.Add(state)) return false;
            if (state.Seconds > _lastReceived)
            {
                _lastReceived = state.Seconds;
                // If the newest frame's seat carries another assignment, the guest's own seat
                // becomes an empty default.
                _self = Slot < state.Capacity
                    && state[Slot] is var seat && seat.Assignment == Assignment
                    ? seat : default;
            }
            return true;
        }

        /// <summary>
        /// Control ticks are built from the own seat of the newest accepted frame.
        /// </summary>
        public bool TryWriteTick(in MovementInput input, int physicsHz, Span<byte> bytes) =>
            _controls.TryWriteTick(in _self, input, physicsHz, bytes);

        public bool TryPresent(
            double estimatedHostSeconds,
            double deltaSeconds,
            RoundSettings round,
            RopeSettings rope,
            out LiveMeadow live,
            out MeadowSample others)
        {
            live = default;
            others = default;
            // Nothing is shown before a first frame or on a bad clock or negative delta.
            if (!double.IsFinite(_lastReceived) || !double.IsFinite(estimatedHostSeconds)
                || !double.IsFinite(deltaSeconds) || deltaSeconds < 0)
                return false;

            var target = estimatedHostSeconds;
            if (double.IsNaN(_displayed))
            {
                // Start only close to the newest received state.
                if (Math.Abs(target - _lastReceived) > MaxGapSeconds) return false;
            }
            else
            {
                // Ease toward the estimate while it stays near the local
                // advance; beyond that, only move forward.
                var expected = _displayed + deltaSeconds;
                var difference = target - expected;
                if (Math.Abs(difference) <= MaxGapSeconds)
                {
                    var limit = deltaSeconds * MaxRateCorrection;
                    // E.g. displayed 10.0, delta 0.016, estimate 10.03: difference 0.014, step
                    // 0.014 × (1 − e^−0.04) ≈ 0.00055, under the 0.0008 limit, so target ≈
                    // 10.0166.
                    var toward = difference * (1 - Math.Exp(-deltaSeconds / CorrectionSeconds));
                    target = expected + Math.Clamp(toward, -limit, limit);
                }
                else if (target < _displayed || Math.Abs(target - _lastReceived) > MaxGapSeconds)
                    return false;
            }

            // Other seats are read 0.16 s behind the live target; the displayed time changes only
            // when both reads succeed.
            return _timeline.TryRead(target - ViewDelaySeconds, out others)
                && _timeline.TryReadLive(target, round, rope, out live)
                && (_displayed = target) == target;
        }

        private readonly MeadowFrame _incoming = new MeadowFrame();
        private SeatFrame _self;
    }
}
