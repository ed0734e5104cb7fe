/*
 * Holds the contest state the host replicates: rules, target, decision, and per seat a team, a
 * rank and an elimination bit. The host fills it with Capture and serializes it with Write; guests
 * read it back with Read, copy it between frames or reset it to the standard rules with Clear.
 */
using System;
using TheLastJump.GameModes;

namespace TheLastJump.Networking
{
    // Replicated contest state: rules, target, decision, and per-seat team,
    // rank and elimination.
    internal sealed class MatchSnapshot
    {
        internal int Target { get; private set; }
        internal int Decision { get; private set; }
        internal MatchRules Rules { get; private set; } = Standard;
        internal int TeamOf(int slot) => _teams[slot];
        internal int Rank(int slot) => _ranks[slot];
        /// <summary>
        /// True for every seat while seat 0 has no rank, otherwise only for seats with a rank.
        /// </summary>
        internal bool HasResult(int slot) => Rank(0) == NoResult || Rank(slot) != NoResult;
        /// <summary>
        /// Elimination is a bit mask with seat i at bit i.
        /// </summary>
        internal bool Out(int slot) => (_eliminated & 1 << slot) != 0;
        /// <summary>
        /// The rules' duration applies only when the mode is the enum's default value; otherwise
        /// the given standard is used.
        /// </summary>
        internal float Pace(float standard) =>
            Rules.Mode == default(ContestKind) ? Rules.DurationSeconds : standard;

        /// <summary>
        /// 12-byte header plus team and rank per seat; e.g. 8 seats take 28 bytes.
        /// </summary>
        internal static int Size(int capacity) => HeaderSize + 2 * capacity;

        internal void Capture(ScoreChase game)
        {
            Rules = game.Rules;
            Target = game.Target;
            Decision = game.Decision;
            _eliminated = 0;
            for (var i = 0; i < game.Capacity; i++)
            {
                _teams[i] = (byte)game.TeamOf(i);
                // Team and rank are stored as bytes, so larger values are truncated.
                _ranks[i] = (byte)game.Rank(i);
                if (game.Eliminated(i)) _eliminated |= 1 << i;
            }
        }

        internal void Clear()
        {
            Rules = Standard;
            Target = Decision = _eliminated = 0;
            Array.Clear(_teams, 0, _teams.Length);
            Array.Clear(_ranks, 0, _ranks.Length);
        }

        internal void CopyFrom(MatchSnapshot source, int capacity)
        {
            Rules = source.Rules;
            Target = source.Target;
            Decision = source.Decision;
            _eliminated = source._eliminated;
            // Only the first capacity seats are copied; entries beyond it keep their earlier
            // values.
            Array.Copy(source._teams, _teams, capacity);
            Array.Copy(source._ranks, _ranks, capacity);
        }

        /// <summary>
        /// The span must hold Size(capacity) bytes; the return value is that size, for the caller
        /// to advance by.
        /// </summary>
        internal int Write(Span<byte> data, int capacity)
        {
            data[0] = (byte)Rules.Mode;
            // Bit 7 carries team attack next to the team mode.
            data[1] = (byte)((byte)Rules.Teams | (Rules.TeamAttack ? 128 : 0));
            data[2] = (byte)Rules.TeamCount;
            // 16-bit values are little-endian at offsets 3, 5, 7 and 9, after the mode, team mode
            // and team count bytes.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(
                data[3..], (ushort)Rules.DurationSeconds);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(
                data[5..], (ushort)Rules.Target);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(data[7..], (ushort)Target);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(data[9..], (ushort)Decision);
            data[11] = (byte)Rules.Tricks;
            for (var i = 0; i < capacity; i++)
            {
                // The elimination flag is ORed into the team byte as 4.
                data[HeaderSize + i * 2] = (byte)(_teams[i] | (Out(i) ? 4 : 0));
                data[HeaderSize + i * 2 + 1] = _ranks[i];
            }
            return Size(capacity);
        }

        /// <summary>
        /// Reads what Write wrote for the same capacity; false leaves this snapshot unchanged.
        /// </summary>
        internal bool Read(ReadOnlySpan<byte> data, int capacity)
        {
            if (data.Length < Size(capacity) || capacity > ScoreChase.MaxPlayerCount) return false;
            Rules = new MatchRules((ContestKind)data[0], (TeamMode)(data[1] & 127), data[2],
                System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data[3..]),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data[5..]),
                (TrickSet)data[11], (data[1] & 128) != 0);
            Target = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data[7..]);
            Decision = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data[9..]);
            _eliminated = 0;
            for (var i = 0; i < capacity; i++)
            {
                _teams[i] = (byte)(data[HeaderSize + i * 2] & ~4);
                if ((data[HeaderSize + i * 2] & 4) != 0) _eliminated |= 1 << i;
                _ranks[i] = data[HeaderSize + i * 2 + 1];
            }
            return true;
        }

        private const int HeaderSize = 12;
        private const int NoResult = 0;
        internal const int MaxLength = HeaderSize + 2 * ScoreChase.MaxPlayerCount;
        private static readonly MatchRules Standard =
            new MatchRules(ContestKind.Chase, TeamMode.Solo, 0, 180, 0, TrickSet.None, true);
        private readonly byte[] _teams = new byte[ScoreChase.MaxPlayerCount];
        private readonly byte[] _ranks = new byte[ScoreChase.MaxPlayerCount];
        private int _eliminated;
    }
}
