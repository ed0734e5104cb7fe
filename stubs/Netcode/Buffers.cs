// Stand-in for the engine (Netcode for GameObjects and Unity.Collections): delivery kinds, transport events and the byte buffers of custom messages.
using System;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, ReliableSequenced = 3 }

    public enum NetworkEvent { Data, Connect, Disconnect, TransportFailure, Nothing }

    /// <summary>A fixed-size buffer that a message is written into before it is sent.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        byte[] _data;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator) => _data = new byte[size];

        public int Length { get; private set; }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            if (Length + size > _data.Length) throw new OverflowException("Writing past the end of the buffer");
            Array.Copy(value, offset, _data, Length, size);
            Length += size;
        }

        public byte[] ToArray() => _data.AsSpan(0, Length).ToArray();

        public void Dispose() => _data = Array.Empty<byte>();
    }

    /// <summary>Reads a received message from its start; Position advances with every read.</summary>
    public struct FastBufferReader
    {
        readonly ArraySegment<byte> _data;

        internal FastBufferReader(ArraySegment<byte> data) { _data = data; Position = 0; }

        public int Length => _data.Count;
        public int Position { get; private set; }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (Position + size > Length) throw new OverflowException("Reading past the end of the buffer");
            value ??= new byte[offset + size];
            _data.AsSpan(Position, size).CopyTo(value.AsSpan(offset));
            Position += size;
        }
    }
}
