/*
 * Defines the replicated snapshot of one moment: per-seat samples plus round state, clock, power
 * and contest data. The host fills a frame with Capture from the game, party and assignment table;
 * guests copy frames with CopyFrom or build partial ones with Restore. Only the first Capacity
 * seats are meaningful.
 */
using System;
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using TheLastJump.Player;
using TheLastJump.PowerUps;
using TheLastJump.Scoring;
using UnityEngine;

namespace TheLastJump.Networking
{
    // One seat's replicated sample.
    internal readonly struct SeatFrame
    {
        public SeatFrame(uint assignment, Courier courier, bool playing, in MotionFrame motion, in ScoreFrame score)
        {
            Assignment = assignment;
            Courier = courier;
            Playing = playing;
            Motion = motion;
            Score = score;
        }

        public readonly uint Assignment;
        public readonly Courier Courier;
        public readonly bool Playing;
        public readonly MotionFrame Motion;
        public readonly ScoreFrame Score;
        /// <summary>
        /// The default struct, with assignment 0, is an empty seat.
        /// </summary>
        public bool Occupied => Assignment != 0;

        /// <summary>
        /// Two samples count as one uninterrupted occupancy only if the same assignment, courier
        /// and playing flag hold in both.
        /// </summary>
        public bool Continues(in SeatFrame older) =>
            Occupied && older.Assignment == Assignment && older.Courier == Courier &&
            older.Playing == Playing;
    }

    internal sealed class MeadowFrame
    {
        /// <summary>
        /// NaN until a frame has been captured, copied or restored.
        /// </summary>
        public double Seconds { get; private set; } = double.NaN;
        public RoundState State { get; private set; }
        public double Clock { get; private set; }
        public double FinishTime { get; private set; }
        public int Capacity { get; private set; }
        internal PowerSnapshot Powers { get; } = new PowerSnapshot();
        internal MatchSnapshot Match { get; } = new MatchSnapshot();

        private readonly SeatFrame[] _seats = new SeatFrame[ScoreChase.MaxPlayerCount];

        public SeatFrame this[int seat] => _seats[seat];

        public void Capture(
            double seconds,
            ScoreChase game,
            MeadowParty party,
            uint[] assignments)
        {
            // Negative or non-finite times are rejected before any field changes.
            if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
            Seconds = seconds;
            State = game.State;
            Clock = game.PhaseSeconds;
            FinishTime = game.FinishTime;
            Capacity = game.Capacity;
            // Power state is captured only while the round runs; otherwise null is passed.
            Powers.Capture(State == RoundState.Running ? game.Effects : null, Capacity);
            Match.Capture(game);
            for (var i = 0; i < Capacity; i++)
            {
                var runner = party[i];
                // Seats with no runner stay empty; the assignment table must have an entry for
                // each seat.
                _seats[i] = runner == null ? default : new SeatFrame(
                    assignments[i],
                    runner.Courier, game.IsPlaying(i),
                    MotionFrame.Capture(runner.Motor, seconds),
                    game.DisplayAt(i));
            }
        }

        public void CopyFrom(MeadowFrame source)
        {
            Seconds = source.Seconds;
            State = source.State;
            Clock = source.Clock;
            FinishTime = source.FinishTime;
            Capacity = source.Capacity;
            Powers.CopyFrom(source.Powers, Capacity);
            Match.CopyFrom(source.Match, Capacity);
            // Seats beyond the new capacity keep old data and are not read.
            Array.Copy(source._seats, _seats, Capacity);
        }

        internal void Restore(
            double seconds, RoundState state, double clock, double finish,
            ReadOnlySpan<SeatFrame> seats)
        {
            // A span longer than the seat array throws here, before any field is changed.
            seats.CopyTo(_seats);
            Capacity = seats.Length;
            // A restored frame carries no power or contest data.
            Powers.Clear();
            Match.Clear();
            Seconds = seconds;
            State = state;
            Clock = clock;
            FinishTime = finish;
        }
    }
}
