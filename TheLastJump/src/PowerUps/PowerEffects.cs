/*
 * Runs one round of power-ups over a station field, a trick field, per-player shield and
 * double-points timers, and one shared turbo timer. All timing uses `_elapsed`, which counts
 * active round seconds and moves forward only in `Advance`. Each timer stores its start time and
 * length and reports the time left against that clock. `StartRound` must run first; before it,
 * `Advance` adds no rope phase and `Project` returns a default pose. Players collect by standing
 * grounded near a station, then either activate shield, turbo or double points, or cast a trick,
 * which must quote the current pickup id.
 */
using System;
using TheLastJump.Player;
using TheLastJump.Rope;
using UnityEngine;

namespace TheLastJump.PowerUps
{
    sealed class PowerEffects
    {
        readonly PowerUpSettings _settings;
        readonly PowerUpField _field;
        readonly PersonalEffects[] _players;
        readonly RopeSettings _rope;
        float _duration;
        TimedEffect _turbo;
        /// <summary>
        /// -1 means no owner. Only the latest activator is recorded, and `ClearSlot` drops it.
        /// </summary>
        int _turboOwner = -1;
        double _elapsed;
        internal TrickField Tricks { get; }
        internal TrickMotion Movement(int slot)
        {
            return Tricks.State.Motion(slot, _settings.Tricks);
        }
        internal double Elapsed => _elapsed;
        internal double ExtraPhase { get; private set; }
        /// <summary>
        /// A default timer has start 0 and length 0, so this reads 0 until a turbo is activated.
        /// </summary>
        internal float TurboLeft => (float)_turbo.Left(_elapsed);
        /// <summary>
        /// With TurboPercent 35, the rate is 1.35 while turbo runs and 1 otherwise.
        /// </summary>
        internal float RopeRate =>
            TurboLeft > 0 ? 1 + _settings.TurboPercent / 100f : 1;
        internal PowerEffects(
            int capacity, PowerUpSettings settings, int seed, RopeSettings rope)
        {
            // This uses the rope's boolean conversion, so the settings asset must convert to true.
            if (!rope) throw new ArgumentNullException(nameof(rope));
            _rope = rope;
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // `TryCollect` loops over exactly four stations, which also matches the field's
            // `SpawnCount`.
            if (settings.Stations == null || settings.Stations.Length != PowerUpField.SpawnCount ||
                !float.IsFinite(settings.PickupRadius) || settings.PickupRadius <= 0)
            {
                throw new ArgumentException(
                    "Expected four stations and a positive pickup radius.", nameof(settings));
            }
            // The percent limits repeat the 1..100 range declared on the settings field.
            if (!float.IsFinite(settings.TurboSeconds) || settings.TurboSeconds <= 0 ||
                !float.IsFinite(settings.DoubleSeconds) || settings.DoubleSeconds <= 0 ||
                settings.TurboPercent < 1 || settings.TurboPercent > PowerUpSettings.MaxTurboPercent)
            {
                throw new ArgumentException(
                    "Invalid power-up duration or speed change.", nameof(settings));
            }
            _settings = settings;
            Tricks = new TrickField(capacity, settings.Tricks);
            _field = new PowerUpField(capacity, settings.RespawnSeconds, seed);
            _players = new PersonalEffects[capacity];
        }
        /// <summary>
        /// The trick choices narrow both the field's draw pool and the trick field. `duration` is
        /// later passed to every rope pose calculation.
        /// </summary>
        internal void StartRound(
            float duration, GameModes.TrickSet choices = GameModes.TrickSet.None,
            bool teamAttack = true)
        {
            _duration = duration;
            _field.StartRound(choices, _settings.FirstSpawnSeconds);
            Tricks.StartRound(choices, teamAttack);
            // A cleared entry is the default `PersonalEffects`, meaning no shield and no double
            // points.
            Array.Clear(_players, 0, _players.Length);
            _turbo = default;
            _turboOwner = -1;
            _elapsed = ExtraPhase = 0;
        }
        internal void Advance(double activeSecondsDelta)
        {
            _field.Advance(activeSecondsDelta);
            // The field is advanced first. Before `StartRound`, or on a zero step, no rope phase
            // builds up and the clock stays still.
            if (!_field.Started || activeSecondsDelta == 0) return;
            // Only the part of the step still covered by turbo adds extra phase. With 0.3 s of
            // turbo left and a 0.5 s step, 0.3 s counts. The turbo time left is measured before
            // `_elapsed` moves.
            ExtraPhase += RopePose.ExtraAngle(
                _elapsed, Math.Min(activeSecondsDelta, _turbo.Left(_elapsed)),
                _settings.TurboPercent / 100.0, _duration, _rope);
            _elapsed += activeSecondsDelta;
        }
        internal RopePose Project(double ahead = 0)
        {
            // `ahead` must be finite and not negative. It is added to the current clock to predict
            // the pose.
            if (!double.IsFinite(ahead) || ahead < 0) throw new ArgumentOutOfRangeException(nameof(ahead));
            if (!_field.Started) return default;
            return RopePose.Project(
                _elapsed, _elapsed + ahead, ExtraPhase, _turbo.Left(_elapsed),
                _settings.TurboPercent / 100.0, _duration, _rope);
        }
        /// <summary>
        /// This removes turbo ownership but leaves `_turbo` running, so the rope stays fast for
        /// everyone until it expires.
        /// </summary>
        internal void ClearSlot(int slot)
        {
            if (_turboOwner == slot) _turboOwner = -1;
            _field.ClearSlot(slot);
            Tricks.State.ClearSlot(slot);
            _players[slot] = default;
        }
        internal PowerUpKind Offered(int station) =>
            _field.Offered(station);
        internal PowerStatus Status(int slot)
        {
            ref var effects = ref _players[slot];
            return new(
                _field.Held(slot), effects.Shield, (float)effects.DoublePoints.Left(_elapsed),
                _field.PickupId(slot), _turboOwner == slot && TurboLeft > 0);
        }
        /// <summary>
        /// Returns the score multiplier for the slot: 2 while double points has time left,
        /// otherwise 1.
        /// </summary>
        internal int Bonus(int slot) => _players[slot].DoublePoints.Left(_elapsed) > 0 ? 2 : 1;
        internal bool TryCollect(int slot, Vector3 feet, bool grounded)
        {
            // The uint cast also rejects negative slots. Airborne players and non-finite positions
            // never collect.
            if (!grounded || (uint)slot >= _players.Length ||
                !(float.IsFinite(feet.x) && float.IsFinite(feet.y) && float.IsFinite(feet.z)))
            {
                return false;
            }
            // Stations are stored as (x, z) pairs, so the feet position is flattened onto the
            // ground plane.
            var point = new Vector2(feet.x, feet.z);
            // Comparing squared distances avoids a square root. A radius of 0.95 gives a limit of
            // 0.9025.
            float limit = _settings.PickupRadius * _settings.PickupRadius;
            for (int i = 0; i < PowerUpField.SpawnCount; i++)
            {
                // Stations are tried in order 0 to 3. An empty station in range fails
                // `TryCollect`, so the loop goes on to the next one.
                if ((point - _settings.Stations[i]).sqrMagnitude <= limit &&
                    _field.TryCollect(slot, i))
                {
                    return true;
                }
            }
            return false;
        }
        internal bool TryCast(ITrickArena arena, int slot, uint pickup, in TrickAim aim)
        {
            // Pickup 0 means nothing is held. A mismatched id means the aim was made for an item
            // that has since been replaced.
            if ((uint)slot >= _players.Length || pickup == 0 ||
                _field.PickupId(slot) != pickup)
            {
                return false;
            }
            var kind = _field.Held(slot);
            // Kinds ordered after `DoublePoints` are tricks. The item is consumed only after the
            // trick cast succeeds, so a failed cast keeps it.
            return kind > PowerUpKind.DoublePoints &&
                Tricks.TryCast(arena, slot, kind, in aim) && _field.TryConsume(slot, kind);
        }
        internal bool TryActivate(int slot)
        {
            if ((uint)slot >= _players.Length) return false;
            ref var effects = ref _players[slot];
            var kind = _field.Held(slot);
            // Tricks and rejected states return false before anything is consumed. A held `None`
            // fails inside `TryConsume`. The item is consumed before its effect is applied.
            if (kind > PowerUpKind.DoublePoints ||
                !Status(slot).CanActivate(TurboLeft) || !_field.TryConsume(slot, kind))
            {
                return false;
            }
            switch (kind)
            {
                // The shield has no timer and lasts until `BlockHit` uses it up.
                case PowerUpKind.Shield: effects.Shield = true; break;
                case PowerUpKind.Turbo:
                    _turboOwner = slot;
                    // A new turbo replaces any running one, with a full duration starting now.
                    _turbo = new(_elapsed, _settings.TurboSeconds); break;
                // Activating again restarts the timer from now; it does not add time.
                case PowerUpKind.DoublePoints: effects.DoublePoints = new(_elapsed, _settings.DoubleSeconds); break;
            }
            return true;
        }
        /// <summary>
        /// If a shield is up, it is spent and the hit counts as blocked (true). Otherwise double
        /// points is cancelled and false is returned. The slot is not range-checked here.
        /// </summary>
        internal bool BlockHit(int slot)
        {
            ref var effects = ref _players[slot];
            if (!effects.Shield)
            {
                effects.DoublePoints = default;
                return false;
            }
            effects.Shield = false;
            return true;
        }
        readonly struct TimedEffect
        {
            readonly double _start;
            readonly float _seconds;
            internal TimedEffect(double start, float seconds)
            {
                _start = start;
                _seconds = seconds;
            }
            /// <summary>
            /// Start 10 and length 8 give 4 at time 14, and 0 from time 18 on. The elapsed time is
            /// compared as a float.
            /// </summary>
            internal double Left(double now) =>
                (float)(now - _start) < _seconds ? _seconds - (now - _start) : 0;
        }
        /// <summary>
        /// The default value means no shield and an expired double points, which is what
        /// `Array.Clear` and `ClearSlot` rely on.
        /// </summary>
        struct PersonalEffects
        {
            internal bool Shield;
            internal TimedEffect DoublePoints;
        }
    }
}
