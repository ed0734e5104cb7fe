/*
 * Snapshot of one player's movement at a host time. It is captured from a PlayerMotor on the
 * sending side and checked after decoding.
 */
using TheLastJump.Player;
using UnityEngine;

namespace TheLastJump.Networking
{
    internal readonly struct MotionFrame
    {
        public readonly double Seconds;
        public readonly Vector3 Position;
        public readonly float Yaw;
        public readonly MovementState State;
        public readonly float GroundSpeed;
        public readonly float VerticalSpeed;

        public MotionFrame(
            double seconds,
            Vector3 position,
            float yaw,
            MovementState state,
            float groundSpeed,
            float verticalSpeed)
        {
            Seconds = seconds;
            Position = position;
            // Wraps yaw into [0, 360), so −90 becomes 270 and NaN stays NaN for IsValid to reject.
            Yaw = UnityEngine.Mathf.Repeat(yaw, 360F);
            State = state;
            GroundSpeed = groundSpeed;
            VerticalSpeed = verticalSpeed;
        }

        internal static MotionFrame Capture(PlayerMotor motor, double seconds)
        {
            var transform = motor.transform;
            return new MotionFrame(
                seconds,
                transform.position,
                transform.eulerAngles.y,
                motor.State,
                motor.GroundSpeed,
                motor.VerticalSpeed);
        }

        /// <summary>
        /// Requires finite fields, a non-negative ground speed and a movement state of 0–4. The
        /// uint cast makes negative states fail as well.
        /// </summary>
        internal bool IsValid =>
            double.IsFinite(Seconds) &&
            float.IsFinite(Yaw) &&
            float.IsFinite(Position.x) &&
            float.IsFinite(Position.y) &&
            float.IsFinite(Position.z) &&
            (uint)State <= 4 &&
            float.IsFinite(GroundSpeed) && GroundSpeed >= 0 &&
            float.IsFinite(VerticalSpeed);
    }
}
