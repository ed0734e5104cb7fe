/*
 * Runs one meadow's rounds: roaming, gathering at the rope, countdown, the running contest and the
 * finished result. Each slot keeps a playing flag, a team and a JumpScore; RoundRoster turns slots
 * into sides for the RoundContest that the rules pick, and PowerEffects, when set, advances with
 * the active round seconds. Clocks follow the replicated form: gathering and countdown count up
 * to 0 from below, running counts from 0 to FinishTime, and finished sits on FinishTime.
 */
using System;
using TheLastJump.PowerUps;
using TheLastJump.Scoring;

namespace TheLastJump.GameModes
{
    /// <summary>The round simulation shared by the local session, the host and the HUD.</summary>
    public sealed class ScoreChase
    {
        internal const int MaxPlayerCount = 8;

        readonly float _duration, _countdown, _overtime;
        readonly bool _hosting;
        readonly RoundRoster _roster;
        readonly JumpScore[] _scores;
        RoundContest _contest;
        double _clock;

        public RoundState State { get; private set; } = RoundState.Roaming;
        public int Capacity { get; }
        internal PowerEffects Effects { get; set; }
        internal MatchRules Rules => _roster.Rules;
        public double FinishTime { get; private set; }
        public bool InOvertime { get; private set; }

        /// <summary>
        /// The duration paces the rope in race and thief rounds; a chase round is paced by its
        /// own rules. Overtime is the extra time, once, for an undecided round (0 for none).
        /// </summary>
        public ScoreChase(float duration, float countdown, int capacity, float overtime,
                          bool onlineHost)
        {
            if (capacity < 1 || capacity > MaxPlayerCount) throw new ArgumentOutOfRangeException(nameof(capacity));
            _duration = duration;
            _countdown = countdown;
            _overtime = overtime;
            _hosting = onlineHost;
            Capacity = capacity;
            _roster = new RoundRoster(capacity, new MatchRules(ContestKind.Chase, TeamMode.Solo, 0,
                (int)Math.Round(duration / 30f) * 30, 0));
            // Slot 0 is this machine's courier, which plays from the start.
            _roster.Playing[0] = true;
            _scores = new JumpScore[capacity];
            for (int i = 0; i < capacity; i++) _scores[i] = new JumpScore();
            FinishTime = PaceDuration;
        }

        public JumpScore Score => _scores[0];
        internal float PaceDuration => Rules.Mode == ContestKind.Chase ? Rules.DurationSeconds : _duration;
        // Auto (0) becomes a point per second of the round's pace: the race's goal, each thief side's stock.
        internal int Target => Rules.Mode == ContestKind.Chase ? 0 : Rules.Target > 0 ? Rules.Target : (int)PaceDuration;
        internal int Decision => _contest?.Decision ?? 0;
        public bool CanStart => State == RoundState.Roaming || State == RoundState.Finished;
        /// <summary>Only an online host admits waiting guests, and only between rounds.</summary>
        internal bool CanAdmit => _hosting && CanStart;
        public double PhaseSeconds => _clock;
        public double Elapsed => State is RoundState.Running or RoundState.Finished ? _clock : 0;
        internal double CountdownProgress => State == RoundState.Countdown ? 1 + _clock / _countdown : 0;

        /// <summary>
        /// Whole seconds still to go, rounded up: of the gathering or countdown, or of the running
        /// round until FinishTime; 0 otherwise.
        /// </summary>
        public int SecondsLeft => State switch
        {
            RoundState.Gathering or RoundState.Countdown => (int)Math.Ceiling(-_clock),
            RoundState.Running => (int)Math.Ceiling(FinishTime - _clock),
            _ => 0
        };

        public bool IsPlaying(int slot) => _roster.Playing[slot];
        public int TeamOf(int slot) => _roster.Team[slot];
        public bool Eliminated(int slot) =>
            _contest != null && IsPlaying(slot) && _contest.Eliminated(_roster.Side(slot));
        /// <summary>A playing slot competes unless the running contest has put it out.</summary>
        public bool CanCompete(int slot) =>
            IsPlaying(slot) && !(State == RoundState.Running && Eliminated(slot));

        /// <summary>0 until the contest has placed the slot's side: out, or the round finished.</summary>
        public int Rank(int slot) =>
            _contest != null && IsPlaying(slot) &&
            (State == RoundState.Finished || Eliminated(slot)) ? _contest.Rank(_roster.Side(slot)) : 0;

        /// <summary>
        /// Points are the side's contest total once a contest exists (the stock in thief rounds),
        /// and the slot's own points before; PersonalPoints is always the slot's own.
        /// </summary>
        internal ScoreFrame DisplayAt(int slot)
        {
            var score = _scores[slot];
            int points = _contest != null ? _contest.Points(_roster.Side(slot)) : score.Points;
            return new ScoreFrame(points, score.Multiplier, score.SuccessfulJumps,
                score.BestMultiplier, score.Hits, score.Points);
        }

        /// <summary>
        /// Why the keeper cannot start a round with the current players and rules, or null.
        /// </summary>
        internal string StartIssue
        {
            get
            {
                if (Rules.Teams == TeamMode.Solo)
                    return Rules.Mode == ContestKind.Thief && _roster.Count < 2
                        ? "Für Punktedieb braucht ihr mindestens zwei Spieler." : null;
                int occupied = 0;
                for (int team = 1; team <= Rules.TeamCount; team++)
                    if (_roster.Size(team) > 0) occupied++;
                if (Rules.Teams == TeamMode.Pick && _roster.Size(0) > 0)
                    return "Holt euch erst alle ein Armband.";
                return occupied < 2 ? "Zum Start müssen zwei Teams besetzt sein." : null;
            }
        }

        /// <summary>
        /// Takes new rules between rounds. Invalid rules, or a manual assignment naming a team the
        /// rules don't have, are refused. The last result is cleared.
        /// </summary>
        internal bool Configure(MatchRules rules, int[] assignment)
        {
            if (!CanStart || !rules.Valid || assignment == null || assignment.Length != Capacity) return false;
            foreach (int team in assignment)
                if (team < 0 || team > rules.TeamCount) return false;
            _roster.Rules = rules;
            for (int i = 0; i < Capacity; i++)
                _roster.Team[i] = rules.Teams == TeamMode.Manual && IsPlaying(i) ? assignment[i] : 0;
            if (rules.Teams == TeamMode.Auto) _roster.Balance();
            Reset();
            return true;
        }

        internal void SetPlaying(int slot, bool playing)
        {
            _roster.Playing[slot] = playing;
            if (!playing) _roster.Team[slot] = 0;
            else if (Rules.Teams == TeamMode.Auto && CanStart) _roster.Balance();
            if (playing) _contest?.Joined(_roster.Side(slot));
        }

        /// <summary>A leaving slot stops playing and drops its team, score and effects.</summary>
        internal void ReleaseSlot(int slot)
        {
            int side = _roster.Side(slot);
            _roster.Playing[slot] = false;
            _roster.Team[slot] = 0;
            _scores[slot] = new JumpScore();
            Effects?.ClearSlot(slot);
            _contest?.Left(side);
            if (Rules.Teams == TeamMode.Auto && CanStart) _roster.Balance();
        }

        /// <summary>In a pick round, a playing slot takes the band it stands at.</summary>
        internal void TakeBand(int slot, int team)
        {
            if (CanStart && Rules.Teams == TeamMode.Pick && IsPlaying(slot) && team >= 1 && team <= Rules.TeamCount)
                _roster.Team[slot] = team;
        }

        /// <summary>Starts gathering at the rope when the keeper is near and nothing blocks it.</summary>
        internal bool TryGather(bool near, float seconds)
        {
            if (!near || !CanStart || StartIssue != null) return false;
            Reset();
            State = RoundState.Gathering;
            _clock = -seconds;
            return true;
        }

        internal bool Activate(int slot, uint pickup) =>
            State == RoundState.Running && CanCompete(slot) && Effects != null &&
            Effects.Status(slot).PickupId == pickup && pickup != 0 && Effects.TryActivate(slot);

        internal int HandleSuccessfulJump(int slot)
        {
            if (State != RoundState.Running || !CanCompete(slot)) return 0;
            int bonus = Effects?.Bonus(slot) ?? 1;
            int gain = _scores[slot].RecordClearance(bonus);
            _contest.Clear(_roster.Side(slot), _scores[slot].Multiplier, bonus);
            return gain;
        }

        /// <summary>A shield blocks the hit, which is then refused (false).</summary>
        internal bool TakeHit(int slot)
        {
            if (State != RoundState.Running || !CanCompete(slot)) return false;
            if (Effects != null && Effects.BlockHit(slot)) return false;
            _scores[slot].RecordHit();
            _contest.Hit(_roster.Side(slot));
            return true;
        }

        internal void HandleMissedTurn(int slot)
        {
            if (State == RoundState.Running && CanCompete(slot)) _scores[slot].MissTurn();
        }

        /// <summary>
        /// Moves the round on by dt seconds. Gathering ends early once released (everyone at the
        /// meeting point) and otherwise when its time is up; the countdown's leftover time already
        /// runs the round. A running round ends when the contest is decided or at FinishTime; an
        /// undecided one gets the overtime once.
        /// </summary>
        internal void Advance(double dt, bool released)
        {
            switch (State)
            {
                case RoundState.Gathering:
                    _clock += dt;
                    if (released || _clock >= 0)
                    {
                        State = RoundState.Countdown;
                        _clock = -_countdown;
                    }
                    break;
                case RoundState.Countdown:
                    _clock += dt;
                    if (_clock >= 0) Begin(_clock);
                    break;
                case RoundState.Running:
                    Run(dt);
                    break;
            }
        }

        void Begin(double overshoot)
        {
            State = RoundState.Running;
            _clock = 0;
            InOvertime = false;
            FinishTime = PaceDuration;
            for (int i = 0; i < Capacity; i++) _scores[i] = new JumpScore();
            _contest = RoundContest.Create(_roster, Target);
            Effects?.StartRound(PaceDuration, Rules.Tricks, Rules.TeamAttack);
            Run(overshoot);
        }

        void Run(double dt)
        {
            double start = _clock, to = Math.Min(start + dt, FinishTime);
            Effects?.Advance(to - start);
            _clock = to;
            bool timeUp = _clock >= FinishTime;
            // A chase is only decided when its time is up; race and thief every step.
            bool decided = (Rules.Mode != ContestKind.Chase || timeUp || InOvertime) && _contest.EndStep();
            if (decided || (timeUp && (InOvertime || _overtime <= 0))) { Finish(); return; }
            if (!timeUp) return;
            // The rest of the step runs in overtime.
            InOvertime = true;
            FinishTime += _overtime;
            Run(dt - (to - start));
        }

        void Finish()
        {
            State = RoundState.Finished;
            FinishTime = _clock;
            _contest.FinalizeRanks();
        }

        void Reset()
        {
            State = RoundState.Roaming;
            _contest = null;
            _clock = 0;
            InOvertime = false;
            FinishTime = PaceDuration;
        }
    }

    /// <summary>
    /// Slots grouped into sides: each slot is its own side in solo rounds, otherwise the side is
    /// the team number (side 0 holds playing slots without a team).
    /// </summary>
    internal sealed class RoundRoster
    {
        internal readonly bool[] Playing;
        internal readonly int[] Team;
        internal MatchRules Rules;

        internal RoundRoster(int capacity, MatchRules rules)
        {
            Playing = new bool[capacity];
            Team = new int[capacity];
            Rules = rules;
        }

        internal int Sides => Rules.Teams == TeamMode.Solo ? Playing.Length : Rules.TeamCount + 1;
        internal int Side(int slot) => Rules.Teams == TeamMode.Solo ? slot : Team[slot];

        internal int Size(int side)
        {
            int size = 0;
            for (int slot = 0; slot < Playing.Length; slot++)
                if (Playing[slot] && Side(slot) == side) size++;
            return size;
        }

        internal int Count => Array.FindAll(Playing, playing => playing).Length;

        /// <summary>Deals the playing slots to the teams in turn: 1, 2, 3, 1, …</summary>
        internal void Balance()
        {
            int next = 0;
            for (int slot = 0; slot < Playing.Length; slot++)
                Team[slot] = Playing[slot] ? next++ % Rules.TeamCount + 1 : 0;
        }
    }

    /// <summary>Punktejagd: every clearance adds to the side; most points when time is up wins.</summary>
    internal sealed class TimedChase : RoundContest
    {
        internal TimedChase(RoundRoster roster) : base(roster, 0) { }

        internal override void Clear(int side, int multiplier, int bonus) => Totals[side] += multiplier * bonus;

        /// <summary>Decided with one leader; a tie opens the first decision.</summary>
        internal override bool EndStep()
        {
            if (Leaders(out _) == 1) return true;
            if (Decision == 0) NextDecision();
            return false;
        }

        int Leaders(out int best)
        {
            best = int.MinValue;
            int count = 0;
            for (int side = 0; side < Roster.Sides; side++)
            {
                if (!Active(side)) continue;
                if (Totals[side] > best) { best = Totals[side]; count = 0; }
                if (Totals[side] == best) count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Punkterennen: the first side at the target wins. Sides reaching it together go into a
    /// decision where the others are placed out and the next jump wins.
    /// </summary>
    internal sealed class PointRace : RoundContest
    {
        bool _scored;

        internal PointRace(RoundRoster roster, int target) : base(roster, target) { }

        internal override void Clear(int side, int multiplier, int bonus)
        {
            Totals[side] += multiplier * bonus;
            _scored = true;
        }

        internal override bool EndStep()
        {
            if (!_scored) return false;
            _scored = false;
            int best = int.MinValue, leaders = 0;
            for (int side = 0; side < Roster.Sides; side++)
            {
                if (!Active(side)) continue;
                if (Totals[side] > best) { best = Totals[side]; leaders = 0; }
                if (Totals[side] == best) leaders++;
            }
            if (best < Target) return false;
            // Everyone behind the leaders is placed by points, since unplaced sides rank 1 once a
            // decision has been made.
            for (int side = 0; side < Roster.Sides; side++)
                if (Active(side) && Totals[side] < best) Eliminate(side, PointsRank(side));
            if (leaders == 1) return true;
            NextDecision();
            return false;
        }

        int PointsRank(int side)
        {
            int rank = 1;
            for (int other = 0; other < Roster.Sides; other++)
                if (Roster.Size(other) > 0 && Totals[other] > Totals[side]) rank++;
            return rank;
        }
    }

    /// <summary>
    /// Punktedieb: every side starts with the target as its stock. A clearance takes points from
    /// every other active side, a hit costs the side a point, and a side at 0 is out. The last
    /// side left wins.
    /// </summary>
    internal sealed class PointThief : RoundContest
    {
        bool _changed;

        internal PointThief(RoundRoster roster, int target) : base(roster, target)
        {
            Array.Fill(Totals, target);
        }

        internal override void Joined(int side)
        {
            if (Roster.Size(side) == 1) Totals[side] = Target;
        }

        internal override void Clear(int side, int multiplier, int bonus)
        {
            for (int other = 0; other < Roster.Sides; other++)
                if (other != side && Active(other))
                    Totals[other] = Math.Max(0, Totals[other] - multiplier * bonus);
            _changed = true;
        }

        internal override void Hit(int side)
        {
            Totals[side] = Math.Max(0, Totals[side] - 1);
            _changed = true;
        }

        /// <summary>Sides emptied in the same step share the place they go out on.</summary>
        internal override bool EndStep()
        {
            if (!_changed) return ActiveSides <= 1;
            _changed = false;
            int place = ActiveSides, emptied = 0;
            for (int side = 0; side < Roster.Sides; side++)
                if (Active(side) && Totals[side] == 0) { Eliminate(side, place); emptied++; }
            if (emptied > 0) NextDecision();
            return ActiveSides <= 1;
        }
    }
}
