/*
 * One tick of a guest's controls as it travels to the host: a rising sequence number, the count of
 * jump presses so far, the stick direction and the sprint and jump-held buttons.
 */
using UnityEngine;

namespace TheLastJump.Networking
{
    internal readonly struct ControlFrame
    {
        public ControlFrame(uint sequence, ushort jumpId, Vector2 direction, bool sprint, bool jumpHeld)
        {
            Sequence = sequence;
            JumpId = jumpId;
            Direction = direction;
            Sprint = sprint;
            JumpHeld = jumpHeld;
        }

        public readonly uint Sequence;
        /// <summary>
        /// Counts jump presses and wraps, so a press sent in a lost packet still arrives with the
        /// next one.
        /// </summary>
        public readonly ushort JumpId;
        public readonly Vector2 Direction;
        public readonly bool Sprint;
        public readonly bool JumpHeld;

        /// <summary>
        /// Sequence 0 is never sent, and the direction must be finite and no longer than the
        /// clamped stick (a little slack covers float rounding).
        /// </summary>
        public bool IsValid => Sequence != 0 && float.IsFinite(Direction.x) && float.IsFinite(Direction.y)
            && Direction.sqrMagnitude <= 1.0001f;
    }
}
