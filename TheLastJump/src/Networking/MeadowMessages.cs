/*
 * Encodes and validates the fixed little-endian layouts used between host and guests. There is a
 * 20-byte input message and a state message made of a 29-byte header plus one 46-byte record per
 * occupied seat. Reads check lengths, format bytes, flag ranges, finite numbers, per-state clock
 * rules, duplicate assignments and score limits. Outputs are filled only after every check passes.
 * Floats and doubles travel as raw bits, so NaN or infinity survives decoding and is caught by the
 * finiteness checks.
 */
using System;
using System.Buffers.Binary;
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using TheLastJump.Player;
using TheLastJump.Scoring;
using UnityEngine;

namespace TheLastJump.Networking
{
    internal static class MeadowMessages
    {
        const byte InputFormat = 17;
        const byte StateFormat = 19;
        const int HeaderSize = 29;
        const int SeatSize = 46;

        public const int InputSize = 20;
        /// <summary>
        /// 29 + 12 × 46 = 581 bytes for a full twelve-seat group.
        /// </summary>
        public const int MaxStateSize = HeaderSize + 12 * SeatSize;

        public static void WriteInput(Span<byte> data, uint assignment, in ControlFrame input)
        {
            if (data.Length < InputSize)
            {
                throw new ArgumentException("Input buffer too small.", nameof(data));
            }

            if (assignment == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(assignment));
            }

            // Layout: format byte, then flags (bit 0 sprint, bit 1 jump held), jump id at 2,
            // assignment at 4, sequence at 8, and direction x and y at 12 and 16.
            data[0] = InputFormat;
            data[1] = (byte)((input.Sprint ? 1 : 0) | (input.JumpHeld ? 2 : 0));
            BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(2), input.JumpId);
            BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(4), assignment);
            BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(8), input.Sequence);
            WriteFloat(data.Slice(12), input.Direction.x);
            WriteFloat(data.Slice(16), input.Direction.y);
        }

        public static bool TryReadInput(ReadOnlySpan<byte> data, out uint assignment, out ControlFrame input)
        {
            assignment = 0;
            input = default;
            // The length must be exact, and a flag byte above 3 would set bits no field defines.
            if (data.Length != InputSize || data[0] != InputFormat || data[1] > 3)
            {
                return false;
            }

            uint readAssignment = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4));
            var readInput = new ControlFrame(
                BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8)),
                BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(2)),
                new Vector2(ReadFloat(data.Slice(12)), ReadFloat(data.Slice(16))),
                (data[1] & 1) != 0,
                (data[1] & 2) != 0);
            // Assignment 0 is refused here just as WriteInput refuses to write it, and
            // ControlFrame's own check must also pass.
            if (readAssignment == 0 || !readInput.IsValid)
            {
                return false;
            }

            assignment = readAssignment;
            input = readInput;
            return true;
        }

        public static int WriteState(Span<byte> data, MeadowFrame state)
        {
            // Header as TryReadState reads it; only occupied seats get a record and a mask bit.
            data[0] = StateFormat;
            data[1] = (byte)state.Capacity;
            data[2] = (byte)state.State;
            WriteDouble(data.Slice(5), state.Seconds);
            WriteDouble(data.Slice(13), state.Clock);
            WriteDouble(data.Slice(21), state.FinishTime);
            int mask = 0, size = HeaderSize;
            for (int slot = 0; slot < state.Capacity; slot++)
            {
                if (!state[slot].Occupied) continue;
                mask |= 1 << slot;
                WriteSeat(data.Slice(size), state[slot]);
                size += SeatSize;
            }

            BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(3), (ushort)mask);
            return size;
        }

        public static bool TryReadState(ReadOnlySpan<byte> data, MeadowFrame target)
        {
            if (data.Length < HeaderSize || data[0] != StateFormat)
            {
                return false;
            }

            // Header: format, capacity, round state, seat mask at 3, then host seconds, round
            // clock and finish time as doubles at 5, 13 and 21.
            int capacity = data[1];
            int mask = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(3));
            // Bit 0 must be set, no bit may reach capacity, and the length must match the mask
            // exactly. For example, capacity 3 with mask 0b101 needs 29 + 2 × 46 = 121 bytes.
            if (capacity < 1 || capacity > 12 || (mask & 1) == 0 || (mask >> capacity) != 0 || data.Length != StateSize(mask))
            {
                return false;
            }

            var state = (RoundState)data[2];
            double seconds = ReadDouble(data.Slice(5));
            double clock = ReadDouble(data.Slice(13));
            double finish = ReadDouble(data.Slice(21));
            // The round-state byte is not range-checked on its own; an unknown value fails
            // ValidClock.
            if (!double.IsFinite(seconds) || seconds < 0 || !double.IsFinite(clock) || !double.IsFinite(finish) || finish <= 0 || !ValidClock(state, clock, finish))
            {
                return false;
            }

            // Seats decode into scratch first, so a packet that fails midway leaves target
            // untouched. Slots not in the mask become default.
            Span<SeatFrame> scratch = stackalloc SeatFrame[capacity];
            var remaining = data[HeaderSize..];
            for (int slot = 0; slot < capacity; slot++)
            {
                if ((mask & (1 << slot)) == 0)
                {
                    scratch[slot] = default;
                    continue;
                }

                if (!TryReadSeat(remaining, seconds, out scratch[slot]))
                {
                    return false;
                }

                // Two seats with the same assignment reject the whole packet.
                for (int earlier = 0; earlier < slot; earlier++)
                {
                    if (scratch[earlier].Assignment == scratch[slot].Assignment)
                    {
                        return false;
                    }
                }

                remaining = remaining.Slice(SeatSize);
            }

            // The seat in slot 0 must also be playing.
            if (!scratch[0].Playing)
            {
                return false;
            }

            target.Restore(seconds, state, clock, finish, scratch);
            return true;
        }

        /// <summary>
        /// Roaming needs a clock of exactly 0, and countdown and gathering need a negative one.
        /// Running must lie in [0, finish), and finished must sit exactly on finish.
        /// </summary>
        static bool ValidClock(RoundState state, double clock, double finish) => state switch
        {
            RoundState.Roaming => clock == 0,
            RoundState.Countdown or RoundState.Gathering => clock < 0,
            RoundState.Running => clock >= 0 && clock < finish,
            RoundState.Finished => clock == finish,
            _ => false
        };

        static int StateSize(int mask)
        {
            int size = HeaderSize;
            // Each pass clears the lowest set bit, so the loop counts seats. Mask 0b1011 takes
            // three passes, giving 29 + 138 = 167.
            for (int remaining = mask; remaining != 0; remaining &= remaining - 1)
            {
                size += SeatSize;
            }

            return size;
        }

        static void WriteSeat(Span<byte> data, in SeatFrame seat)
        {
            var motion = seat.Motion;
            var score = seat.Score;
            BinaryPrimitives.WriteUInt32LittleEndian(data, seat.Assignment);
            // Flag byte: bit 0 playing, bit 1 courier, and bits 2 and up movement state.
            data[4] = (byte)((seat.Playing ? 1 : 0) | ((int)seat.Courier << 1) | ((int)motion.State << 2));
            WriteFloat(data.Slice(5), motion.Position.x);
            WriteFloat(data.Slice(9), motion.Position.y);
            WriteFloat(data.Slice(13), motion.Position.z);
            WriteFloat(data.Slice(17), motion.Yaw);
            WriteFloat(data.Slice(21), motion.GroundSpeed);
            WriteFloat(data.Slice(25), motion.VerticalSpeed);
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(29), score.Points);
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(33), score.SuccessfulJumps);
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(37), score.Hits);
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(41), score.PersonalPoints);
            // The multiplier goes in the low nibble and the best multiplier in the high one, so
            // each can carry only 0–15.
            data[45] = (byte)(score.Multiplier | (score.BestMultiplier << 4));
        }

        static bool TryReadSeat(ReadOnlySpan<byte> data, double seconds, out SeatFrame seat)
        {
            seat = default;
            uint assignment = BinaryPrimitives.ReadUInt32LittleEndian(data);
            int flags = data[4];
            var position = new Vector3(ReadFloat(data.Slice(5)), ReadFloat(data.Slice(9)), ReadFloat(data.Slice(13)));
            float yaw = ReadFloat(data.Slice(17));
            // Every seat is stamped with the packet's host seconds rather than a time of its own.
            var motion = new MotionFrame(
                seconds,
                position,
                yaw,
                (MovementState)(flags >> 2),
                ReadFloat(data.Slice(21)),
                ReadFloat(data.Slice(25)));
            // The raw yaw must lie in [0, 360] before MotionFrame wraps it; MotionFrame.IsValid
            // checks the rest of the motion.
            if (assignment == 0 || yaw < 0 || yaw > 360 || !motion.IsValid)
            {
                return false;
            }

            // ScoreFrame takes points, multiplier, jumps, best, hits and personal points, which
            // differs from the wire order.
            var score = new ScoreFrame(
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(29)),
                data[45] & 15,
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(33)),
                data[45] >> 4,
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(37)),
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(41)));
            // The multiplier must be 1–10 and no higher than the best, though a best of 0 still
            // allows 1. For example, multiplier 3 with best 2 fails.
            if (score.Points < 0 || score.PersonalPoints < 0 || score.SuccessfulJumps < 0
                || score.Hits < 0 || score.Multiplier < 1 || score.Multiplier > 10
                || score.BestMultiplier > 10 || score.Multiplier > Math.Max(1, score.BestMultiplier))
            {
                return false;
            }

            seat = new SeatFrame(
                assignment,
                (Courier)((flags >> 1) & 1),
                (flags & 1) != 0,
                in motion,
                in score);
            return true;
        }

        static float ReadFloat(ReadOnlySpan<byte> data) => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data));

        static void WriteFloat(Span<byte> data, float value) => BinaryPrimitives.WriteInt32LittleEndian(data, BitConverter.SingleToInt32Bits(value));

        static double ReadDouble(ReadOnlySpan<byte> data) => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(data));

        static void WriteDouble(Span<byte> data, double value) => BinaryPrimitives.WriteInt64LittleEndian(data, BitConverter.DoubleToInt64Bits(value));
    }
}
