/*
 * Turns per-courier score rows into a ranked scorecard and paints it onto three identical Unity UI
 * layouts: a scaled overlay panel and the front and back faces of a world-space board.
 * RoundReadout and ScoreRow capture game values as plain structs, and ScoreStandings copies the
 * rows, sorts them with ScoreRow.ComesBefore and works out shared places. ScoreTable.Present runs
 * each frame: it refreshes titles when the mode, target, team count or finished state changes,
 * recomputes group headings, re-arranges every View only when the row count or grouping changes,
 * and rewrites only rows whose values or places changed. The overlay's scale is recomputed only
 * after a re-arrangement or a change in its size.
 */
using System.Collections.Generic;
using TheLastJump.Characters;
using UnityEngine;
using UnityEngine.UI;

namespace TheLastJump.UI
{
    /// A frozen snapshot of a round, enough for both the live strip and the result table.
    readonly struct RoundReadout
    {
        public readonly GameModes.RoundState State;
        public readonly Scoring.ScoreFrame Score;
        public readonly double Elapsed;
        public readonly int SecondsLeft;
        public readonly int Ready;
        public readonly int Participants;
        public readonly bool Guest;
        public readonly bool Playing;
        public readonly bool InOvertime;
        public readonly bool Delayed;
        internal readonly GameModes.MatchRules Rules;
        internal readonly int Team;
        internal readonly int Target;
        internal readonly int Decision;
        internal readonly bool Eliminated;
        internal readonly bool HasResult;
        internal readonly string StartIssue;

        /// <summary>
        /// Every per-player value is read for slot 0, so the readout describes that slot's view of
        /// the round.
        /// </summary>
        public RoundReadout(GameModes.ScoreChase game, Bootstrap.MeadowParty party = null)
        {
            State = game.State;
            Score = game.DisplayAt(0);
            Rules = game.Rules;
            Team = game.TeamOf(0);
            Target = game.Target;
            Decision = game.Decision;
            StartIssue = game.StartIssue;
            Eliminated = game.Eliminated(0);
            // A positive rank means the contest has already placed slot 0.
            HasResult = game.Rank(0) > 0;
            Elapsed = game.Elapsed;
            SecondsLeft = game.SecondsLeft;
            Guest = false;
            Delayed = false;
            Playing = game.IsPlaying(0);
            InOvertime = game.InOvertime;
            // Readiness is only counted while the round is still gathering.
            Ready = Participants = 0;
            // Without a party, or outside the gathering state, both counts stay 0. CountReady
            // returns the ready count and fills Participants through its out parameter.
            if (State == GameModes.RoundState.Gathering && party != null)
                Ready = party.CountReady(out Participants);
        }

        /// <summary>
        /// A guest's view for its slot, read from the confirmed frame at the smoothed clock.
        /// </summary>
        internal RoundReadout(in Networking.LiveMeadow live, int slot, GameModes.RoundSettings settings)
        {
            var frame = live.Confirmed;
            var match = frame.Match;
            State = live.State;
            Score = frame[slot].Score;
            Rules = match.Rules;
            Team = match.TeamOf(slot);
            Target = match.Target;
            Decision = match.Decision;
            StartIssue = null;
            Eliminated = match.Out(slot);
            HasResult = match.Rank(slot) > 0;
            Elapsed = State is GameModes.RoundState.Running or GameModes.RoundState.Finished ? live.Clock : 0;
            SecondsLeft = State switch
            {
                GameModes.RoundState.Gathering or GameModes.RoundState.Countdown => (int)System.Math.Ceiling(-live.Clock),
                GameModes.RoundState.Running => (int)System.Math.Ceiling(frame.FinishTime - live.Clock),
                _ => 0
            };
            Guest = true;
            Delayed = live.Delayed;
            Playing = frame[slot].Playing;
            // The frame carries no overtime flag; a finish beyond the paced duration means one.
            InOvertime = frame.FinishTime > match.Pace(settings.Duration);
            // Counted like MeadowParty.CountReady, from the seats' grounded feet.
            Ready = Participants = 0;
            if (State == GameModes.RoundState.Gathering)
                for (int i = 0; i < frame.Capacity; i++)
                {
                    var seat = frame[i];
                    if (!seat.Occupied || !seat.Playing) continue;
                    Participants++;
                    if (settings.AtMeetingPoint(seat.Motion.Position, seat.Motion.State == Player.MovementState.Grounded)) Ready++;
                }
        }
    }

    /// One courier's row, already gathered from whatever game the host is running.
    readonly struct ScoreRow
    {
        public readonly int Slot;
        public readonly Bootstrap.Courier Courier;
        public readonly bool IsLocal;
        public readonly bool Playing;
        internal readonly bool Eliminated;
        internal readonly int Team;
        /// The contest's rank for this row, or 0 when the contest gives none.
        internal readonly int Rank;
        /// The team's shared account; 0 for couriers without a team.
        internal readonly int TeamPoints;
        public readonly int Points;
        public readonly int Multiplier;
        public readonly int Jumps;
        public readonly int BestMultiplier;
        public readonly int Hits;

        public ScoreRow(int slot, Bootstrap.Courier courier, bool isLocal, bool playing, in Scoring.ScoreFrame score,
            int team = 0, int rank = 0, bool eliminated = false)
        {
            Slot = slot;
            Courier = courier;
            IsLocal = isLocal;
            Playing = playing;
            // Forcing the team to 0 for spectators keeps them out of team groups and team
            // accounts.
            Team = playing ? team : 0;
            Rank = rank;
            Eliminated = eliminated;
            // A team member carries the whole team account, so every member of one team shows the
            // same TeamPoints and sorts together.
            TeamPoints = Team > 0 ? score.Points : 0;
            // Rows are sorted within a team by contribution, but the account is whole.
            Points = !playing ? 0 : Team > 0 ? score.PersonalPoints : score.Points;
            // Spectators' stats are zeroed, so a stale score frame behind a spectator never counts
            // as a change in Matches.
            Multiplier = playing ? score.Multiplier : 0;
            Jumps = playing ? score.SuccessfulJumps : 0;
            BestMultiplier = playing ? score.BestMultiplier : 0;
            Hits = playing ? score.Hits : 0;
        }

        /// Compares what can change without touching Unity, so repeating the same
        /// readout does not rebuild the panel every frame.
        public bool Matches(ScoreRow other) =>
            Slot == other.Slot
            && Courier == other.Courier
            && IsLocal == other.IsLocal
            && Playing == other.Playing
            && Points == other.Points
            && Multiplier == other.Multiplier
            && Jumps == other.Jumps
            && BestMultiplier == other.BestMultiplier
            && Hits == other.Hits
            && Team == other.Team
            && Rank == other.Rank
            && Eliminated == other.Eliminated
            && TeamPoints == other.TeamPoints;

        /// <summary>
        /// Gives a total order. Playing rows come first, then a contest rank where both rows have
        /// one, then teamed rows before teamless ones, a higher team account, a lower team number,
        /// higher points, and finally the lower slot.
        /// </summary>
        public bool ComesBefore(ScoreRow other)
        {
            if (Playing != other.Playing)
                return Playing;
            // A contest's rank decides first, whatever the points say.
            if (Rank > 0 && other.Rank > 0 && Rank != other.Rank)
                return Rank < other.Rank;
            // Ordering equal accounts by team number keeps each team's members next to one
            // another. Two teams on 30 points, team 1 and team 2, therefore never interleave.
            if (Team != other.Team)
            {
                if (Team == 0 || other.Team == 0)
                    return Team != 0;
                if (TeamPoints != other.TeamPoints)
                    return TeamPoints > other.TeamPoints;
                return Team < other.Team;
            }
            if (Points != other.Points)
                return Points > other.Points;
            // Slots are distinct for distinct couriers, so this last step makes the sort
            // repeatable from frame to frame.
            return Slot < other.Slot;
        }
    }

    /// The settled leaderboard: the rows after sorting and ties have been resolved. Holds its own
    /// copies, so the caller may reuse the list it read rows from.
    internal sealed class ScoreStandings
    {
        /// <summary>
        /// Twelve is the fixed capacity. Update throws for more rows, and ScoreTable's per-row
        /// arrays share the same size.
        /// </summary>
        private readonly ScoreRow[] _source = new ScoreRow[12];
        /// <summary>
        /// Holds indices into _source in display order, and the indexer reads rows through it, so
        /// sorting never moves the row structs themselves.
        /// </summary>
        private readonly int[] _order = new int[12];

        public int Count { get; private set; }

        public ScoreRow this[int index] => _source[_order[index]];

        /// Whether anything is shown differently now — a new row, an edited count, or a new ordering.
        public bool Update(IReadOnlyList<ScoreRow> rows)
        {
            if (rows.Count > _source.Length)
                throw new System.ArgumentOutOfRangeException(nameof(rows));
            // A change in the count alone is enough to re-sort, even when every remaining row
            // matches.
            bool changed = Count != rows.Count;
            Count = rows.Count;
            for (int i = 0; i < Count; i++)
            {
                var row = rows[i];
                // Rows are compared by position in the caller's list, and only the ones that
                // differ are copied.
                if (_source[i].Matches(row))
                    continue;
                _source[i] = row;
                changed = true;
            }
            // With nothing changed, _order from the previous call is still valid and sorting is
            // skipped.
            if (!changed)
                return false;
            // Insertion sort: a handful of entries never justifies an allocating comparison.
            for (int i = 0; i < Count; i++)
            {
                // Insertion sort over indices: this[slot - 1] reads the already sorted prefix
                // through _order, and entries shift right while row i comes before them. For
                // sorted points 9, 5 and a new row of 7, the 5 moves down one place and the 7
                // lands in the middle.
                int slot = i;
                while (slot > 0 && _source[i].ComesBefore(this[slot - 1]))
                    _order[slot] = _order[--slot];
                _order[slot] = i;
            }
            return true;
        }

        /// Places are shared exactly where values are shared: a contest's rank decides, and otherwise
        /// every account without a team, and every team with equal points.
        public int Place(int index)
        {
            // Spectators get place 0, which the scorecard never shows as a place.
            var row = this[index];
            if (!row.Playing)
                return 0;
            if (row.Rank > 0)
                return row.Rank;
            if (row.Team > 0)
            {
                // A team's place is one more than the number of earlier teams with a strictly
                // larger account, counted once at each group's first row. For accounts 30, 30 and
                // 20, both 30s place 1 and the 20 places 3.
                int place = 1;
                for (int i = 0; i < index; i++)
                    if (i == 0 || this[i - 1].Team != this[i].Team)
                        if (this[i].TeamPoints > row.TeamPoints)
                            place++;
                return place;
            }
            // Couriers without a team and with equal points share the first of their places.
            while (index > 0 && this[index - 1].Team == 0 && this[index - 1].Points == row.Points)
                index--;
            // For teamless points 10, 7, 7 and 5, the rows place 1, 2, 2 and 4.
            return index + 1;
        }
    }

    /// The scorecard: an overlay panel and both faces of the board. Built once, repainted when
    /// values change, and laid out again only when the rows or their groups change.
    sealed class ScoreTable
    {
        /// <summary>
        /// Layout units of a full board face. The overlay panel uses the same width but its own
        /// height.
        /// </summary>
        const float Width = 1536;
        const float Height = 800;
        static readonly string[] Titles = { "Kurier", "Punkte", "Sprünge", "Treffer" };
        /// <summary>
        /// Five column boundaries for the four titles, so column i spans Edges[i] to Edges[i + 1].
        /// The first edge, 35, is also where rows and headers begin, so row-local positions
        /// subtract it.
        /// </summary>
        static readonly int[] Edges = { 35, 655, 945, 1235, 1501 };
        static readonly Color32 Ink = new(11, 34, 39, 255);
        static readonly Color32 Gold = new(255, 216, 125, 255);
        static readonly Color32 Cream = new(255, 247, 225, 255);
        static readonly Color32 Mint = new(201, 239, 223, 255);
        static readonly Color32 Brass = new(241, 190, 100, 195);

        readonly View[] _views;
        readonly RectTransform _shade;
        readonly RectTransform _panel;
        readonly ScoreStandings _standings = new();
        /// <summary>
        /// The rows and places last written to the views. They let unchanged rows be skipped, and
        /// LocalPlace reads the places.
        /// </summary>
        readonly ScoreRow[] _displayed = new ScoreRow[12];
        readonly int[] _places = new int[12];
        readonly string[] _cells = new string[Titles.Length];
        /// <summary>
        /// Starting at -1 means the first Present always arranges the views, even when there are no
        /// rows.
        /// </summary>
        int _count = -1;
        bool _finished;
        GameModes.ContestKind _mode;
        int _target;
        int _teams;
        /// <summary>
        /// Bit i is set when a group heading is placed above row i. Twelve rows fit easily in an
        /// int.
        /// </summary>
        int _groupStarts;
        Vector2 _lastSize;

        public ScoreTable(RectTransform hudRoot, Transform board, Font font)
        {
            // The shade stretches over the whole HUD root and stays hidden until Present asks for
            // the overlay.
            _shade = Box(hudRoot, "Standings overlay");
            _shade.anchorMin = Vector2.zero;
            _shade.anchorMax = Vector2.one;
            Fill(_shade, new Color32(4, 17, 26, 192));
            _shade.gameObject.SetActive(false);
            _panel = Box(_shade, "Scorecard");
            Fill(_panel, Ink);
            // The overlay's panel is the same layout scaled down. Both surfaces then show the same column widths and row rhythm.
            _views = new View[]
            {
                new(_panel, font),
                new(Face(board, -1), font, world: true),
                new(Face(board, 1), font, world: true),
            };
        }

        /// <summary>
        /// Passes the game's state, rules and target to the overload below.
        /// </summary>
        public void Present(GameModes.ScoreChase game, IReadOnlyList<ScoreRow> rows, bool showOverlay) =>
            Present(game.State, rows, showOverlay, game.Rules, game.Target);

        public void Present(GameModes.RoundState state, IReadOnlyList<ScoreRow> rows, bool showOverlay,
            GameModes.MatchRules rules = default, int target = 0)
        {
            bool finished = state == GameModes.RoundState.Finished;
            // A change in team count forces a re-grouping and re-arrangement below, even if no row
            // changed.
            bool layout = _teams != rules.TeamCount;
            if (_finished != finished || _mode != rules.Mode || _target != target || layout)
            {
                _finished = finished;
                _mode = rules.Mode;
                _target = target;
                _teams = rules.TeamCount;
                // A target of 0 shows the fixed place label. Otherwise Race modes show the target
                // as a goal and other modes show it as a start value.
                var goal = target == 0 ? "Apfelwiese"
                    : _mode == GameModes.ContestKind.Race ? $"Ziel  {target}"
                    : $"Start  {target}";
                foreach (var view in _views)
                {
                    view.Title.text = finished ? "Endstand" : rules.Name;
                    view.Title.fontSize = !finished && _mode == GameModes.ContestKind.Race ? 54 : 60;
                    // After the finish, the goal slot shows the rules' name, except in FreeWiesn,
                    // which keeps the goal text.
                    view.Goal.text = finished && _mode != GameModes.ContestKind.FreeWiesn ? rules.Name : goal;
                }
            }
            bool changed = _standings.Update(rows);
            // The previous mask stands unless the rows or the team count changed.
            int starts = _groupStarts;
            if (changed || layout)
            {
                starts = 0;
                for (int i = 0; i < _standings.Count; i++)
                {
                    var row = _standings[i];
                    // Without teams only the spectators get a heading.
                    if (_teams == 0 && row.Playing || i > 0 && row.Team == _standings[i - 1].Team && row.Playing == _standings[i - 1].Playing) continue;
                    // With teams, rows A, A, B and then a spectator set bits 0, 2 and 3, giving
                    // the mask 13. Without teams, two players and a spectator set only bit 2,
                    // giving 4.
                    starts |= 1 << i;
                }
            }
            bool reordered = _count != _standings.Count || starts != _groupStarts || layout;
            if (reordered)
            {
                _count = _standings.Count;
                // Zeroing the remembered size makes the next shown frame rescale the overlay, even
                // if it is hidden now.
                _lastSize = Vector2.zero;
                _groupStarts = starts;
                foreach (var view in _views) view.Arrange(_count, starts, _teams > 0);
            }
            if (changed || reordered)
            {
                for (int i = 0; i < _count; i++)
                {
                    var row = _standings[i];
                    int place = _standings.Place(i);
                    // Without a re-arrangement, a row keeps its text when both its place and its
                    // values are as last written.
                    if (!reordered && place == _places[i] && row.Matches(_displayed[i])) continue;
                    _displayed[i] = row;
                    _places[i] = place;
                    // Format fills the shared _cells array, which is written to all three views
                    // before the next row overwrites it.
                    Format(row);
                    foreach (var view in _views) view.Write(i, row, _cells);
                }
            }
            if (_shade.gameObject.activeSelf != showOverlay)
                _shade.gameObject.SetActive(showOverlay);
            // Scaling is skipped while hidden. The zeroed _lastSize makes it happen once the
            // overlay appears.
            if (!showOverlay) return;
            // Layout is expensive, so the scale is only worked out again when something moved.
            var size = _shade.rect.size;
            if (!reordered && size == _lastSize) return;
            _lastSize = size;
            // A little breathing room either side, but never past the shade.
            float scale = Mathf.Min(
                size.x * 0.94f / Width, size.y * 0.8f / _panel.rect.height);
            // Large screens stop at 1.12 times the layout size.
            _panel.localScale = Vector3.one * Mathf.Min(1.12f, scale);
        }

        /// The local courier's place in the laid out scorecard, and whether another row shares it.
        internal int LocalPlace(out bool tied)
        {
            tied = false;
            // Playing rows sort first, so a spectator in second place means at most one player,
            // and no place is reported.
            if (_count < 2 || !_standings[1].Playing)
                return 0;
            for (int i = 0; i < _count; i++)
            {
                if (!_standings[i].IsLocal || !_standings[i].Playing)
                    continue;
                // A team-mate sharing the place is no tie.
                for (int j = 0; j < _count; j++)
                    if (i != j && _places[j] == _places[i] && (_standings[i].Team == 0 || _standings[i].Team != _standings[j].Team))
                        tied = true;
                return _places[i];
            }
            // 0 when the local courier is absent or is spectating.
            return 0;
        }

        /// Names with a number, so two players on the same courier are still told apart.
        void Format(ScoreRow row)
        {
            // Any courier other than Fenn is shown under the second name.
            string name = row.Courier == Bootstrap.Courier.Fenn ? "Fenn" : "Milla";
            // Slot 2, when local, reads "Fenn 3 · Du", because slots are shown counting from 1.
            _cells[0] = $"{name} {row.Slot + 1}" + (row.IsLocal ? " · Du" : "");
            _cells[1] = row.Playing ? row.Points.ToString() : "–";
            _cells[2] = row.Playing ? row.Jumps.ToString() : "–";
            _cells[3] = row.Playing ? row.Hits.ToString() : "–";
        }

        static RectTransform Face(Transform board, int side)
        {
            // Each face root has the full board size, so world faces keep a fixed height whatever
            // the row count.
            var root = Box(board, side < 0 ? "Standings front" : "Standings back", Width, Height);
            root.gameObject.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            // Mirrored scale would change handedness, so the back face is rotated instead.
            root.localPosition = new(0, 1.8f, side * 0.13f);
            root.localRotation = Quaternion.Euler(0, side > 0 ? 180 : 0, 0);
            // At 0.003125 units per layout unit, a 1536 by 800 face measures 4.8 by 2.5 world
            // units.
            root.localScale = Vector3.one * 0.125f / 40f;
            var panel = Box(root, "Standings");
            Fill(panel, Ink);
            return panel;
        }

        static RectTransform Box(Transform parent, string name, float width = 0, float height = 0)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            // The new object takes its parent's layer, so a face on the board stays on the board's
            // layer.
            rect.gameObject.layer = parent.gameObject.layer;
            // Passing false keeps the local position, rotation and scale instead of preserving a
            // world pose.
            rect.SetParent(parent, false);
            // The default size of 0 leaves the size to the anchors. The shade's stretched anchors
            // with a zero delta make it fill its parent.
            rect.sizeDelta = new(width, height);
            return rect;
        }

        static Image Fill(RectTransform rect, Color32 color)
        {
            // Font-free marks: boards, bars and a rotated square.
            var image = rect.gameObject.AddComponent<Image>();
            // Decorations never take pointer events.
            image.raycastTarget = false;
            image.color = color;
            return image;
        }

        /// One copy of the scorecard's layout: the overlay card, or one face of the board.
        sealed class View
        {
            readonly bool _world;
            readonly Font _font;
            readonly RectTransform _root;
            readonly RectTransform _headers;
            readonly Text _empty;
            /// <summary>
            /// Per-row arrays of twelve entries, filled the first time a row or heading is needed.
            /// </summary>
            readonly GroupHeading[] _headings = new GroupHeading[12];
            readonly Image[] _rows = new Image[12];
            readonly Image[] _seams = new Image[12];
            readonly Image[] _cloth = new Image[12];
            /// <summary>
            /// Indexed by row and then by column, in the order of Titles.
            /// </summary>
            readonly Text[,] _labels = new Text[12, Titles.Length];
            public readonly Text Title;
            public readonly Text Goal;

            public View(RectTransform root, Font font, bool world = false)
            {
                _world = world;
                _root = root;
                _font = font;
                // Gold trim, title and goal, brass rules either side of the heading, then the column headers.
                Fill(At(root, "Trim", 0, 3, Width, 6), Gold);
                Title = Label(root, "Punktejagd", 60, Gold, 47, 62, 408, TextAnchor.MiddleLeft);
                Goal = Label(root, "Apfelwiese", 42, Cream, 1165, 62, 324, TextAnchor.MiddleRight);
                Fill(At(root, "Rule left", 466, 62, 160, 3), Brass);
                Fill(At(root, "Rule right", 910, 62, 160, 3), Brass);
                Label(root, "RANGLISTE", 37, Mint, 628, 62, 280);
                _empty = Label(root, "Noch keine Kuriere auf der Wiese",
                    42, Cream, 0, 156, Width);
                // The header strip is 70 high and spans 1466 units, from the first edge at 35 to
                // the last at 1501.
                _headers = At(root, "Columns", 35, 137, 1466, 70);
                for (int i = 0; i < Titles.Length; i++)
                    Column(_headers, i, 42, i == 1 ? Gold : Mint);
                Fill(At(_headers, "Divider", 0, 71, 1466, 3), Brass);
            }

            /// Lays the visible rows and group headings out and sizes the board to match.
            public void Arrange(int count, int starts, bool teams)
            {
                int gaps = 0;
                for (int i = 0; i < count; i++)
                    if ((starts & (1 << i)) != 0) gaps++;
                // Dense boards get slimmer headings.
                float headingHeight = count > 6 ? 48 : 65;
                // The height left after the headings is shared out among the rows.
                float remaining = 599 - gaps * headingHeight;
                // With four rows and two headings, headingHeight is 65, remaining is 469 and step is
                // min(112, 117) = 112. Twelve rows under three headings give headingHeight 48, remaining
                // 455 and step 37.
                float step = count == 0 ? 0 : Mathf.Min(112, Mathf.Floor(remaining / count));
                // Those cases give bottoms of 201 + 448 + 130 = 779 and 201 + 444 + 144 = 789.
                float bottom = 201 + step * count + gaps * headingHeight;
                // World faces keep the full board height, while the overlay panel shrinks to its
                // content so the scaling in Present fits it.
                _root.sizeDelta = new(Width, _world ? Height : bottom);
                _headers.gameObject.SetActive(count != 0);
                _empty.gameObject.SetActive(count == 0);
                // The text size follows the row height.
                int textSize = Mathf.Min(53, Mathf.FloorToInt(step * 0.68f));
                float top = 181;
                for (int i = 0; i < _rows.Length; i++)
                {
                    // Each heading takes headingHeight just above the row it starts, pushing that
                    // row down.
                    if ((starts & (1 << i)) != 0)
                    {
                        (_headings[i] ??= new(this, i)).Place(top, headingHeight);
                        top += headingHeight;
                    }
                    else
                        _headings[i]?.Hide();
                    // Rows past the count are hidden but kept for reuse.
                    if (i >= count)
                    {
                        if (_rows[i]) _rows[i].gameObject.SetActive(false);
                        continue;
                    }
                    if (!_rows[i])
                    {
                        var row = At(_root, $"Place {i + 1}", 35, 0, 1466, 0);
                        _rows[i] = Fill(row, Cream);
                        for (int c = 0; c < Titles.Length; c++)
                            _labels[i, c] = Column(row, c, textSize, Cream);
                    }
                    var rect = _rows[i].rectTransform;
                    rect.gameObject.SetActive(true);
                    // Rows are drawn 5 units shorter than their step, leaving a strip between
                    // rows.
                    rect.sizeDelta = new(1466, step - 5);
                    // x = 768 is 35 + 1466 / 2, the row's centre from the top-left anchor, and the
                    // row is centred vertically on its step.
                    rect.anchoredPosition = new(768, -top - step * 0.5f);
                    for (int c = 0; c < Titles.Length; c++)
                        _labels[i, c].fontSize = c == 1 ? Mathf.Min(textSize + 6, (int)(step * 0.78f)) : textSize;
                    // Slot marks appear only when there are no teams and more than one row.
                    ArrangeCourier(i, textSize, count > 1 && !teams);
                    top += step;
                }
            }

            /// Places the courier's name, and with showMark, the slot mark before it.
            void ArrangeCourier(int index, int size, bool showMark)
            {
                var text = _labels[index, 0];
                // For size 53, the inset is 72, so the name spans 514 of column 0's 586 units.
                float inset = showMark ? Mathf.Round(1.35f * size) : 0;
                float width = Edges[1] - Edges[0] - 34 - inset;
                text.fontSize = Mathf.Min(size, 49);
                text.rectTransform.sizeDelta = new(width, 70);
                text.rectTransform.anchoredPosition = new(34 + inset + width * 0.5f, 0);
                if (!showMark)
                {
                    if (_seams[index]) _seams[index].gameObject.SetActive(false);
                    return;
                }
                if (!_seams[index])
                {
                    var holder = Box(_rows[index].rectTransform, "Cloth seam");
                    holder.anchorMax = holder.anchorMin = new(0, 0.5f);
                    // The mark is a lozenge: a rotated square with a smaller one inside.
                    holder.localRotation = Quaternion.Euler(0, 0, 45);
                    _seams[index] = Fill(holder, Cream);
                    _cloth[index] = Fill(Box(holder, "Cloth"), Cream);
                }
                var mark = _seams[index].rectTransform;
                mark.gameObject.SetActive(true);
                // The mark's centre sits 34 plus about half a text size from the row's left edge.
                mark.anchoredPosition = new(34 + Mathf.Round(0.55f * size), 0);
                float diameter = Mathf.Round(0.75f * size);
                mark.sizeDelta = Vector2.one * diameter;
                // The inner square is 6 smaller, leaving a 3-unit seam-coloured border on each
                // side.
                _cloth[index].rectTransform.sizeDelta = Vector2.one * (diameter - 6);
            }

            public void Write(int index, ScoreRow row, string[] cells)
            {
                // The local row is solid gold with ink text, found without reading a word.
                _rows[index].color = row.IsLocal
                    ? Gold
                    : index % 2 == 0 ? new Color32(33, 72, 73, 255) : new Color32(22, 52, 57, 255);
                // A heading is stored at the index of the first row of its group, so it is written
                // from that row.
                _headings[index]?.Write(row);
                // Each mark is chosen by slot, so two couriers sharing a name are told apart at a glance.
                if (_cloth[index] != null && _seams[index].gameObject.activeSelf)
                {
                    // On the gold local row the border turns ink so the mark stays visible.
                    _seams[index].color = row.IsLocal ? Ink : Cream;
                    _cloth[index].color = CourierColours.Accent(row.Slot);
                }
                for (int i = 0; i < cells.Length; i++)
                {
                    // The local row's ink takes priority, then the mint used for spectators and
                    // eliminated couriers, then gold for the points column.
                    var label = _labels[index, i];
                    // Eliminated couriers stay where they were and go mint, so the type is the whole explanation.
                    label.color = row.IsLocal ? Ink
                        : !row.Playing || row.Eliminated ? Mint
                        : i == 1 ? Gold : Cream;
                    label.text = cells[i];
                }
            }

            Text Column(RectTransform parent, int column, int size, Color32 color)
            {
                // Column 0 is indented 34 units inside the row, so it starts at 34 and is 586
                // wide. Column 1 spans 620 to 910.
                int left = column == 0 ? 34 : 0;
                var text = Label(parent, Titles[column], size, color,
                    Edges[column] - 35 + left,
                    0, Edges[column + 1] - Edges[column] - left,
                    column == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter);
                // Cells anchor at the row's left middle, so they sit centred on the row's height.
                text.rectTransform.anchorMin = text.rectTransform.anchorMax = new(0, 0.5f);
                return text;
            }

            Text Label(RectTransform parent, string name, int size, Color32 color,
                float x, float y, float width, TextAnchor alignment = TextAnchor.MiddleCenter)
            {
                // Every label is 70 high and placed by At, so y is the distance from the parent's
                // top to the label's centre.
                var text = At(parent, name, x, y, width, 70).gameObject.AddComponent<Text>();
                text.font = _font;
                text.fontStyle = FontStyle.Bold;
                text.fontSize = size;
                text.color = color;
                text.alignment = alignment;
                // Text overflows instead of wrapping or clipping, so a long name spills out rather
                // than shrinking.
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.supportRichText = false;
                text.raycastTarget = false;
                text.text = name;
                return text;
            }

            static RectTransform At(RectTransform parent, string name,
                float left, float y, float width, float height)
            {
                var rect = Box(parent, name, width, height);
                // Anchoring to the top-left corner makes left the box's left edge and y the
                // downward distance to its centre.
                rect.anchorMin = rect.anchorMax = Vector2.up;
                rect.anchoredPosition = new(left + width * 0.5f, -y);
                return rect;
            }

            /// A team's own bar and name, placed afresh with each arrangement.
            sealed class GroupHeading
            {
                readonly RectTransform _bar;
                readonly Image _stripe;
                readonly Text _name;
                readonly Text _account;

                internal GroupHeading(View view, int index)
                {
                    // Created at the top of the root with height 60. Place moves and resizes it.
                    _bar = At(view._root, $"Group {index + 1}", 35, 0, 1466, 60);
                    _stripe = Fill(At(_bar, "Stripe", 0, 0, 11, 0), Mint);
                    _name = view.Label(_bar, "Team", 42, Cream, 33, 0, 680, TextAnchor.MiddleLeft);
                    _account = view.Label(_bar, "Teamkonto", 42, Cream, 730, 0, 700, TextAnchor.MiddleRight);
                    var middleLeft = new Vector2(0, 0.5f);
                    _name.rectTransform.anchorMin = _name.rectTransform.anchorMax = middleLeft;
                    _account.rectTransform.anchorMin = _account.rectTransform.anchorMax = middleLeft;
                    // The stripe and both texts are anchored at the bar's left middle, so they
                    // stay vertically centred when Place changes the bar's height.
                    _stripe.rectTransform.anchorMin = _stripe.rectTransform.anchorMax = middleLeft;
                }

                internal void Hide() => _bar.gameObject.SetActive(false);

                internal void Place(float y, float height)
                {
                    _bar.gameObject.SetActive(true);
                    _bar.sizeDelta = new(1466, height);
                    _bar.anchoredPosition = new(768, -y - height * 0.5f);
                    // A 65-high heading gets text of size 41, and a 48-high one gets size 30.
                    _name.fontSize = _account.fontSize = Mathf.FloorToInt(height * 0.64f);
                    // The stripe is 19 shorter than its bar.
                    _stripe.rectTransform.sizeDelta = new(11, height - 19);
                }

                internal void Write(ScoreRow row)
                {
                    // A heading that Arrange has hidden keeps its old text.
                    if (!_bar.gameObject.activeSelf) return;
                    // Teams 1 to 3 have their own colours. Spectators and teamless rows, both team
                    // 0, fall back to mint.
                    _stripe.color = _name.color = row.Team switch
                    {
                        1 => Gold,
                        2 => new(103, 233, 202, 255),
                        3 => new(214, 176, 255, 255),
                        _ => Mint,
                    };
                    _name.text = !row.Playing ? "Zuschauer" : row.Team == 0 ? "Ohne Team" : $"Team {GameModes.MatchRules.TeamName(row.Team)}";
                    // Only real teams show an account. Other headings clear the text.
                    _account.text = row.Team > 0 ? $"Teamkonto   {row.TeamPoints}" : "";
                }
            }
        }
    }
}
