/*
 * Keeps a guest's locally simulated motor in line with the host. Record stores the predicted
 * position of each sent tick in a 32-entry ring; Confirm compares the host's acknowledged position
 * with that entry and either snaps, ignores a small gap, or sets a horizontal correction, which
 * Step drains over later steps before simulating.
 */
using System;
using TheLastJump.GameModes;
using TheLastJump.Player;
using UnityEngine;

namespace TheLastJump.Networking
{
    // Reconciles a guest's predicted motion with the host's confirmed frames.
    internal sealed class GuestMotion
    {
        internal GuestMotion(PlayerMotor motor) { _motor = motor; }

        internal void Confirm(in SeatFrame self, uint acknowledged, bool assigned)
        {
            var motion = self.Motion;
            // Only predicted movement states are reconciled; anything else
            // follows the host directly.
            var predictable = self.Playing && motion.State is MovementState.Grounded
                or MovementState.Airborne or MovementState.Diving;
            // A new assignment, a state that is not predicted, or a motor out of control makes the
            // host position authoritative; the first such call snaps because _initialized is still
            // false.
            if (assigned || !predictable || !_motor.InControl)
            {
                _remaining = Vector3.zero;
                // After a new assignment the old tick history is cleared so earlier sequences
                // cannot match.
                if (assigned) Array.Clear(_sequences, 0, _sequences.Length);
                _motor.FollowHost(in motion, !_initialized, _held);
                _initialized = true;
                _ack = acknowledged;
                return;
            }

            // Each acknowledgement is used once; an entry already overwritten by a newer tick in
            // the same ring slot is skipped.
            if (acknowledged == _ack) return;
            _ack = acknowledged;
            var index = (int)(_ack % HistoryFrames);
            if (_sequences[index] != _ack) return;

            // Host position minus the position predicted at that same tick.
            var offset = motion.Position - _positions[index];
            if (offset.sqrMagnitude > MaximumCorrection * MaximumCorrection)
            {
                // A large divergence resynchronizes with the host instead of easing.
                _motor.FollowHost(in motion, false, _held);
                _remaining = Vector3.zero;
                return;
            }

            // Only the horizontal error is corrected; the vertical part is left to the simulation.
            offset.y = 0;
            // Dead zone of about one step of ground travel; e.g. speed 5 at a 0.02 s step gives
            // 0.11, otherwise 0.012 when nearly still.
            var epsilon = _motor.GroundSpeed > 0.01f
                ? _motor.GroundSpeed * Time.fixedDeltaTime + 0.01f : 0.012f;
            // The new correction replaces any amount still pending.
            _remaining = offset.magnitude <= epsilon ? Vector3.zero : offset;
        }

        internal void Step(MovementInput input, float step, float speedFactor, Vector2 wind = default, MeadowFrame meadow = null, int slot = -1)
        {
            // Held is stored even when not in control so FollowHost in Confirm gets the latest
            // value.
            _held = input.Held;
            if (!_motor.InControl) return;

            // Drain the remaining correction exponentially per simulation step.
            var rate = 1 - Mathf.Exp(-10 * step);
            var displacement = _remaining * rate;
            _remaining -= displacement;
            _motor.Nudge(displacement);
            // The start position is taken after the nudge, so contact prediction starts from the
            // corrected place.
            var before = _motor.transform.position;
            _motor.Simulate(step, input, speedFactor, wind);
            if (meadow == null || _motor.DivingThisStep) return;
            // Predict contact with other seats that are playing, moving, and
            // still in the running round.
            for (var i = 0; i < meadow.Capacity; i++)
            {
                // Skips this guest's own seat, empty seats, seats not playing, and seats out of
                // the running round.
                if (i == slot) continue;
                var seat = meadow[i];
                if (!seat.Occupied || !seat.Playing || seat.Motion.State is not
                        (MovementState.Grounded or MovementState.Airborne) ||
                        meadow.State == RoundState.Running && meadow.Match.Out(i))
                    continue;
                CourierContact.Predict(_motor, before, seat.Motion.Position);
            }
        }

        /// <summary>
        /// Must be called after simulating each tick that is sent, so Confirm can look up that
        /// tick's position by sequence.
        /// </summary>
        internal void Record(uint sequence)
        {
            var index = (int)(sequence % HistoryFrames);
            _sequences[index] = sequence;
            _positions[index] = _motor.transform.position;
        }

        private readonly PlayerMotor _motor;
        private Vector3 _remaining;
        private uint _ack;
        private bool _initialized, _held;

        private const int HistoryFrames = 32;
        private const float MaximumCorrection = 2.5f;
        private readonly uint[] _sequences = new uint[HistoryFrames];
        private readonly Vector3[] _positions = new Vector3[HistoryFrames];
    }
}
