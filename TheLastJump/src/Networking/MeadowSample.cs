/*
 * Carries what a guest reads from the timeline and turns a round clock into a rope pose.
 * LiveMeadow holds a clock that has already been smoothed. MeadowSample holds two frames and a
 * time, and interpolates the clock between them when asked for the rope.
 */
using TheLastJump.GameModes;
using TheLastJump.Rope;

namespace TheLastJump.Networking
{
    internal readonly struct LiveMeadow
    {
        public readonly MeadowFrame Confirmed;
        public readonly double Clock;
        public readonly RopePose Rope;
        public readonly bool Delayed;

        /// <summary>
        /// Countdown versus running follows the sign of the smoothed clock, so the state flips
        /// exactly when the shown clock crosses 0.
        /// </summary>
        public RoundState State => Confirmed.State is RoundState.Countdown or RoundState.Running
            ? Clock < 0 ? RoundState.Countdown : RoundState.Running
            : Confirmed.State;

        public LiveMeadow(MeadowFrame confirmed, double clock, RopePose rope, bool delayed = false)
        {
            Confirmed = confirmed;
            Clock = clock;
            Rope = rope;
            Delayed = delayed;
        }
    }

    internal readonly struct MeadowSample
    {
        public readonly MeadowFrame Confirmed;
        public readonly MeadowFrame Next;
        public readonly double Seconds;

        internal MeadowSample(MeadowFrame confirmed, MeadowFrame next, double seconds)
        {
            Confirmed = confirmed;
            Next = next;
            Seconds = seconds;
        }

        public RopePose Rope(RoundSettings round, RopeSettings rope)
        {
            RoundState state = Confirmed.State;
            if (state is not (RoundState.Countdown or RoundState.Running))
            {
                return default;
            }

            double clock = Confirmed.Clock;
            bool compatible = state == Next.State
                || (state == RoundState.Countdown && Next.State == RoundState.Running);
            // Interpolates only across compatible states, with time advancing and the clock not
            // going back. For example, frames at 10.0 s (clock 2.0) and 10.1 s (clock 2.1) read at
            // 10.05 s give 2.05.
            if (compatible
                && Next.Seconds > Confirmed.Seconds && Next.Clock >= clock)
            {
                double alpha = (Seconds - Confirmed.Seconds) / (Next.Seconds - Confirmed.Seconds);
                clock += (Next.Clock - clock) * alpha;
            }

            return PoseAt(clock, round, rope, Confirmed);
        }

        internal static RopePose PoseAt(double clock, RoundSettings round, RopeSettings rope, MeadowFrame frame = null)
        {
            // A negative clock lifts the rope with progress 1 + clock / countdown, which runs from
            // 0 at −countdown to 1 at 0. Any other clock, NaN included, uses the frame's powers
            // and match pace when a frame is given.
            if (!(clock < 0))
            {
                return frame is null
                    ? RopePose.At(clock, round.Duration, rope)
                    : frame.Powers.PoseAt(
                        frame.Clock,
                        clock,
                        frame.Match.Pace(round.Duration),
                        rope);
            }

            return RopePose.Lift(1 + clock / round.Countdown, round.Countdown, rope.StartRpm);
        }
    }
}
