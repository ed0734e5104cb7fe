/*
 * Encodes and decodes the trick extension: a 21-byte aim request, and a state block made of one
 * count byte, sixteen bytes per active cast and eight bytes per player slot. Amounts travel as
 * unsigned thousandths, aim vectors as signed thousandths and origins as raw floats. Read checks
 * every cast against the match rules, the player slots and the team policy. It writes straight
 * into the frame's TrickState and sets the cast count last.
 */
using System;
using System.Buffers.Binary;
using TheLastJump.GameModes;
using TheLastJump.PowerUps;
using UnityEngine;

namespace TheLastJump.Networking
{
    /// <summary>
    /// Wire format of the optional trick extension: aim requests, active casts
    /// and per-player trick counters.
    /// </summary>
    internal static class TrickPacket
    {
        const byte AimRequest = 20;
        const int Millimetres = 1000;
        const int CastSize = 16;
        const int PlayerSize = 8;
        internal const int RequestLength = 21;
        /// <summary>
        /// One count byte, at most 16 casts of 16 bytes and 12 players of 8 bytes: 1 + 256 + 96 =
        /// 353.
        /// </summary>
        internal const int MaxSize = 353;

        internal static void Request(Span<byte> data, uint assignment, uint pickup,
                                     uint opponent, Vector2 vector)
        {
            // Layout: tag, then assignment, pickup and opponent as little-endian ids, then the aim
            // vector as two raw floats in bytes 13-20.
            data[0] = AimRequest;
            BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(1), assignment);
            BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(5), pickup);
            BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(9), opponent);
            WriteVector(data.Slice(13), vector);
        }

        internal static bool TryRequest(ReadOnlySpan<byte> data, out uint assignment,
                                        out uint pickup, out uint opponent,
                                        out Vector2 vector)
        {
            assignment = pickup = opponent = 0;
            vector = default;
            if (data.Length != RequestLength || data[0] != AimRequest) return false;
            assignment = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1));
            pickup = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5));
            opponent = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(9));
            vector = ReadVector(data.Slice(13));
            // Opponent may be zero. A non-finite or overflowing vector fails because its squared
            // length is not finite.
            return assignment != 0 && pickup != 0 && float.IsFinite(vector.sqrMagnitude);
        }

        internal static int Write(Span<byte> data, TrickState state, int capacity)
        {
            data[0] = (byte)state.Count;
            int at = 1;
            for (int i = 0; i < state.Count; i++)
            {
                TrickCast cast = state.Casts[i];
                Span<byte> tail = data.Slice(at, CastSize);
                tail[0] = (byte)cast.Kind;
                // Owner takes the low nibble and target + 1 the high nibble, so no target (-1)
                // encodes as 0. Owners up to 15 and targets up to 14 fit.
                tail[1] = (byte)(cast.Owner | ((cast.Target + 1) << 4));
                WriteAmount(tail.Slice(2), cast.Age);
                WriteVector(tail.Slice(4), cast.Origin);
                // Aim components are rounded to thousandths in a short, so only values up to about
                // ±32.767 survive.
                BinaryPrimitives.WriteInt16LittleEndian(tail.Slice(12),
                    (short)Mathf.RoundToInt(cast.Vector.x * Millimetres));
                BinaryPrimitives.WriteInt16LittleEndian(tail.Slice(14),
                    (short)Mathf.RoundToInt(cast.Vector.y * Millimetres));
                at += CastSize;
            }
            for (int p = 0; p < capacity; p++)
            {
                ref TrickStatus status = ref state.Players[p];
                Span<byte> tail = data.Slice(at, PlayerSize);
                tail[0] = (byte)status.Warp;
                // Stumble is sent as whole hundredths rounded up: 0.123 becomes 13 and reads back
                // as 0.13.
                tail[1] = (byte)Mathf.Clamp(Mathf.CeilToInt(status.Stumble * 100f), 0, 255);
                WriteAmount(tail.Slice(2), status.Sticky);
                WriteAmount(tail.Slice(4), status.LeafMetres);
                WriteAmount(tail.Slice(6), status.Reversed);
                at += PlayerSize;
            }
            return at;
        }

        internal static bool Read(ReadOnlySpan<byte> data, MeadowFrame frame)
        {
            // The length must match exactly; for example, 2 casts and 8 players need 1 + 32 + 64 =
            // 97 bytes. More than 16 casts are refused.
            if (data.IsEmpty || data[0] > TrickState.Limit ||
                data.Length != 1 + data[0] * CastSize + frame.Capacity * PlayerSize) return false;
            TrickState state = frame.Powers.Tricks;
            int at = 1;
            for (int i = 0; i < data[0]; i++)
            {
                ReadOnlySpan<byte> tail = data.Slice(at, CastSize);
                var kind = (PowerUpKind)tail[0];
                int owner = tail[1] & 15;
                // A target nibble of 0 decodes to -1, meaning no target.
                int target = (tail[1] >> 4) - 1;
                Vector2 origin = ReadVector(tail.Slice(4));
                Vector2 vector = new Vector2(
                    BinaryPrimitives.ReadInt16LittleEndian(tail.Slice(12)),
                    BinaryPrimitives.ReadInt16LittleEndian(tail.Slice(14))) / Millimetres;
                // A cast needs a trick kind the rules allow, a playing owner within capacity, a
                // finite origin and vector, and a target exactly when the kind is single-target.
                if (kind < PowerUpKind.Whirlwind || !TrickRules.Allowed(kind, frame.Match.Rules.Tricks) ||
                    owner >= frame.Capacity || !frame[owner].Playing ||
                    !float.IsFinite(origin.sqrMagnitude) || !float.IsFinite(vector.sqrMagnitude) ||
                    (TrickRules.Single(kind) != target >= 0)) return false;
                if (target >= 0)
                {
                    // A target must also be a playing slot that the owner may affect under the
                    // team-attack policy.
                    if (target >= frame.Capacity || !frame[target].Playing ||
                        !MatchRules.MayAffect(owner, target, frame.Match.TeamOf(owner),
                            frame.Match.TeamOf(target), frame.Match.Rules.TeamAttack))
                        return false;
                }
                if (kind == PowerUpKind.Apple || kind == PowerUpKind.Gust)
                    if (Mathf.Abs(vector.sqrMagnitude - 1f) > .01f) return false;
                var aim = new TrickAim(vector, target);
                state.Casts[i] = new TrickCast(kind, owner, origin, in aim)
                {
                    Age = ReadAmount(tail.Slice(2))
                };
                at += CastSize;
            }
            for (int p = 0; p < frame.Capacity; p++)
            {
                ReadOnlySpan<byte> tail = data.Slice(at, PlayerSize);
                bool inactive = !frame[p].Playing;
                // Counters are otherwise cosmetic, so reject their writes into an
                // inactive slot that the scoreboard and effects deliberately ignore.
                if (inactive && BinaryPrimitives.ReadUInt64LittleEndian(tail) != 0UL)
                    return false;
                // A reverse counter is only valid while the rules enable that trick.
                if (BinaryPrimitives.ReadUInt16LittleEndian(tail.Slice(6)) != 0 &&
                    (frame.Match.Rules.Tricks & TrickSet.Reverse) == 0) return false;
                state.Players[p] = new TrickStatus
                {
                    Warp = tail[0],
                    Stumble = tail[1] / 100f,
                    Sticky = ReadAmount(tail.Slice(2)),
                    LeafMetres = ReadAmount(tail.Slice(4)),
                    Reversed = ReadAmount(tail.Slice(6))
                };
                at += PlayerSize;
            }
            // Count is published only after every cast and player entry has been decoded.
            state.Count = data[0];
            return true;
        }

        // Millimetre resolution, clamped to the unsigned 16-bit range.
        static void WriteAmount(Span<byte> data, float value) =>
            BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)Mathf.Clamp(
                Mathf.RoundToInt(value * Millimetres), 0, ushort.MaxValue));

        /// <summary>
        /// Inverse of WriteAmount: 65535 reads back as 65.535.
        /// </summary>
        static float ReadAmount(ReadOnlySpan<byte> data) =>
            BinaryPrimitives.ReadUInt16LittleEndian(data) / (float)Millimetres;

        /// <summary>
        /// Vectors are stored bit-exact as two little-endian floats.
        /// </summary>
        static void WriteVector(Span<byte> data, Vector2 vector)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data,
                BitConverter.SingleToInt32Bits(vector.x));
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(4),
                BitConverter.SingleToInt32Bits(vector.y));
        }

        static Vector2 ReadVector(ReadOnlySpan<byte> data) => new Vector2(
            BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data)),
            BitConverter.Int32BitsToSingle(
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4))));
    }
}
