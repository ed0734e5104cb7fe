/*
 * Builds the host's outgoing packet from an 11-byte header followed by the state, match and power
 * sections back to back, and returns the total length.
 */
using System.Buffers.Binary;
using TheLastJump.Bootstrap;

namespace TheLastJump.Networking
{
    internal static class MeadowPacket
    {
        const int HeaderSize = 11;
        internal const int MaxLength = 1110;

        internal static int Write(System.Span<byte> buffer, uint sequence, MeadowFrame state)
        {
            // Header: the sequence goes at 1 and the state body length at 9. Byte 0 (guest slot)
            // and bytes 5–8 (acknowledged sequence) are left for Address.
            BinaryPrimitives.WriteUInt32LittleEndian(buffer[1..], sequence);
            int body = MeadowMessages.WriteState(buffer[HeaderSize..], state);
            BinaryPrimitives.WriteUInt16LittleEndian(buffer[9..], (ushort)body);
            int length = HeaderSize + body;
            length += state.Match.Write(buffer[length..], state.Capacity);
            return length + PowerPacket.Write(buffer[length..], state);
        }

        internal static void Address(System.Span<byte> buffer, int slot, uint acknowledged)
        {
            // The checked cast throws OverflowException for a slot above 255.
            buffer[0] = checked((byte)slot);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer[5..], acknowledged);
        }
    }
}
