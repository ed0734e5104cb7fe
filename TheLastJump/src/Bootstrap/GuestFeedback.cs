/*
 * Derives audio and effects cues for one guest seat. Present asks TryRead for cues and passes them
 * to the audio manager and the meadow effects, clearing effects on reset. ReadMovement compares
 * this frame's seat sample with the previous one. Movement state changes become jump and landing
 * cues. Score changes become a point or a rope hit cue, but only while the round and frame are
 * live and the frame is not older than the confirmed clock.
 */
using System;
using TheLastJump.Audio;
using TheLastJump.Characters;
using TheLastJump.GameModes;
using TheLastJump.Networking;
using TheLastJump.Player;
using TheLastJump.Rope;
using UnityEngine;

namespace TheLastJump.Bootstrap
{
    // Turns a guest's published seat samples into jump, landing, point and
    // hit cues for audio and effects.
    internal sealed partial class GuestFeedback
    {
        private readonly int _slot;
        private readonly uint _assignment;
        private readonly RoundSettings _round;
        private readonly RopeSettings _rope;
        private SeatFrame _previous;
        private RoundState _state;
        private int _count, _turn;
        private double _clock, _confirmedClock;
        private bool _delayed;

        internal int Slot => _slot;
        internal uint Assignment => _assignment;
        internal RoundState State => _state;
        internal int Points => _previous.Score.Points;
        internal int Jumps => _previous.Score.SuccessfulJumps;
        internal int Hits => _previous.Score.Hits;
        internal double Clock => _clock;

        internal GuestFeedback(GuestGroup guest, RoundSettings round, RopeSettings rope)
        {
            _slot = guest.Slot; _assignment = guest.Assignment; _round = round; _rope = rope;
        }

        internal bool Present(in LiveMeadow live, AudioManager audio, MeadowFeedback effects,
                              bool reducedEffects)
        {
            // When there are no cues, neither audio nor effects are touched, and the method
            // returns false.
            if (!TryRead(in live, out var cues)) return false;
            audio.PresentGuest(cues);
            if (cues.Reset) effects.Clear();
            effects.Present(cues.Feet, cues.Jump, cues.Land, cues.Hit, reducedEffects);
            return true;
        }

        /// <summary>
        /// Reads this seat's cues from the live frame: a reset on the first frame for the seat, a
        /// count, start or finish on the round's changes, a swing on each new rope turn while
        /// running, and movement and score cues from ReadMovement.
        /// </summary>
        private bool TryRead(in LiveMeadow live, out GuestCues cues)
        {
            cues = default;
            var frame = live.Confirmed;
            if (!Matches(frame)) return false;
            var self = frame[_slot];
            var state = live.State;
            cues.Reset = _previous.Assignment != _assignment;
            cues.Feet = self.Motion.Position;
            cues.InRound = state == RoundState.Running;
            int count = state == RoundState.Countdown ? (int)Math.Ceiling(-live.Clock) : 0;
            if (state == RoundState.Running && _state == RoundState.Countdown) cues.Round = RoundCue.Start;
            else if (state == RoundState.Finished && _state == RoundState.Running) cues.Round = RoundCue.Finish;
            else if (count != 0 && count != _count) cues.Round = RoundCue.Count;
            _count = count;
            int turn = state == RoundState.Running ? SwingAudio.At(live.Rope) : 0;
            if (turn != _turn && state == RoundState.Running)
                cues.SwingDistance = SwingAudio.Distance(self.Motion.Position, _rope.Shape);
            _turn = turn;
            if (!cues.Reset) ReadMovement(in self, frame, ref cues);
            _previous = self;
            _state = state;
            _clock = live.Clock;
            _confirmedClock = frame.Clock;
            _delayed = live.Delayed;
            return true;
        }

        /// <summary>
        /// The seat must lie within the frame's capacity and still hold this guest's assignment, so
        /// a reused seat is not mistaken for this guest.
        /// </summary>
        internal bool Matches(MeadowFrame frame) =>
            frame != null && _slot < frame.Capacity && frame[_slot].Assignment == _assignment;

        private void ReadMovement(in SeatFrame self, MeadowFrame frame, ref GuestCues cues)
        {
            var before = _previous.Motion.State;
            var after = self.Motion.State;
            // A jump needs the Grounded to Jumping transition and upward speed.
            cues.Jump = before == MovementState.Grounded && after == MovementState.Jumping
                       && self.Motion.VerticalSpeed > 0f;
            // A landing is a jump or dive that ends grounded, or knockback that ends in recovery.
            cues.Land = (before == MovementState.Jumping || before == MovementState.Diving)
                        && after == MovementState.Grounded
                        || before == MovementState.Knockback && after == MovementState.Recovery;
            if (_state != RoundState.Running || frame.Clock < _confirmedClock
                || (frame.State != RoundState.Running && frame.State != RoundState.Finished)) return;
            // Only an increase of exactly one in hits counts as a hit. Any other change falls
            // through to the point check instead.
            if (self.Score.Hits == _previous.Score.Hits + 1)
            {
                var shape = _rope.Shape;
                // The hit point is the midpoint of the two positions, clamped to the rope's span.
                var hitX = Mathf.Clamp((_previous.Motion.Position.x + self.Motion.Position.x) * 0.5f,
                    -shape.HalfSpan, shape.HalfSpan);
                // The rope is sampled at the midpoint between the confirmed clock and the frame
                // clock, never below zero.
                var causal = Math.Max(0.0, (_confirmedClock + frame.Clock) * 0.5);
                var pose = frame.Powers.PoseAt(frame.Clock, causal, frame.Match.Pace(_round.Duration), _rope);
                cues.Hit = shape.Sample(hitX, pose);
            }
            else cues.Point = self.Score.SuccessfulJumps == _previous.Score.SuccessfulJumps + 1;
        }
    }
}
