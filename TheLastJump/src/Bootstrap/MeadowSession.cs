/*
 * Runs one round on this machine. Awake builds the ScoreChase simulation, the party, the views
 * and, when online, a MeadowLink plus either a MeadowHost or a MeadowGuest. Offline and host
 * sessions simulate in FixedUpdate: they judge rope sweeps, advance the round, cue sounds, and
 * then the host sends a tick. A guest only samples input and sends it through MeadowGuest. Update
 * handles pausing and the round menu, draws the rope extrapolated past the last fixed tick, and
 * feeds the HUD, while LateUpdate drives the music. Setting _leaving halts all three loops; when
 * online, the link is closed before the menu scene loads.
 */
using System;
using System.Collections;
using TheLastJump.Audio;
using TheLastJump.Characters;
using TheLastJump.GameModes;
using TheLastJump.Networking;
using TheLastJump.PowerUps;
using TheLastJump.Rope;
using TheLastJump.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Game = TheLastJump.GameModes.ScoreChase;
using Pose = TheLastJump.Rope.RopePose;

namespace TheLastJump.Bootstrap
{
    /// <summary>
    /// Assembles and runs one round of the game.
    /// </summary>
    public sealed class MeadowSession : MonoBehaviour
    {
        [SerializeField] SceneFlow _flow;
        [SerializeField] RoundSettings _round;
        [SerializeField] RopeSettings _rope;
        [SerializeField] PowerUpSettings _power;
        [SerializeField] PanelSettings _menuPanel;
        [SerializeField] VisualTreeAsset _rulesLayout;
        [SerializeField] Material _ghostTemplate;
        [SerializeField] RopeView _cord;
        [SerializeField] TheLastJump.Player.PlayerMotor _player;
        [SerializeField] TheLastJump.Player.FieldInput _input;
        [SerializeField] GameObject _milla, _fenn;
        KeeperConversation _visit;
        [SerializeField] MeadowHud _hud;
        [SerializeField] AudioManager _audio;
        [SerializeField] MeadowFeedback _feedback;
        ScoreChase _game;
        RopeShape _shape;
        const int PlayerLimit = 6;
        MeadowParty _party;
        /// <summary>
        /// Swing step last heard. PlaySwingSound only plays when the step changes, and
        /// StartCountdown resets this to 0.
        /// </summary>
        int _lastSwingSound;
        /// <summary>
        /// Once _leaving is set, Update, FixedUpdate and LateUpdate all do nothing.
        /// </summary>
        bool _paused, _leaving;
        GuestFeedback _guest;
        MeadowLink _link;
        MeadowHost _host;
        MeadowGuest _viewer;
        /// <summary>
        /// Becomes true on the first frame _viewer.Present reports success and stays true, because
        /// it is ORed in.
        /// </summary>
        bool _received;
        /// <summary>
        /// One snapshot is reused every frame rather than allocated anew.
        /// </summary>
        readonly PowerSnapshot _localPowers = new PowerSnapshot();
        PowerUpView _badges;
        TrickAiming _aim;
        TrickView _tricks;
        TeamBands _bands;
        GhostView _ghosts;
        RoundMenu _rules;

        internal MeadowParty Party => _party;
        internal MeadowFrame GuestFrame => _viewer?.Frame;
        /// <summary>
        /// Returns -1 when this session is not a guest.
        /// </summary>
        internal int GuestSlot => _viewer?.Slot ?? -1;
        /// <summary>The round simulation.</summary>
        public Game Game => _game;
        /// <summary>True while the local player is at the meeting point.</summary>
        public bool AtMeetingPoint => _party.AtMeetingPoint(0);
        /// <summary>
        /// True only when the conversation is open and TargetX has the same sign as keeperX,
        /// because their product must be positive; a keeper at x = 0 never matches.
        /// </summary>
        internal bool TalkingToKeeper(float keeperX) =>
            _visit != null && _visit.Open && _visit.TargetX * keeperX > 0f;
        /// <summary>
        /// The Visible* values read from _guest when it is set and from the local simulation
        /// otherwise.
        /// </summary>
        internal RoundState VisibleState => _guest?.State ?? _game.State;
        internal int VisiblePoints => _guest?.Points ?? _game.DisplayAt(0).Points;
        internal int VisibleJumps => _guest?.Jumps ?? _game.Score.SuccessfulJumps;
        internal int VisibleHits => _guest?.Hits ?? _game.Score.Hits;
        internal Vector2 VisibleSwing => _cord.Swing;
        /// <summary>
        /// Because ?? binds looser than +, only the local PhaseSeconds gets the time since the last
        /// fixed tick added. A guest Clock is used as is. For example, Countdown 3, PhaseSeconds
        /// 0.5 and 0.01 s since the tick give 3.51.
        /// </summary>
        internal float CountdownAge => (float)(_round.Countdown +
            (_guest?.Clock ?? _game.PhaseSeconds + (Time.timeAsDouble - Time.fixedTimeAsDouble)));

        void Awake()
        {
            // Exactly one courier body stays active, the one matching the menu selection.
            _milla.SetActive(SceneFlow.Selected == Courier.Milla);
            _fenn.SetActive(SceneFlow.Selected == Courier.Fenn);
            var connection = SceneFlow.Connection;
            // The last argument is true only for an online host.
            _game = new ScoreChase(
                _round.Duration, _round.Countdown, PlayerLimit, _round.Overtime,
                connection.Online && connection.Host);
            var camera = Camera.main.transform;
            _badges = new PowerUpView(_power, camera, transform);
            _aim = new TrickAiming(Camera.main.GetComponent<Camera>(), _power.Tricks);
            _bands = new TeamBands(transform, camera);
            _ghosts = new GhostView(_ghostTemplate);
            _shape = _rope.Shape;
            _party = new MeadowParty(_game, _round, _rope, _player,
                SceneFlow.Selected, _milla, _fenn);
            _cord.Initialize(_shape);
            _visit = new KeeperConversation(_shape.HalfSpan, _round);
            // Only offline and host sessions own PowerEffects; a guest's _game.Effects stays
            // unset, so every Effects call below sits on a non-guest path.
            if (!connection.Online || connection.Host)
                _game.Effects = new PowerEffects(PlayerLimit, _power, Environment.TickCount, _rope);
            if (connection.Online)
            {
                _link = new MeadowLink(connection, SceneFlow.Selected, PlayerLimit);
                if (connection.Host)
                    _host = new MeadowHost(_party, _game, _link);
                else
                    _viewer = new MeadowGuest(_link, _player, _round, _rope, _power, _milla, _fenn);
            }
            // Applies the unpaused state at startup: time scale 1, cursor locked, audio running.
            SetPaused(false);
        }

        void Start()
        {
            // Only offline and host sessions place the party; a guest waits for frames from the
            // link.
            if (_viewer == null) _party.Arrive();
            _link?.Start();
        }

        void Leave(string notice = null)
        {
            // The flag is set before the coroutine starts so that the update loops stop on this
            // same frame.
            _leaving = true;
            if (_link != null) { StartCoroutine(CloseGroup(notice)); return; }
            _flow.ReturnToMenu(notice);
        }

        IEnumerator CloseGroup(string notice)
        {
            // When closing starts, this waits up to one second of real time for the link to drain,
            // then waits one more frame, shuts down, waits for Stopped, disposes the link and
            // loads the menu.
            if (_link.CloseGroup())
            {
                var deadline = Time.realtimeSinceStartupAsDouble + 1.0;
                while (!_link.Drained && Time.realtimeSinceStartupAsDouble < deadline)
                    yield return null;
                yield return null;
            }
            _link.BeginShutdown();
            while (!_link.Stopped) yield return null;
            _link.Dispose();
            _flow.ReturnToMenu(notice);
        }

        void LateUpdate()
        {
            if (!_leaving && (_viewer == null || _received))
                _audio.PresentMusic(VisibleState, _guest?.Clock ?? _game.Elapsed);
        }

        void Update()
        {
            if (_leaving) return;
            // A link failure or a guest timeout ends the session. The timeout can only occur
            // online, so _link is set when Failure is read.
            if (_link?.Failure != null || (_viewer?.TimedOut ?? false))
            {
                Leave(_link.Failure ?? GroupInvitation.Notice(null, _received));
                return;
            }
            bool pause = _input.PausePressed;
            // A viewer who has not yet received the round leaves at once on pause.
            if (_viewer != null && !_received && pause) { Leave(); return; }
            bool menuOpen = _rules?.Open == true || _rules?.ShowingScores == true;
            // Pressing pause while the keeper conversation is open does not toggle pause; the
            // press reaches _visit.Step instead.
            bool pausedTalk = pause && _visit.Open;
            if (pause && !pausedTalk)
            {
                // With the rules panel or scores showing, pause closes that panel rather than
                // unpausing.
                if (menuOpen) _rules.Cancel();
                else SetPaused(!_paused);
            }
            else if (_paused && _rules?.ResumeRequested == true) SetPaused(false);
            // Leaving needs the game paused with no panel open. For a host, Menu pressed while
            // Copy is held does not leave, and that input still reaches ManageGuests.
            if (_paused && !menuOpen &&
                (_rules?.LeaveRequested == true ||
                 (_input.MenuPressed && (_host == null || !_input.CopyPressed)))) { Leave(); return; }
            // The round menu is built lazily the first time the game pauses.
            if (_paused && _rules == null)
                _rules = new RoundMenu(transform, _menuPanel, _rulesLayout, _game, _party);
            _rules?.Present(_paused, _input.UsingGamepad);
            _hud.SetMenu(_paused, _rules?.Open == true, _rules?.ShowingScores == true);
            // While the rules panel is open, nothing below runs this frame.
            if (_rules?.Open == true) return;
            // A guest presents what it has received and returns; it never runs the local
            // simulation paths.
            if (_viewer != null)
            {
                _received |= _viewer.Present(this, _paused,
                    _input.ShowStats, _input.UsingGamepad);
                _hud.PresentConnection(false, null, _received, _viewer.Count,
                    PlayerLimit, _link.Ping(Unity.Netcode.NetworkManager.ServerClientId), _viewer.Loss, _paused, _input.UsingGamepad, null);
                return;
            }
            // The conversation is blocked while paused, during a paused talk, or while stats show,
            // and it starts only on a Start press that is not also a pause.
            _visit.Step(_game, _player.transform.position, _player.Grounded,
                _paused | pausedTalk || _input.ShowStats, _input.StartPressed && !pause);
            // A host keeps drawing while paused because an online pause leaves time running (see
            // SetPaused).
            if (_game.State == RoundState.Countdown && (!_paused || _host != null))
            {
                // Extrapolated past the last fixed tick so the lift moves every display frame.
                double ahead = Time.timeAsDouble - Time.fixedTimeAsDouble;
                // Progress is advanced by the extrapolated fraction of the countdown. For example,
                // progress 0.5, 0.01 s ahead and a 3 s countdown give about 0.5033.
                _cord.Draw(Pose.Lift(_game.CountdownProgress + ahead / _round.Countdown,
                    _round.Countdown, _rope.StartRpm));
            }
            else if (_game.State == RoundState.Running && (!_paused || _host != null))
            {
                // Projected past the last fixed tick, but never beyond the finish.
                double ahead = Math.Clamp(
                    Time.timeAsDouble - Time.fixedTimeAsDouble, 0.0,
                    _game.FinishTime - _game.Elapsed);
                _cord.Draw(_game.Effects.Project(ahead));
            }
            _hud.PresentLocal(_game, _party, _paused,
                _party[0].Judge.InReach(_player.transform.position),
                _input.ShowStats, _input.UsingGamepad, _visit);
            // Outside Running the snapshot is captured without effects.
            _localPowers.Capture(_game.State == RoundState.Running
                ? _game.Effects : null, PlayerLimit);
            PresentPowers(_localPowers, 0, _paused, _input.UsingGamepad,
                (float)(Time.timeAsDouble - Time.fixedTimeAsDouble));
            // Passing null makes the bands and ghosts follow the local simulation.
            PresentCouriers(null);
            if (_host != null)
            {
                string code = SceneFlow.Connection.Code;
                // The host may manage guests only while paused with neither the rules nor the
                // scores panel showing. The call returns a refusal message that the HUD shows.
                string refusal = _host.ManageGuests(
                    _paused && !menuOpen && _rules?.ShowingScores != true, _input, code);
                _hud.PresentConnection(true, code, _link.Connected,
                    _party.Count, PlayerLimit, _host.MaxPing(), -1, _paused,
                    _input.UsingGamepad, refusal);
            }
        }

        /// <summary>
        /// With a null frame, teams, bodies and ghosting come from the local simulation; otherwise
        /// they come from the guest's received frame.
        /// </summary>
        void PresentCouriers(MeadowFrame frame)
        {
            var match = frame == null ? _game.Rules : frame.Match.Rules;
            var state = frame == null ? _game.State : frame.State;
            // Team bands appear only in Lobby or Finished, and a team count is given only in Pick
            // mode, with 0 otherwise.
            var mode = state == RoundState.Lobby || state == RoundState.Finished
                ? match.Teams : TeamMode.Off;
            _bands.Present(mode == TeamMode.Pick ? match.TeamCount : 0, Time.time);
            int capacity = frame?.Capacity ?? _party.Capacity;
            for (int i = 0; i < capacity; i++)
            {
                int team = frame == null ? _game.TeamOf(i) : frame.Match.TeamOf(i);
                // On a guest, its own slot uses the local player body and every other slot uses
                // the remote body.
                var body = frame == null ? _party[i]?.Motor.transform
                    : i == GuestSlot ? _player.transform : _viewer?.Remote(i);
                _bands.Wear(i, body, team);
                // A slot shows as a ghost when it cannot compete; on a guest, when it is not
                // playing or is out during Running.
                var ghost = frame == null ? !_game.CanCompete(i)
                    : !frame[i].Playing || state == RoundState.Running && frame.Match.Out(i);
                _ghosts.Show(i, body, ghost);
            }
        }

        /// <summary>
        /// Shows a guest's received round: cues, rope, HUD, powers and couriers from the live
        /// frame. Returns false while this guest's seat isn't in it yet.
        /// </summary>
        internal bool PresentGuest(GuestFeedback feedback, in LiveMeadow live, bool menu, bool stats, bool pad)
        {
            _guest = feedback;
            feedback.Present(in live, _audio, _feedback, SceneFlow.Options.ReducedEffects);
            _cord.Draw(live.Rope);
            bool shown = _hud.PresentGuest(in live, feedback.Slot, feedback.Assignment, _round, menu,
                _party[0].Judge.InReach(_player.transform.position), stats, pad);
            if (!shown) return false;
            var frame = live.Confirmed;
            PresentPowers(frame.Powers, feedback.Slot, menu, pad, 0f);
            PresentCouriers(frame);
            return true;
        }

        void PresentPowers(PowerSnapshot powers, int slot, bool menu, bool pad, float ahead)
        {
            for (int station = 0; station < PowerUpField.SpawnCount; station++)
                _badges.Present(station, powers.Offered(station), Time.time);
            // TrickView is created on the first active snapshot and reused after that.
            if (powers.Active && _tricks == null)
                _tricks = new TrickView(transform, _power, _player, _audio,
                    SceneFlow.Options.ReducedEffects);
            _tricks?.Present(powers, _aim, menu, slot, _party, _viewer, ahead);
            _hud.ShowPowers(_power, powers, slot, menu, pad, _aim);
            _audio.PresentPowers(powers, slot);
        }

        void StartCountdown()
        {
            // Each countdown gets fresh judges, and the swing step reset lets the first swing of
            // the round play.
            _party.NewJudges();
            _lastSwingSound = 0;
            _audio.Count();
        }

        void FixedUpdate()
        {
            if (_leaving) return;
            float dt = Time.fixedDeltaTime;
            // Paused players produce no movement.
            var movement = _paused ? default : _player.ReadInput();
            int slot = _viewer == null ? 0 : GuestSlot;
            var guestFrame = GuestFrame;
            // A slot plays only while Running, and only while it can compete or, on a guest, while
            // it is not out.
            bool playing = guestFrame != null
                ? guestFrame.State == RoundState.Running && guestFrame[slot].Playing &&
                    !guestFrame.Match.Out(slot)
                : _viewer == null && _game.State == RoundState.Running && _game.CanCompete(0);
            // Power status is empty unless the slot is playing and unpaused, so aiming sees
            // nothing to activate.
            var status = playing && !_paused
                ? guestFrame != null ? guestFrame.Powers[slot] : _game.Effects.Status(0)
                : default;
            bool activate = _aim.Sample(_input.ConsumePower(), _input.PowerHeld, in status,
                slot, _player.transform.position, _party, PlayerLimit, guestFrame,
                out var target, guestFrame?.Match.Rules.TeamAttack ?? _game.Rules.TeamAttack);
            // A guest sends its input and target to the host and stops; all judging and sound
            // below is host or offline only.
            if (_viewer != null)
            {
                _viewer.SendTick(dt, in movement, activate, in target);
                return;
            }
            if (activate) _party.Activate(0, status.PickupId, in target);
            _party.Move(dt, movement);
            if (_player.TookOff) _audio.Jump();
            if (_player.Landed) _audio.Land();
            var before = _game.State;
            int secondsBefore = _game.SecondsLeft;
            double priorFinish = _game.FinishTime;
            var earlierPose = default(Pose);
            float intervalFrom = 0f, intervalTo = 0f;
            // Sweeps are judged before Advance, from the current pose to the pose at the end of
            // the clipped span. For example, dt 0.02, Elapsed 59.99 and finish 60 give to = 60, so
            // intervalTo = 0.5.
            if (before == RoundState.Running)
            {
                // Judge the rope's sweep across this step, clipped at the scheduled finish.
                double from = _game.Elapsed, to = Math.Min(from + dt, priorFinish);
                intervalTo = Mathf.Clamp01((float)((to - from) / dt));
                earlierPose = _game.Effects.Project(to - from);
                JudgeInterval(_game.Effects.Project(), earlierPose, intervalFrom, intervalTo);
            }
            // The round leaves Gathering only once every party member is present.
            bool released = before == RoundState.Gathering && _party.AllPresent();
            _game.Advance(dt, released);
            if (_game.State == RoundState.Lobby && before != RoundState.Lobby)
                // Clear the rope when the round returns to the lobby.
                _cord.Draw(default);
            if (before == RoundState.Gathering && _game.State == RoundState.Countdown)
                StartCountdown();
            else if (_game.State == RoundState.Countdown && secondsBefore != _game.SecondsLeft)
                _audio.Count();
            if (before == RoundState.Countdown && _game.State == RoundState.Running)
            {
                _audio.BeginRound();
                // judge the part of this step that already ran after the countdown ended
                JudgeInterval(Pose.At(0, _game.PaceDuration, _rope), _game.Effects.Project(),
                    1f - Mathf.Clamp01((float)(_game.Elapsed / dt)), 1f);
            }
            else if (before == RoundState.Running && _game.InOvertime && _game.Elapsed > priorFinish)
            {
                // overtime ran past the scheduled finish, so judge the rest of this step
                JudgeInterval(earlierPose, _game.Effects.Project(), intervalTo, 1f);
            }
            if (_game.State == RoundState.Running)
                PlaySwingSound(_player.transform.position);
            var audibleHit = default(Vector3?);
            // Only the local slot 0 pass result triggers hit or score sounds.
            switch (_party[0].LastPass)
            {
                case PassResult.Hit:
                    _audio.Hit();
                    // The hit point is clamped into the rope's span before sampling.
                    float at = Mathf.Clamp(_player.transform.position.x, -_shape.HalfSpan, _shape.HalfSpan);
                    audibleHit = _shape.Sample(at, _game.Effects.Project());
                    break;
                case PassResult.Cleared:
                    _audio.Score();
                    break;
            }
            _feedback.Present(_player.transform.position, _player.TookOff, _player.Landed,
                audibleHit, SceneFlow.Options.ReducedEffects);
            if (before == RoundState.Running && _game.State == RoundState.Finished)
            {
                _audio.EndRound();
                // rest the rope once the round is over
                _cord.Draw(new Pose(0, 0));
            }
            // The host sends its tick after the whole step has been simulated.
            _host?.SendTick(Time.fixedTimeAsDouble, dt);
        }

        void JudgeInterval(Pose start, Pose end, float from, float to)
        {
            // No judging happens when the phase did not advance, such as a zero-length or reversed
            // sweep.
            if (end.Phase <= start.Phase) return;
            _party.Judge(start, end, from, to);
        }

        void PlaySwingSound(Vector3 feet)
        {
            // The pose is projected to the offset SwingAudio.Ahead gives, and a sound plays once
            // per change of swing step.
            double heard = TheLastJump.Audio.SwingAudio.Ahead(
                _game.Elapsed, _game.FinishTime) - _game.Elapsed;
            int step = TheLastJump.Audio.SwingAudio.At(_game.Effects.Project(heard));
            if (_lastSwingSound == step) return;
            _lastSwingSound = step;
            _audio.Swing(TheLastJump.Audio.SwingAudio.Distance(feet, _shape));
        }

        void SetPaused(bool paused)
        {
            _paused = paused;
            _input.MenuOpen = paused;
            if (paused) _aim.Cancel();
            // Time and audio stop only offline; an online pause keeps the shared round running.
            bool audioPause = paused && _link == null;
            _audio.SetPaused(audioPause);
            Time.timeScale = audioPause ? 0f : 1f;
            Cursor.lockState = paused ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = paused;
            // Drops any buffered jump press across the toggle.
            _input.ConsumeJump();
        }

        void OnDestroy()
        {
            _rules?.Dispose();
            _tricks?.Dispose();
            _ghosts?.Dispose();
            _bands?.Dispose();
            _viewer?.Dispose();
            _link?.Dispose();
            // Time scale and cursor state are global and persist across scene loads, so they are
            // restored here.
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
