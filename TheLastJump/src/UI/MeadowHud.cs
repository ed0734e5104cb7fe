/*
 * Drives the in-match overlay from per-frame calls: the local, guest and plain entry points each
 * wrap their source in a RoundReadout and pass it to the private Present, which picks the compass
 * target, score panel, centre banner and one guide prompt. Awake must run first because it builds
 * the standings, caption and keeper-dialog helpers, while the inventory and connection panels are
 * created on their first use. Most fields cache the last values shown so that text is rebuilt only
 * when a value changes. HideReadout clears those caches, so the next Present redraws everything.
 * State such as _watching and _lastState is written by Present and read by the power and
 * connection calls.
 */
using System.Collections.Generic;
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using TheLastJump.Networking;
using TheLastJump.PowerUps;
using UnityEngine;
using UnityEngine.UI;

namespace TheLastJump.UI
{
    /// <summary>
    /// Compact uGUI readout: score/combo plus a rope-tick clock for the active
    /// stage, bottom-left. Countdown, pause and result banners, center.
    /// </summary>
    public sealed class MeadowHud : MonoBehaviour
    {
        /// <summary>
        /// Which centre banner is up. Comparing it with _lastNotice decides whether the banner
        /// needs a new layout or only new text.
        /// </summary>
        private enum Notice
        {
            None,
            Pause,
            Countdown,
            Results
        }

        /// <summary>
        /// Reused for every standings pass and cleared first each time, so no list is allocated per
        /// frame.
        /// </summary>
        private readonly List<ScoreRow> _rows = new(12);
        [SerializeField] private Text _score;
        [SerializeField] private Text _clock;
        [SerializeField] private Text _combo;
        [SerializeField] private Text _banner;
        [SerializeField] private Text _distance;
        [SerializeField] private RectTransform _bearing;
        [SerializeField] private Transform _player;
        [SerializeField] private Transform _pivot;
        [SerializeField] private GameObject _scorePanel;
        [SerializeField] private GameObject _compass;
        [SerializeField] private GameObject _bannerPanel;
        [SerializeField] private ControlGuide _guide;
        [SerializeField] private Transform _board;
        private ScoreTable _standings;
        private ConnectionHud _connection;
        private PowerUpHud _inventory;
        private Canvas _canvas;
        private MatchCaption _caption;
        private KeeperDialog _dialog;
        private Vector2 _bannerPosition;
        private ContestKind _scoreMode;
        /// <summary>
        /// The -1 sentinels never equal a real value, so the first comparison always fails and
        /// forces the text to be written.
        /// </summary>
        private int _lastScore = -1, _lastCombo = -1, _lastTime = -1, _lastDistance = -1, _ready = -1;
        private string _powerKey, _powerButton;
        private bool _shield;
        /// <summary>
        /// Time until which the shield-absorbed prompt stays visible. A value of 0 means it is not
        /// shown.
        /// </summary>
        private float _blockedUntil;
        private bool _connecting, _showingTable, _watching, _menuVisible, _menuScores;
        private Notice _lastNotice = Notice.None;
        private int _lastCount, _lastShownPoints, _lastHits;
        private int _lastPlace, _participants, _gatherSeconds;
        private bool _lastTie, _atMarker;
        private string _gatherText;
        private bool _guidingToRope;
        private RoundState _lastState;
        private float _pulse;
        private float _resultsUntil;
        private float _introUntil;
        private bool _overtime;

        private void Awake()
        {
            // The controls card fades out through Fade(_introUntil - Time.time). Setting 0 means
            // it has already expired.
            _introUntil = SceneFlow.Options.ShowControls ? Time.time + 5 : 0;
            var canvas = _score.GetComponentInParent<Canvas>(true);
            _canvas = canvas;
            _bannerPosition = ((RectTransform)_bannerPanel.transform).anchoredPosition;
            // Scales the reference resolution by 100 / Hud. For example, Hud 125 gives 0.8 of the
            // authored resolution.
            canvas.GetComponent<CanvasScaler>().referenceResolution *= 100f / SceneFlow.Options.Hud;
            _standings = new((RectTransform)canvas.transform, _board, _score.font);
            _caption = new((RectTransform)canvas.transform, _scorePanel.GetComponent<Image>(), _score.font);
            _dialog = new((RectTransform)canvas.transform, _scorePanel.GetComponent<Image>(), _score.font, _guide);
        }

        /// <summary>
        /// Hides the whole canvas while editing. The comparison means the property is only written
        /// when it actually has to change.
        /// </summary>
        internal void SetMenu(bool visible, bool editing, bool scores)
        {
            _menuVisible = visible;
            _menuScores = scores;
            if (_canvas.enabled == editing)
                _canvas.enabled = !editing;
        }

        internal void ShowPowers(PowerUpSettings settings, PowerSnapshot powers, int slot,
            bool menu, bool pad, TrickAiming aim = null)
        {
            // The inventory is created only once powers are active. The key and pad labels are
            // read once, at creation.
            if (_inventory == null)
            {
                if (!powers.Active) return;
                var canvas = _score.GetComponentInParent<Canvas>(true);
                _inventory = new((RectTransform)canvas.transform, _score.font, settings.Icons());
                _powerKey = SceneFlow.Options.Bindings.Label(Player.FieldCommand.Power, false);
                _powerButton = SceneFlow.Options.Bindings.Label(
                    Player.FieldCommand.Power, true);
            }
            // A spectator gets an empty default status, so no held power or shield is shown for
            // another slot.
            var status = _watching ? default : powers[slot];
            // Detects a shield lost since the previous call: it was up last time and is now down.
            // This opens the message for 1.2 s, and its last 0.6 s fades out. _watching comes from
            // the previous Present.
            if (!powers.Active || _watching) _blockedUntil = 0;
            else if (_shield && !status.Shield) _blockedUntil = Time.time + 1.2f;
            _shield = status.Shield;
            if (!menu && !_showingTable && Time.time < _blockedUntil)
                _guide.ShowPrompt("Schild hat den Treffer abgewehrt", null, false,
                    Fade(_blockedUntil - Time.time));
            // The power counts as usable only if the status allows activation with the remaining
            // turbo, and either the held power is at most Stage1 or the trick system is not busy
            // with it for this slot.
            var usable = status.CanActivate(powers.TurboLeft)
                && (status.Held <= PowerState.Stage1
                    || !powers.Tricks.Busy(status.Held, slot, -1));
            // Passes slot -1 while watching. The panel stays hidden in menus and while the
            // standings table is open.
            _inventory.Present(powers.Active && !menu && !_showingTable, status.Held,
                pad ? _powerButton : _powerKey, usable, status.Shield, powers.TurboLeft,
                status.DoubleLeft, powers.Tricks, _watching ? -1 : slot, settings.Tricks,
                aim);
        }

        /// <summary>
        /// Builds one row per occupied party slot and keeps the slot index as the row id. After the
        /// round finishes, a player counts as playing only if they have a rank above 0.
        /// </summary>
        internal void Standings(ScoreChase game, MeadowParty party, bool showOverlay)
        {
            _rows.Clear();
            for (var i = 0; i < party.Capacity; i++)
            {
                var runner = party[i];
                if (runner != null)
                    _rows.Add(new(i, runner.Courier, runner.Motor.IsLocal,
                        game.IsPlaying(i) && (game.State != RoundState.Finished || game.Rank(i) > 0),
                        game.DisplayAt(i), game.TeamOf(i), game.Rank(i), game.Eliminated(i)));
            }
            // The overlay flag decides whether the full table is shown or only the compact board.
            _standings.Present(game, _rows, showOverlay);
        }

        /// <summary>
        /// The same rows built from a received frame; the given slot is marked local (-1 for none).
        /// </summary>
        internal void Standings(MeadowFrame frame, int slot, bool showOverlay)
        {
            _rows.Clear();
            var match = frame.Match;
            for (var i = 0; i < frame.Capacity; i++)
            {
                var seat = frame[i];
                if (seat.Occupied)
                    _rows.Add(new(i, seat.Courier, i == slot,
                        seat.Playing && (frame.State != RoundState.Finished || match.Rank(i) > 0),
                        seat.Score, match.TeamOf(i), match.Rank(i), match.Out(i)));
            }
            _standings.Present(frame.State, _rows, showOverlay, match.Rules, match.Target);
        }

        public void Present(ScoreChase game, bool paused, bool near, bool inside, bool stats,
            bool pad, bool control)
        {
            Present(new RoundReadout(game), paused, near, inside, stats, pad, control);
        }

        /// <summary>
        /// Slot 0 is treated as the local player. The standings overlay opens for menu scores, or
        /// for stats while not paused.
        /// </summary>
        internal void PresentLocal(ScoreChase game, MeadowParty party, bool paused, bool inside,
            bool stats, bool pad, KeeperConversation visit = null)
        {
            Standings(game, party, _menuScores || stats && !paused);
            var local = party[0];
            Present(new RoundReadout(game, party), paused, party.AtMeetingPoint(0), inside, stats, pad,
                local.Motor.InControl, visit);
        }

        internal void PresentConnection(bool host, string code, bool connected, int count, int capacity,
            int pingMs, int lossPercent, bool menu, bool pad, string waiting)
        {
            // Created on the first connection update. A Pause banner already on screen is retitled
            // here, because UpdateNotice never rewrites an unchanged Pause notice.
            if (_connection == null)
            {
                _connection = new(_scorePanel.GetComponent<Image>(), _score.font, _guide, SceneFlow.Options.Bindings);
                if (_lastNotice == Notice.Pause) _banner.text = "Menü";
            }
            // Runs only on the first call after the connection is lost. Setting _connecting
            // afterwards keeps the standings from being cleared again every frame.
            if (!connected && !_connecting)
            {
                _rows.Clear();
                _standings.Present(RoundState.Roaming, _rows, false);
                HideReadout();
            }
            _connecting = !connected;
            // Uses the state from the most recent Present to tell the connection panel whether a
            // round is under way.
            var active = _lastState == RoundState.Gathering || _lastState == RoundState.Countdown
                || _lastState == RoundState.Running;
            _guide.UseOnlineMenu(host && connected && menu && !string.IsNullOrEmpty(waiting));
            _connection.Present(host, code, connected, count, capacity, pingMs, lossPercent,
                menu, pad, waiting, active, _showingTable);
        }

        /// <summary>
        /// Returns false and clears the readout when there is no confirmed frame, the slot is 0 or
        /// out of range, or the slot's assignment differs from the one this guest holds.
        /// </summary>
        internal bool PresentGuest(in LiveMeadow live, int slot, uint assignment, RoundSettings settings,
            bool menu, bool inside, bool stats, bool pad)
        {
            var frame = live.Confirmed;
            if (frame == null || slot <= 0 || slot >= frame.Capacity
                || assignment == 0 || frame[slot].Assignment != assignment)
            {
                if (frame != null) Standings(frame, -1, false);
                else
                {
                    _rows.Clear();
                    _standings.Present(RoundState.Roaming, _rows, false);
                }
                HideReadout();
                return false;
            }
            var motion = frame[slot].Motion;
            bool grounded = motion.State == Player.MovementState.Grounded;
            Standings(frame, slot, _menuScores || stats && !menu);
            // The guest counts as in control only while grounded, jumping or diving. Any other
            // movement state produces the "Treffer!" prompt while running.
            Present(new RoundReadout(live, slot, settings), menu, settings.AtMeetingPoint(motion.Position, grounded),
                inside, stats, pad, grounded
                    || motion.State == Player.MovementState.Jumping
                    || motion.State == Player.MovementState.Diving);
            return true;
        }

        /// <summary>
        /// Resets the caches along with the visuals. _lastNotice None forces a new banner layout
        /// and _lastScore -1 forces the score text to be rewritten.
        /// </summary>
        private void HideReadout()
        {
            _caption.Hide();
            _inventory?.Hide();
            _shield = false;
            _blockedUntil = 0;
            _compass.SetActive(false);
            _scorePanel.SetActive(false);
            _bannerPanel.SetActive(false);
            _lastNotice = Notice.None; _lastState = RoundState.Roaming; _lastScore = -1;
            _pulse = 0; _showingTable = false;
            _guide.Hide();
        }

        private void Present(in RoundReadout game, bool paused, bool near, bool inside,
            bool stats, bool pad, bool control, KeeperConversation visit = null)
        {
            // Shared with ShowPowers, which hides the inventory while the table is open.
            _showingTable = _menuScores || stats && !paused;
            var running = game.State == RoundState.Running;
            var countdown = game.State == RoundState.Countdown;
            var gathering = game.State == RoundState.Gathering;
            var won = game.State == RoundState.Finished && game.HasResult;
            var eliminated = running && game.Eliminated;
            _watching = !game.Playing | eliminated;
            // A team-pick round where this player has no team yet (Team 0) blocks keeper choice
            // and shows the armband prompt instead.
            var teamPreparation = game.Rules.Teams == TeamMode.Pick && game.Team == 0;
            var choosing = visit != null && !teamPreparation && !gathering && !countdown
                && !running;
            // Only while choosing does the keeper's own proximity count. Otherwise the caller's
            // meeting-point flag is used.
            var atKeeper = choosing ? visit.Near : near;
            // During countdown and running, the arrow points to the rope while the player is
            // outside it and in control. Otherwise it shows until the player reaches the keeper or
            // meeting point.
            var compass = !paused && !stats && game.Playing && !eliminated
                && (countdown || running ? !inside && control : !atKeeper);
            // Reaching the keeper, a countdown or a pause ends the intro card for good.
            if (atKeeper || countdown || paused) _introUntil = 0;
            _dialog.Present(visit, game.Rules.Mode, pad);
            // The results banner gets 7 s from the frame the state first becomes Finished. This
            // must run before _lastState is updated below.
            if (won && _lastState != RoundState.Finished)
                _resultsUntil = Time.time + 7f;
            _lastState = game.State;
            _caption.Present(game, paused, stats);
            _compass.SetActive(compass);
            _scorePanel.SetActive(running && game.Playing && !paused);
            if (compass)
                UpdateCompass(choosing ? visit.TargetX : 0);
            if (running && game.Playing)
                UpdateScore(game);

            var notice = Notice.None;
            if (paused)
                notice = _menuVisible ? Notice.None : Notice.Pause;
            else if (countdown && game.Playing)
                notice = Notice.Countdown;
            else if (won && game.Playing && !stats)
            {
                // The results banner yields to an open keeper conversation and disappears once the
                // 7 s are over.
                if (visit?.Open != true && Time.time < _resultsUntil) notice = Notice.Results;
            }
            UpdateNotice(notice, game);
            // The first matching branch sets the only prompt for this frame, so the order of the
            // branches sets the priority.
            if (_menuScores || visit?.Open == true) _guide.Hide();
            else if (paused) _guide.ShowCard(pad, true, 1, game.Guest);
            else if (stats) _guide.Hide();
            else if (game.Delayed) _guide.ShowPrompt("Verbindung stockt");
            else if (!game.Playing && running && game.Decision != 0)
                _guide.ShowPrompt("Du schaust zu   ·   Die Entscheidung läuft");
            else if (!game.Playing) _guide.ShowPrompt("Du schaust zu   ·   Der Host kann dich freigeben");
            else if (eliminated) _guide.ShowPrompt("Ausgeschieden   ·   Du schaust bis zur nächsten Runde zu");
            else if (gathering) ShowMeeting(game, near);
            else if (countdown)
                _guide.ShowPrompt(inside ? "Bereit zum Sprung" : "Lauf zur Seilmitte");
            else if (running && !control) _guide.ShowPrompt("Treffer!");
            else if (running && game.Score.SuccessfulJumps == 0 && game.Score.Hits == 0)
                _guide.ShowPrompt("Halten für Höhe   ·   In der Luft erneut zum Hechten",
                    Player.FieldCommand.Jump, pad, Fade(4f - (float)game.Elapsed));
            else if (!running && teamPreparation)
                _guide.ShowPrompt("Wähle eine Teambinde vor der Seilmitte");
            else if (choosing && visit.Near && game.StartIssue != null)
                _guide.ShowPrompt(game.StartIssue);
            else if (choosing && visit.Near)
                _guide.ShowPrompt(visit.TargetX < 0
                    ? "Mit Cinnamon sprechen" : "Mit Honey sprechen",
                    Player.FieldCommand.StartRound, pad);
            else if (won)
                _guide.ShowPrompt(game.Guest ? "Ergebnis"
                    : "Ergebnis   ·   Sprich für die nächste Runde mit einem Bären",
                    Player.FieldCommand.Stats, pad, Fade(_resultsUntil - Time.time));
            else if (!running && near && game.Guest)
                _guide.ShowPrompt("Der Host startet die Runde");
            else if (!running) _guide.ShowCard(pad, false, Fade(_introUntil - Time.time), game.Guest);
            else _guide.Hide();
        }

        /// <summary>
        /// The string is rebuilt only when readiness, headcount, seconds or the at-marker flag
        /// change. For example, near with 2 of 3 ready and 12 s left gives "Warte auf die Gruppe
        /// ·   2 von 3   ·   12 s". The count is left out for a single participant.
        /// </summary>
        private void ShowMeeting(in RoundReadout game, bool near)
        {
            if (_ready != game.Ready || _participants != game.Participants
                || _gatherSeconds != game.SecondsLeft || _atMarker != near)
            {
                _atMarker = near;
                _ready = game.Ready;
                _participants = game.Participants;
                _gatherSeconds = game.SecondsLeft;
                var task = near ? "Warte auf die Gruppe" : "Lauf zum Seil";
                var people = _participants > 1 ? $"   ·   {_ready} von {_participants}" : "";
                _gatherText = $"{task}{people}   ·   {_gatherSeconds} s";
            }
            _guide.ShowPrompt(_gatherText);
        }

        /// <summary>
        /// Returns 1 while at least 0.6 s remain, then falls linearly to 0. For example, 0.3 s
        /// gives 0.5, and negative times clamp to 0.
        /// </summary>
        private static float Fade(float remaining) => Mathf.Clamp01(remaining / 0.6f);

        private void UpdateNotice(Notice notice, in RoundReadout game)
        {
            bool tie = false;
            // The local place is queried only for results, so the other notices compare against
            // place 0.
            int place = notice == Notice.Results ? _standings.LocalPlace(out tie) : 0;
            // A new notice gets a new layout. An unchanged one returns early unless the countdown
            // second or the result figures have changed, so Pause and None are never rewritten.
            if (notice != _lastNotice)
            {
                _bannerPanel.SetActive(notice != Notice.None);
                bool countdown = notice == Notice.Countdown;
                var rect = (RectTransform)_bannerPanel.transform;
                // In team or non-Group contests, the countdown and results banners move 32 units
                // down.
                bool competition = game.Rules.TeamCount != 0 || game.Rules.Mode != ContestKind.Group;
                rect.anchoredPosition = _bannerPosition
                    + (competition && (countdown || notice == Notice.Results) ? Vector2.down * 32 : Vector2.zero);
                rect.sizeDelta = countdown ? new(108, 108)
                    : notice == Notice.Pause ? new(220, 86) : new(615, 124);
                _banner.fontSize = countdown ? 68 : 42;
            }
            else if (notice == Notice.None || notice == Notice.Pause
                || notice == Notice.Countdown && game.SecondsLeft == _lastCount
                || notice == Notice.Results && _lastShownPoints == game.Score.Points
                    && _lastHits == game.Score.Hits && _lastPlace == place && _lastTie == tie)
                return;
            _lastPlace = place;
            _lastTie = tie;
            _lastNotice = notice; _lastCount = game.SecondsLeft;
            _lastShownPoints = game.Score.Points; _lastHits = game.Score.Hits;
            switch (notice)
            {
                case Notice.Pause:
                    _banner.text = game.Guest || _connection != null ? "Menü" : "Pause";
                    break;
                case Notice.Countdown:
                    _banner.text = _lastCount.ToString();
                    break;
                case Notice.Results:
                    var standing = place == 0 ? "Ergebnis" : tie ? $"Platz {place} geteilt" : $"Platz {place}";
                    // A tie shrinks the font so that the longer shared-place text fits. It is
                    // reset to 42 on every layout change.
                    _banner.fontSize = tie ? 34 : 42;
                    var points = _lastShownPoints == 1 ? "1 Punkt" : $"{_lastShownPoints} Punkte";
                    var jumps = game.Score.SuccessfulJumps;
                    var count = jumps == 1 ? "1 Sprung" : $"{jumps} Sprünge";
                    // The second line uses rich-text size tags for smaller detail text.
                    _banner.text = $"{standing}   ·   {points}\n<size=22>{count}     "
                        + $"{_lastHits} Treffer     Beste Serie ×{game.Score.BestMultiplier}</size>";
                    break;
            }
        }

        private void UpdateCompass(float keeperX)
        {
            // Switching between rope and keeper re-anchors the compass and resets _lastDistance,
            // so the label is rewritten with the new name.
            bool guidingToRope = keeperX == 0;
            if (_guidingToRope != guidingToRope)
            {
                _guidingToRope = guidingToRope;
                _lastDistance = -1;
                var rect = (RectTransform)_compass.transform;
                rect.anchorMin = rect.anchorMax
                    = new(guidingToRope ? 0 : 0.5f, 1);
                rect.anchoredPosition = new(guidingToRope ? 174f : 0, -57);
            }
            // The target is the world point (keeperX, 0, 0), so the rope centre is the origin.
            // Height is dropped so only horizontal distance counts.
            var to = Vector3.right * keeperX - _player.position;
            to.y = 0;
            var inward = Vector3.ProjectOnPlane(_pivot.forward, Vector3.up);
            // SignedAngle about up is positive clockwise seen from above, while UI z rotation
            // turns counter-clockwise. The negation makes the arrow turn toward the target.
            _bearing.localRotation = Quaternion.Euler(0, 0,
                -Vector3.SignedAngle(inward, to, Vector3.up));
            // Whole metres only, so the label changes at most once per metre.
            int distance = Mathf.RoundToInt(to.magnitude);
            if (distance == _lastDistance) return;
            _lastDistance = distance;
            _distance.text = guidingToRope
                ? $"Seilmitte   {distance} m" : $"Seilbär   {distance} m";
        }

        private void UpdateScore(in RoundReadout game)
        {
            // A mode change also forces a rewrite, since Thief mode uses a different label.
            if (_lastScore != game.Score.Points || _scoreMode != game.Rules.Mode)
            {
                _scoreMode = game.Rules.Mode;
                _lastScore = game.Score.Points;
                var label = game.Rules.Mode == ContestKind.Thief ? "VORRAT" : _lastScore == 1 ? "PUNKT" : "PUNKTE";
                _score.text = $"{_lastScore}  <size=19>{label}</size>";
                // A new non-zero score starts a pulse at 1. It decays at 4 per second, about 0.25
                // s in total, and scales the score by up to 1.1. For example, a pulse of 0.5 gives
                // a scale of 1.05.
                _pulse = _lastScore != 0 && !SceneFlow.Options.ReducedEffects ? 1 : 0;
            }
            _pulse = Mathf.Max(0, _pulse - Time.deltaTime * 4);
            _score.rectTransform.localScale = Vector3.one * (1f + 0.1f * _pulse);
            // Group mode counts down the remaining seconds. The other modes show elapsed time,
            // truncated to whole seconds.
            int time = game.Rules.Mode == ContestKind.Group
                ? game.SecondsLeft : (int)game.Elapsed;
            if (_lastTime != time || _overtime != game.InOvertime)
            {
                _lastTime = time;
                _overtime = game.InOvertime;
                // For example, 125 s shows "02:05". Overtime adds a leading "+".
                _clock.text = (_overtime ? "+" : "") + $"{_lastTime / 60:00}:{_lastTime % 60:00}";
            }
            if (_lastCombo == game.Score.Multiplier) return;
            _lastCombo = game.Score.Multiplier;
            _combo.text = $"×{_lastCombo}";
        }
    }
}
