/*
 * Keeps the newest control tick of one guest on the host and turns it into movement for each
 * physics step; stale ticks are dropped and a tick not renewed in time counts as released controls.
 */
using TheLastJump.Player;

namespace TheLastJump.Networking
{
    // Host side: keeps the newest control tick of one guest and turns it into movement.
    internal sealed class ControlReceiver
    {
        private ControlFrame _latest;
        private ushort _usedJump;
        private float _age = float.PositiveInfinity;

        /// <summary>
        /// Sequence of the newest accepted tick, acknowledged back to the guest; 0 before any.
        /// </summary>
        public uint LastSequence { get; private set; }

        /// <summary>
        /// Duplicates and ticks older than the newest one are dropped. While the runner may not
        /// compete its jump presses are used up, so none fires later.
        /// </summary>
        public bool Accept(in ControlFrame frame, bool active)
        {
            if (!frame.IsValid || frame.Sequence <= LastSequence) return false;
            LastSequence = frame.Sequence;
            _latest = frame;
            _age = 0f;
            if (!active) _usedJump = frame.JumpId;
            return true;
        }

        /// <summary>
        /// A tick older than maxAge counts as released controls, and any press it carried is
        /// dropped. Otherwise a changed jump count is one jump press.
        /// </summary>
        public MovementInput Consume(float seconds, float maxAge)
        {
            var age = _age;
            _age += seconds;
            var pressed = _latest.JumpId != _usedJump;
            _usedJump = _latest.JumpId;
            if (age > maxAge) return default;
            return new MovementInput(_latest.Direction, _latest.Sprint, pressed, _latest.JumpHeld);
        }
    }
}
