/*
 * Tracks points, streak, clearances, hits and best multiplier for one player, and ScoreFrame
 * copies these values into an immutable value.
 */
using System;

namespace TheLastJump.Scoring
{
    public sealed class JumpScore
    {
        public const int MultiplierLimit = 10;
        public int Points { get; private set; }
        public int Streak { get; private set; }
        public int SuccessfulJumps { get; private set; }
        public int Hits { get; private set; }
        public int BestMultiplier { get; private set; }
        /// <summary>
        /// The streak clamped to 1..MultiplierLimit, so a zero streak still scores at 1.
        /// </summary>
        public int Multiplier => Math.Max(1, Math.Min(Streak, MultiplierLimit));

        public int RecordClearance() => RecordClearance(1);

        /// <summary>
        /// The streak grows before scoring, so the first clearance scores at 1 and the tenth onward
        /// at 10. Example: streak 4 with bonus 3 becomes streak 5 and gains 15.
        /// </summary>
        internal int RecordClearance(int bonus)
        {
            Streak++;
            SuccessfulJumps++;
            int gain = Multiplier * bonus;
            BestMultiplier = Math.Max(BestMultiplier, Multiplier);
            Points += gain;
            return gain;
        }

        /// <summary>
        /// A hit counts and resets the streak; MissTurn resets it without counting a hit.
        /// </summary>
        public void RecordHit()
        {
            Hits++;
            Streak = 0;
        }

        public void MissTurn()
        {
            Streak = 0;
        }
    }

    internal readonly struct ScoreFrame
    {
        public readonly int Points;
        public readonly int Multiplier;
        public readonly int SuccessfulJumps;
        public readonly int BestMultiplier;
        public readonly int Hits;
        internal readonly int PersonalPoints;

        public ScoreFrame(JumpScore score) : this(
            score.Points,
            score.Multiplier,
            score.SuccessfulJumps,
            score.BestMultiplier,
            score.Hits)
        {
        }

        /// <summary>
        /// PersonalPoints is set equal to Points.
        /// </summary>
        internal ScoreFrame(
            int points, int multiplier, int successfulJumps, int bestMultiplier, int hits) : this(
                points, multiplier, successfulJumps, bestMultiplier, hits, points)
        {
        }

        internal ScoreFrame(
            int points,
            int multiplier, int successfulJumps, int bestMultiplier, int hits,
            int personalPoints)
        {
            Points = points;
            PersonalPoints = personalPoints;
            Multiplier = multiplier;
            SuccessfulJumps = successfulJumps;
            BestMultiplier = bestMultiplier;
            Hits = hits;
        }
    }
}
