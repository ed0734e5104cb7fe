/*
 * Builds a pause overlay and a next-round rules editor from a UI Toolkit layout, and subscribes
 * every button through Bind so that Dispose can detach them all. Present shows or hides the
 * overlay. While the overlay is visible, each call re-checks whether editing is allowed and
 * whether the roster has changed. Edit copies the game's current rules into local fields, the
 * button handlers change and redraw those fields, and Apply packs them into MatchRules and a
 * per-slot team array for ScoreChase.Configure. Resume, leave and navigation-cancel only raise
 * flags, which the caller or the next Present call acts on. Per-slot state sits in three parallel
 * arrays sized by the game's capacity: cached runners, chosen team numbers and player buttons.
 */
using System;
using System.Collections.Generic;
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheLastJump.UI
{
    /// <summary>The pause overlay and round-rules editor for the running scene.
    /// Everyone can resume, view the scores or leave; only the host (or an
    /// offline player) can edit the next round's rules.</summary>
    internal sealed class RoundMenu : IDisposable
    {
        private readonly ScoreChase _game;
        private readonly MeadowParty _party;
        private readonly GameObject _owner;
        private readonly VisualElement _root, _dialog, _card, _grid, _pauseSheet;
        private readonly Button _launch, _resume, _scores, _scoresBack;
        /// <summary>
        /// Fixed at construction: true offline or for the host, and it gates both the rules button
        /// and Edit.
        /// </summary>
        private readonly bool _canEdit;
        private readonly Button[] _modes, _teams, _players;
        private readonly Button _openTricks, _allTricks, _noTricks, _attack;
        /// <summary>
        /// Each listed trick flag paired with its toggle button. This and the other trick and
        /// team-attack buttons stay null unless the menu was built for an online host.
        /// </summary>
        private readonly (TrickSet, Button)[] _tricks;
        /// <summary>
        /// Every button and handler subscribed through Bind, kept so that Dispose removes exactly
        /// what was added.
        /// </summary>
        private readonly List<(Button Button, Action Handler)> _bindings = new List<(Button, Action)>();
        private readonly Label _note;
        /// <summary>
        /// The runner last seen in each slot; RefreshParty compares these by reference to detect
        /// roster changes.
        /// </summary>
        private readonly MeadowParty.Runner[] _occupants;
        /// <summary>
        /// _assignment holds each slot's team number, where 0 means not yet placed. _sizes counts
        /// players per team and is indexed by team number 1 to 3, so entry 0 stays zero.
        /// </summary>
        private readonly int[] _assignment, _sizes = new int[4];
        private ContestKind _mode;
        private TeamMode _teamMode;
        private TrickSet _selectedTricks;
        private bool _teamAttack;
        /// <summary>
        /// _active is the number of playing slots counted by the last RefreshParty.
        /// </summary>
        private int _duration, _target, _teamCount, _active;
        /// <summary>
        /// _visible tracks the whole overlay, while Open tracks the rules editor inside it.
        /// _cancelRequested is a close requested by Back and carried out by Present.
        /// </summary>
        private bool _visible, _cancelRequested, _assignedManually, _choosingTricks;
        /// <summary>
        /// The frame in which Cancel last left the tricks page; -1 matches no frame.
        /// </summary>
        private int _tricksBackFrame = -1;

        internal bool Open { get; private set; }
        internal bool ShowingScores { get; private set; }
        /// <summary>
        /// Set by the resume and leave buttons and cleared only when Present changes visibility, so
        /// they stay raised until the overlay is next shown or hidden.
        /// </summary>
        internal bool ResumeRequested { get; private set; }
        internal bool LeaveRequested { get; private set; }

        /// <summary>
        /// Takes the connection from SceneFlow; the second constructor accepts it explicitly.
        /// </summary>
        internal RoundMenu(Transform parent, PanelSettings panel, VisualTreeAsset layout,
            ScoreChase game, MeadowParty party)
            : this(parent, panel, layout, game, party, SceneFlow.Connection) { }

        internal RoundMenu(Transform parent, PanelSettings panel, VisualTreeAsset layout,
            ScoreChase game, MeadowParty party, Networking.ConnectionChoice connection)
        {
            _game = game;
            _party = party;
            _owner = new GameObject("Round rules");
            // The object starts inactive so the UIDocument is enabled only after its panel
            // settings and layout are assigned; activating it then builds rootVisualElement, which
            // every query below depends on.
            _owner.SetActive(false);
            _owner.transform.SetParent(parent, false);
            var document = _owner.AddComponent<UIDocument>();
            document.panelSettings = panel;
            document.visualTreeAsset = layout;
            _owner.SetActive(true);
            _root = document.rootVisualElement.Q("round-root");
            _root.EnableInClassList("reduced", SceneFlow.Options.ReducedEffects);
            _dialog = _root.Q("round-dialog");
            _card = _dialog.Q("round-card");
            _grid = _card.Q("team-grid");
            _note = _card.Q<Label>("round-note");
            // Offline play counts as editable, so a solo player can change rules without a host.
            _canEdit = !connection.Online || connection.Host;
            _pauseSheet = _root.Q("pause-sheet");
            _resume = Bind("pause-resume", () => ResumeRequested = true);
            _scores = Bind("pause-scores", () => ShowScores(true));
            _scoresBack = Bind("scores-back", () => ShowScores(false));
            _launch = Bind("round-rules", Edit);
            var leave = Bind("pause-leave", () => LeaveRequested = true);
            if (connection.Online)
            {
                _root.Q<Label>("pause-title").text = "Spielmenü";
                _root.Q<Label>("pause-online").text = "Die Gruppe spielt weiter.";
                leave.text = connection.Host ? "Gruppe schließen" : "Gruppe verlassen";
            }
            else _root.Q("pause-online").AddToClassList("hidden");
            // Rescales the pause card whenever its sheet is resized; see FitPause.
            _pauseSheet.RegisterCallback<GeometryChangedEvent>(FitPause);

            _modes = new[]
            {
                Bind("mode-chase", () => Mode(ContestKind.Chase)),
                Bind("mode-race", () => Mode(ContestKind.Race)),
                Bind("mode-thief", () => Mode(ContestKind.Thief)),
            };
            _teams = new[]
            {
                Bind("team-solo", () => Teams(TeamMode.Solo)),
                Bind("team-auto", () => Teams(TeamMode.Auto)),
                Bind("team-manual", () => Teams(TeamMode.Manual)),
                Bind("team-pick", () => Teams(TeamMode.Pick)),
            };
            // Time moves in 30-second steps that Duration clamps. The point buttons pass an
            // absolute value that Target clamps to 0–5000, where 0 means automatic.
            Bind("time-less", () => Duration(-30));
            Bind("time-more", () => Duration(30));
            Bind("points-less-500", () => Target(_target - 500));
            Bind("points-less-50", () => Target(_target - 50));
            Bind("points-less", () => Target(_target - 1));
            Bind("points-more", () => Target(_target + 1));
            Bind("points-more-50", () => Target(_target + 50));
            Bind("points-more-500", () => Target(_target + 500));
            Bind("points-auto", () => Target(0));
            Bind("team-two", () => TeamCount(2));
            Bind("team-three", () => TeamCount(3));
            // The tricks page and team attack are wired only for an online host; Edit checks
            // _openTricks for null before touching them.
            if (connection.Online && connection.Host)
            {
                _openTricks = Bind("tricks-open", () => TricksPage(true));
                _openTricks.RemoveFromClassList("hidden");
                _allTricks = Bind("tricks-all", () => SelectTricks(TrickSet.All));
                _noTricks = Bind("tricks-none", () => SelectTricks(TrickSet.None));
                _attack = Bind("team-attack", () => TeamAttack(!_teamAttack));
                _tricks = new[]
                {
                    Trick("trick-whirlwind", TrickSet.Whirlwind),
                    Trick("trick-apple", TrickSet.Apple),
                    Trick("trick-honey", TrickSet.Honey),
                    Trick("trick-swap", TrickSet.Swap),
                    Trick("trick-gust", TrickSet.Gust),
                    Trick("trick-reverse", TrickSet.Reverse),
                    Trick("trick-thunder", TrickSet.Thunder),
                    Trick("trick-leaves", TrickSet.Leaves),
                };
                Bind("tricks-back", () => TricksPage(false));
            }
            Bind("round-cancel", Cancel);
            Bind("round-apply", Apply);
            // Registered in the trickle-down phase so the dialog receives a cancel before its
            // children do, and Back stops it there.
            _dialog.RegisterCallback<NavigationCancelEvent>(Back, TrickleDown.TrickleDown);
            _dialog.RegisterCallback<GeometryChangedEvent>(Fit);
            // Both the dialog and the card are watched because a size change in either alters the
            // fitting scale.
            _card.RegisterCallback<GeometryChangedEvent>(Fit);

            _assignment = new int[game.Capacity];
            _occupants = new MeadowParty.Runner[game.Capacity];
            _players = new Button[game.Capacity];
            // One generated button per slot, in slot order, so _players[i] always belongs to slot
            // i.
            for (var slot = 0; slot < _players.Length; slot++)
                _players[slot] = PlayerButton(slot);
        }

        private Button Bind(string name, Action callback)
        {
            // Looks the button up by name under _root, so generated buttons must already be in the
            // tree when this runs.
            var button = _root.Q<Button>(name);
            button.clicked += callback;
            _bindings.Add((button, callback));
            return button;
        }

        private (TrickSet Effect, Button Button) Trick(string name, TrickSet effect)
        {
            // XOR toggles only this trick's flag and leaves the other selected tricks unchanged.
            return (effect, Bind(name, () => SelectTricks(_selectedTricks ^ effect)));
        }

        private void TricksPage(bool choose)
        {
            _choosingTricks = choose;
            _card.Q("round-page").EnableInClassList("hidden", choose);
            _card.Q("tricks-page").EnableInClassList("hidden", !choose);
            // Focus moves to the first control of the page now shown, but only while the overlay
            // is visible.
            if (_visible) (choose ? _allTricks : _openTricks).Focus();
        }

        private void TeamAttack(bool enabled)
        {
            _teamAttack = enabled;
            _attack.text = enabled ? "Teamangriff an" : "Teamangriff aus";
            _attack.EnableInClassList("chosen", enabled);
            _card.Q<Label>("team-attack-info").text = enabled
                ? "Hechtsprung und Abzeichen treffen auch dein Team."
                : "Dein Team ist vor Schüben und Abzeichen geschützt.";
        }

        private void SelectTricks(TrickSet effects)
        {
            _selectedTricks = effects;
            var active = 0;
            foreach (var (effect, button) in _tricks)
            {
                // Each trick's On/Off state is read from its bit. For example, Whirlwind|Honey
                // marks two buttons and shows "2 von 8 aktiv".
                var enabled = (effects & effect) != 0;
                if (enabled) active++;
                button.EnableInClassList("chosen", enabled);
                button.Q<Label>(null, "trick-state").text = enabled ? "An" : "Aus";
            }
            _allTricks.EnableInClassList("chosen", effects == TrickSet.All);
            _noTricks.EnableInClassList("chosen", effects == TrickSet.None);
            // The tricks-page opener is highlighted as long as at least one trick is on.
            _openTricks.EnableInClassList("chosen", active > 0);
            _card.Q<Label>("tricks-count").text = $"{active} von {_tricks.Length} aktiv";
            _card.Q<Label>("tricks-summary").text =
                active == 0 ? "Aus" : $"{active} / {_tricks.Length}";
        }

        private Button PlayerButton(int slot)
        {
            var button = new Button { name = $"team-slot-{slot}" };
            button.AddToClassList("courier");
            // Portrait and label ignore picking so clicks on them reach the slot button.
            var portrait = new VisualElement { pickingMode = PickingMode.Ignore };
            portrait.AddToClassList("portrait");
            var label = new Label { name = $"team-label-{slot}", pickingMode = PickingMode.Ignore };
            label.AddToClassList("band");
            button.Add(portrait);
            button.Add(label);
            // Added to the grid before Bind, because Bind finds the button by name in the tree.
            _grid.Add(button);
            // The slot parameter is captured per call, so each button cycles only its own slot.
            return Bind(button.name, () => SwitchTeam(slot));
        }

        private void Fit(GeometryChangedEvent evt)
        {
            var viewport = _dialog.contentRect;
            var card = _card.layout;
            // The negated comparisons also reject NaN sizes, so the card is never scaled from a
            // layout that is not ready.
            if (!(card.width > 0f) || !(card.height > 0f) || !(viewport.width > 32f)
                || !(viewport.height > 32f)) return;
            // Fits the card inside the viewport minus a 32-pixel margin, capped by the HUD
            // percentage. Example: viewport 800×600, card 400×700, HUD 100 gives min(1.92, 0.81,
            // 1.0) ≈ 0.81.
            var fit = Mathf.Min(Mathf.Min((viewport.width - 32f) / card.width,
                (viewport.height - 32f) / card.height), SceneFlow.Options.Hud * 0.01f);
            _card.style.scale = new Scale(new Vector3(
                fit,
                fit,
                1f));
        }

        private void FitPause(GeometryChangedEvent evt)
        {
            var viewport = evt.newRect.size;
            if (viewport.x < 32f || viewport.y < 32f) return;
            // Example: a 400×400 sheet at HUD 100 gives min(1.0, 368/434 ≈ 0.85, 368/500 ≈ 0.74) =
            // 0.74. A 1920×1080 sheet stays at the cap of 1.0.
            const float cardWidth = 434f, cardHeight = 500f;
            var scale = Mathf.Min(SceneFlow.Options.Hud * 0.01f,
                Mathf.Min((viewport.x - 32f) / cardWidth, (viewport.y - 32f) / cardHeight));
            _pauseSheet.Q("pause-card").style.scale = new Scale(new Vector3(scale, scale, 1f));
        }

        private void ShowScores(bool show)
        {
            ShowingScores = show;
            // The scores view is the pause sheet hidden with only the back button shown.
            _pauseSheet.EnableInClassList("hidden", show);
            _scoresBack.EnableInClassList("hidden", !show);
            if (_visible) (show ? _scoresBack : _scores).Focus();
        }

        internal void Present(bool menu, bool gamepad = false)
        {
            // The block below runs only on a visibility change. The checks after it run on every
            // call while visible.
            if (menu != _visible)
            {
                _visible = menu;
                _root.EnableInClassList("hidden", !menu);
                // Pending resume or leave requests are dropped whenever visibility flips, so a
                // stale press never carries over.
                ResumeRequested = LeaveRequested = false;
                // Hiding closes the scores view and the editor, including from the tricks page,
                // because Cancel only stops at the rules page while visible.
                if (!menu) Cancel();
                else if (gamepad) _resume.Focus();
            }
            if (!_visible) return;
            // The rules button disappears as soon as the game can no longer start.
            _launch.EnableInClassList("hidden", !_canEdit || !_game.CanStart);
            if (!Open) return;
            // A cancel deferred by Back, or a game that can no longer start, closes the editor
            // here.
            if (_cancelRequested || !_game.CanStart) { Cancel(); return; }
            // While open, a roster change is redrawn immediately so the slot buttons match the
            // current players.
            if (RefreshParty(false)) DrawTeams();
        }

        private void Edit()
        {
            // Only one editor at a time, and never over the scores view.
            if (!_visible || Open || ShowingScores || !_canEdit || !_game.CanStart) return;
            _cancelRequested = false;
            Open = true;
            _pauseSheet.AddToClassList("hidden");
            _dialog.RemoveFromClassList("hidden");
            var rules = _game.Rules;
            _teamAttack = rules.TeamAttack;
            _selectedTricks = rules.Tricks;
            // Trick and team-attack controls exist only for an online host. _teamAttack and
            // _selectedTricks are still loaded in every case, so Apply keeps the current values.
            if (_openTricks != null)
            {
                SelectTricks(rules.Tricks);
                TeamAttack(rules.TeamAttack);
            }
            // Solo rules carry a team count of 0, which becomes 2 so the team picker always has a
            // valid choice.
            _teamCount = Math.Max(2, rules.TeamCount);
            _teamMode = rules.Teams;
            // Manual rules mark the assignment as hand-made, so RefreshParty(true) reads each
            // slot's team from the game instead of clearing it.
            _assignedManually = _teamMode == TeamMode.Manual;
            _duration = rules.DurationSeconds;
            Target(rules.Target);
            // Duration(0) only clamps and renders the loaded value.
            Duration(0);
            // Runs before Mode and DrawTeams because both use _active, and DrawTeams uses the slot
            // data.
            RefreshParty(true);
            Mode(rules.Mode);
            DrawTeams();
            // Indexes the mode buttons by enum value, so their array order must match ContestKind.
            _modes[(byte)_mode].Focus();
        }

        private void Back(NavigationCancelEvent evt)
        {
            if (!Open) return;
            evt.StopPropagation();
            // A cancel arriving in the same frame as a return from the tricks page is ignored, so
            // one press does not also close the dialog.
            if (_tricksBackFrame != Time.frameCount) _cancelRequested = true;
        }

        /// <summary>Leave the scores view and close the rules editor; from the
        /// tricks page while visible, first return to the rules page.</summary>
        internal void Cancel()
        {
            _cancelRequested = false;
            if (ShowingScores) ShowScores(false);
            if (!Open) return;
            // On the tricks page while visible, Cancel only returns to the rules page. When
            // hidden, it falls through and closes the editor completely.
            if (_choosingTricks)
            {
                // B/Esc first returns from the tricks page to the rules.
                // Tricks are only applied when the host applies the dialog.
                _tricksBackFrame = Time.frameCount;
                TricksPage(false);
                if (_visible) return;
            }
            Open = false;
            // Drops the cached runners while closed; Edit reloads all slots anyway.
            Array.Clear(_occupants, 0, _occupants.Length);
            _dialog.AddToClassList("hidden");
            _pauseSheet.RemoveFromClassList("hidden");
            if (_visible) _launch.Focus();
        }

        private void Mode(ContestKind mode)
        {
            _mode = mode;
            // Highlights by enum value, like the focus in Edit.
            for (var i = 0; i < _modes.Length; i++)
                _modes[i].EnableInClassList("chosen", i == (byte)mode);
            var help = _card.Q<Label>("mode-help");
            help.text = mode switch
            {
                ContestKind.Chase => "Wer am Ende die meisten Punkte hat, gewinnt.",
                ContestKind.Race => "Wer zuerst die Zielpunktzahl erreicht, gewinnt.",
                _ => "Sprünge kosten die Gegner Punkte. Treffer kosten dich Punkte. Bei null scheidest du aus.",
            };
            // Chase is timed, so it shows time controls. Race and the default branch use points: a
            // target for Race, starting points otherwise.
            _card.Q("time-controls").EnableInClassList("hidden", mode != ContestKind.Chase);
            _card.Q("points-controls").EnableInClassList("hidden", mode == ContestKind.Chase);
            _card.Q<Label>("points-label").text = mode == ContestKind.Race
                ? "Zielpunkte" : "Startpunkte";
            ShowNote();
        }

        private void Duration(int delta)
        {
            // Clamped to 60–600 seconds. The label assumes any remainder is 30: 90 shows "1 Min.
            // 30 s", 120 shows "2 Min.", and 600 + 30 stays 600.
            _duration = Mathf.Clamp(_duration + delta, 60, 600);
            _card.Q<Label>("time-value").text = _duration % 60 == 0
                ? $"{_duration / 60} Min."
                : $"{_duration / 60} Min. 30 s";
        }

        private void Target(int value)
        {
            // Example: 20 − 50 clamps to 0 and shows "Auto"; 4980 + 50 clamps to 5000.
            _target = Mathf.Clamp(value, 0, 5000);
            _card.Q<Label>("points-value").text = _target == 0 ? "Auto" : _target.ToString();
            _card.Q("points-auto").EnableInClassList("chosen", _target == 0);
        }

        private bool RefreshParty(bool reload)
        {
            // A reload always reports a change and rewrites every slot.
            var changed = reload;
            _active = 0;
            for (var i = 0; i < _players.Length; i++)
            {
                // A slot counts only when the game says it is playing, so a runner in the party
                // but not playing is treated as empty.
                var runner = _game.IsPlaying(i) ? _party[i] : null;
                if (runner != null) _active++;
                // _active is counted before this skip, so it always covers every slot.
                if (!reload && ReferenceEquals(_occupants[i], runner)) continue;
                changed = true;
                _occupants[i] = runner;
                // A changed slot starts unplaced (0), so DrawAssignments puts it on the smallest
                // team. Only a reload of manual rules keeps the game's team.
                _assignment[i] = reload && runner != null && _assignedManually
                    ? _game.TeamOf(i) : 0;
                var button = _players[i];
                // Focus moves off a slot button that may be hidden next, so it does not stay on an
                // invisible element.
                if (!reload && button.panel?.focusController?.focusedElement == button)
                    _teams[(byte)TeamMode.Manual].Focus();
                button.EnableInClassList("hidden", runner == null);
                if (runner == null) continue;
                button.text = $"{runner.Courier} {i + 1}";
                var portrait = button.Q(null, "portrait");
                portrait.EnableInClassList("milla", runner.Courier == Courier.Milla);
                portrait.EnableInClassList("fenn", runner.Courier == Courier.Fenn);
            }
            return changed;
        }

        private void Teams(TeamMode teams)
        {
            _teamMode = teams;
            DrawTeams();
        }

        private void TeamCount(int count)
        {
            // Re-picking the same count keeps the current assignment.
            if (_teamCount == count) return;
            _teamCount = count;
            // Automatic placements are cleared for a fresh balance. Manual ones are kept, and
            // DrawAssignments moves any team number above the new count.
            if (!_assignedManually) Array.Clear(_assignment, 0, _assignment.Length);
            DrawTeams();
        }

        private void SwitchTeam(int slot)
        {
            // If the roster changed, the click is dropped after a redraw, since the button may now
            // belong to another runner.
            if (RefreshParty(false)) { DrawTeams(); return; }
            if (_occupants[slot] == null) return;
            _assignedManually = true;
            // Cycles 1 → 2 → … → count → 1, and 0 goes to 1. With three teams, 3 % 3 + 1 = 1.
            _assignment[slot] = _assignment[slot] % _teamCount + 1;
            DrawTeams();
        }

        private void DrawTeams()
        {
            _card.Q<Label>("round-count").text = _active == 1
                ? "1 Kurier dabei" : $"{_active} Kuriere dabei";
            for (var i = 0; i < _teams.Length; i++)
                _teams[i].EnableInClassList("chosen", i == (byte)_teamMode);
            // The team count picker is hidden for Solo, and the slot grid appears only for Manual.
            _card.Q("team-count").EnableInClassList("hidden", _teamMode == TeamMode.Solo);
            _card.Q("team-two").EnableInClassList("chosen", _teamCount == 2);
            _card.Q("team-three").EnableInClassList("chosen", _teamCount == 3);
            var help = _card.Q<Label>("team-help");
            help.text = _teamMode switch
            {
                TeamMode.Solo => "Jeder sammelt Punkte für sich.",
                TeamMode.Auto => "Das Spiel verteilt die Kuriere möglichst gleichmäßig auf die Teams.",
                TeamMode.Manual => "Wähle einen Kurier, um sein Team zu wechseln. Die Teams dürfen unterschiedlich groß sein.",
                _ => "Jeder wählt vor der Seilmitte eine Teambinde. Die Punkte zählen für das ganze Team.",
            };
            _grid.EnableInClassList("hidden", _teamMode != TeamMode.Manual);
            if (_teamMode == TeamMode.Manual) DrawAssignments();
            ShowNote();
        }

        private void DrawAssignments()
        {
            // Counts only team numbers valid for the current count; empty slots hold 0 after
            // RefreshParty and are skipped.
            Array.Clear(_sizes, 0, _sizes.Length);
            foreach (var band in _assignment) if (band > 0 && band <= _teamCount) _sizes[band]++;
            for (var slot = 0; slot < _assignment.Length; slot++)
            {
                if (_occupants[slot] == null) continue;
                var band = _assignment[slot];
                // An unplaced or out-of-range slot joins the smallest team, and ties keep the
                // lower number. Example with two teams: sizes 2 and 1 send it to team 2, and the
                // next one then goes to team 1.
                if (band < 1 || band > _teamCount)
                {
                    band = 1;
                    for (var next = 2; next <= _teamCount; next++)
                        if (_sizes[next] < _sizes[band]) band = next;
                    _sizes[band]++;
                    _assignment[slot] = band;
                }
                var label = _players[slot].Q<Label>(null, "band");
                label.text = MatchRules.TeamName(band);
                label.EnableInClassList("sun", band == 1);
                label.EnableInClassList("leaf", band == 2);
                label.EnableInClassList("star", band == 3);
            }
        }

        private void ShowNote()
        {
            string note = null;
            // Solo warns only for Thief with fewer than two players. For teams, && binds tighter
            // than ||, so the note shows when fewer than two play, or when Manual has one team
            // holding every active player (for example sizes 0, 3, 0, 0 with three active).
            if (_teamMode == TeamMode.Solo)
            {
                if (_mode == ContestKind.Thief && _active < 2)
                    note = "Du kannst die Regeln schon speichern. Für Punktedieb braucht ihr mindestens zwei Spieler.";
            }
            else if (_active < 2 || _teamMode == TeamMode.Manual
                 && Array.IndexOf(_sizes, _active) > 0)
                note = "Du kannst die Regeln schon speichern. Zum Start müssen zwei Teams besetzt sein.";
            // A null note hides the label; the warnings only inform and never block Apply.
            _note.text = note;
            _note.EnableInClassList("hidden", note == null);
        }

        private void Apply()
        {
            // Not applied from the tricks page, so Cancel below always closes the editor.
            if (!Open || _choosingTricks || !_game.CanStart) return;
            // A roster change since the last draw stops Apply so the host checks the redrawn teams
            // first.
            if (RefreshParty(false))
            {
                DrawTeams();
                _note.text = "Die Gruppe hat sich geändert. Prüfe bitte die Einteilung noch einmal.";
                _note.RemoveFromClassList("hidden");
                return;
            }
            // Solo sends a team count of 0.
            var rules = new MatchRules(_mode, _teamMode,
                _teamMode == TeamMode.Solo ? 0 : _teamCount, _duration, _target,
                _selectedTricks, _teamAttack);
            // Manual sends a copy so later edits here cannot change what Configure received; other
            // modes send an all-zero array of capacity length.
            var assignment = _teamMode == TeamMode.Manual
                ? (int[])_assignment.Clone()
                : new int[_game.Capacity];
            // The editor closes only if the game accepts the rules; otherwise it stays open with
            // an explanation.
            if (_game.Configure(rules, assignment))
            {
                Cancel();
            }
            else
            {
                _note.text = "Die Regeln konnten nicht übernommen werden. Prüfe die Auswahl.";
                _note.RemoveFromClassList("hidden");
            }
        }

        public void Dispose()
        {
            // Removes exactly the handlers recorded by Bind, including those on the generated slot
            // buttons.
            foreach (var (button, callback) in _bindings) button.clicked -= callback;
            _pauseSheet.UnregisterCallback<GeometryChangedEvent>(FitPause);
            _dialog.UnregisterCallback<NavigationCancelEvent>(Back, TrickleDown.TrickleDown);
            _dialog.UnregisterCallback<GeometryChangedEvent>(Fit);
            _card.UnregisterCallback<GeometryChangedEvent>(Fit);
            // Unity's bool check skips an owner that has already been destroyed.
            if (_owner) UnityEngine.Object.Destroy(_owner);
        }
    }
}
