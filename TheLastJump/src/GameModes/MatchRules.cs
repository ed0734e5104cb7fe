/*
 * Holds the match configuration with its validity limits and display names, and the abstract
 * per-side scoring contest. RoundContest.Create picks the subclass from the mode. Subclasses feed
 * Totals, Eliminate and NextDecision, Rank turns these into places, and FinalizeRanks freezes
 * them.
 */
using System;

namespace TheLastJump.GameModes
{
    /// <summary>Immutable, rule-adjustable values shared by setup and every runtime player.</summary>
    internal readonly struct MatchRules
    {
        internal readonly ContestKind Mode;
        internal readonly TeamMode Teams;
        internal readonly int TeamCount;
        internal readonly int DurationSeconds;
        internal readonly int Target;
        internal readonly TrickSet Tricks;
        internal readonly bool TeamAttack;

        internal MatchRules(ContestKind mode, TeamMode teams, int teamCount,
                            int durationSeconds, int target,
                            TrickSet tricks = TrickSet.None, bool teamAttack = true)
        {
            Mode = mode;
            Teams = teams;
            TeamCount = teamCount;
            DurationSeconds = durationSeconds;
            Target = target;
            Tricks = tricks;
            TeamAttack = teamAttack;
        }

        /// <summary>
        /// A solo owner (team 0) or an opponent on another team may always be affected, and a
        /// teammate only when team attack is on. For example, owner 2 and target 5 both on team 1
        /// with team attack off gives false. A player never affects itself.
        /// </summary>
        internal static bool MayAffect(int owner, int target, int team, int otherTeam,
                                       bool teamAttack) =>
            target >= 0 && owner != target && (teamAttack || team == 0 || team != otherTeam);

        /// <summary>
        /// Solo needs a team count of 0 and team modes need 2 or 3. Duration must be 60-600 s in 30
        /// s steps, so 90 passes and 100 fails. Target must be 0-5000.
        /// </summary>
        internal bool Valid =>
            Mode <= ContestKind.Thief &&
            Teams <= TeamMode.Pairs &&
            ((Teams == TeamMode.Solo && TeamCount == 0) ||
             (Teams != TeamMode.Solo && (TeamCount == 2 || TeamCount == 3))) &&
            DurationSeconds >= 60 && DurationSeconds <= 600 && DurationSeconds % 30 == 0 &&
            Target >= 0 && Target <= 5000;

        /// <summary>
        /// Display name per mode; any other value throws.
        /// </summary>
        internal string Name =>
            Mode switch
            {
                ContestKind.Chase => "Punktejagd",
                ContestKind.Race => "Punkterennen",
                ContestKind.Thief => "Punktedieb",
                _ => throw new InvalidOperationException("Unknown mode")
            };

        /// <summary>
        /// Teams 1 to 3 are named; 0 or any other value gives an empty string.
        /// </summary>
        internal static string TeamName(int team) => team switch
        {
            1 => "Sonne",
            2 => "Blatt",
            3 => "Stern",
            _ => string.Empty
        };
    }

    /// <summary>
    /// One roster's shared game policy. Synchronous rope passes and point
    /// movements mutate it without knowing peers, networking or player completion.
    /// </summary>
    internal abstract class RoundContest
    {
        protected readonly RoundRoster Roster;
        protected readonly int[] Totals;
        readonly int[] _places;
        readonly bool[] _out;
        internal readonly int Target;

        internal int Decision { get; private set; }

        protected RoundContest(RoundRoster roster, int target)
        {
            Roster = roster;
            Target = target;
            // Per-side arrays are sized from the roster's side count, and side indexes must stay
            // below it.
            Totals = new int[roster.Sides];
            _places = new int[roster.Sides];
            _out = new bool[roster.Sides];
        }

        internal static RoundContest Create(RoundRoster roster, int target) =>
            roster.Rules.Mode switch
            {
                ContestKind.Chase => new TimedChase(roster),
                ContestKind.Race => new PointRace(roster, target),
                ContestKind.Thief => new PointThief(roster, target),
                _ => throw new ArgumentOutOfRangeException(nameof(roster))
            };

        internal virtual void Hit(int side) { }
        internal virtual void Joined(int side) { }

        internal virtual void Left(int side)
        {
            // Points, place and elimination reset only once the side has no players left.
            if (Roster.Size(side) != 0) return;
            Totals[side] = _places[side] = 0;
            _out[side] = false;
        }

        internal abstract void Clear(int side, int multiplier, int bonus);
        internal abstract bool EndStep();

        // Sides without players or already eliminated do not count as active.
        protected bool Active(int side) => Roster.Size(side) > 0 && !_out[side];
        internal int ActiveSides
        {
            get
            {
                int active = 0;
                for (int side = 0; side < Roster.Sides; side++)
                    if (Active(side)) active++;
                return active;
            }
        }

        protected void Eliminate(int side, int place)
        {
            _out[side] = true;
            _places[side] = place;
        }

        /// <summary>
        /// Counts decisions, saturating at 65535.
        /// </summary>
        protected void NextDecision(int count = 1) =>
            Decision = Math.Min(ushort.MaxValue, Decision + count);

        internal void FinalizeRanks()
        {
            // Freezes each occupied side's current rank, so later point changes no longer move it.
            for (int side = 0; side < Roster.Sides; side++)
                if (Roster.Size(side) > 0) _places[side] = Rank(side);
        }

        internal int Points(int side) => Totals[side];
        internal bool Eliminated(int side) => _out[side];
        internal int Rank(int side)
        {
            // A stored place wins. In Race, once any decision has been made, unplaced sides rank
            // 1. Otherwise the rank is 1 plus the number of occupied sides with strictly more
            // points, so ties share a rank: totals 10, 7, 7 rank 1, 2, 2.
            if (_places[side] != 0) return _places[side];
            if (Decision != 0 && Roster.Rules.Mode == ContestKind.Race) return 1;
            int rank = 1;
            for (int other = 0; other < Roster.Sides; other++)
                if (Roster.Size(other) > 0 && Totals[other] > Totals[side]) rank++;
            return rank;
        }
    }
}
