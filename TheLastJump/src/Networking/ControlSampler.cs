/*
 * Builds a guest's outgoing control ticks: each tick gets the next sequence number, and every jump
 * press raises the jump count the host watches.
 */
using System;
using TheLastJump.Player;

namespace TheLastJump.Networking
{
    // Guest side: numbers each tick and counts jump presses.
    internal sealed class ControlSampler
    {
        private uint _sequence;
        private ushort _jumpId;

        /// <summary>
        /// Writes nothing until the host has seated this guest (the seat carries its assignment),
        /// or when the rate or buffer is unusable.
        /// </summary>
        public bool TryWriteTick(in SeatFrame self, MovementInput input, int physicsHz, Span<byte> bytes)
        {
            if (!self.Occupied || physicsHz <= 0 || bytes.Length < MeadowMessages.InputSize) return false;
            if (input.Pressed) _jumpId++;
            var frame = new ControlFrame(++_sequence, _jumpId, input.Direction, input.Sprint, input.Held);
            MeadowMessages.WriteInput(bytes, self.Assignment, in frame);
            return true;
        }
    }
}
