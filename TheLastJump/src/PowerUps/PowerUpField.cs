/*
 * Tracks four stations, each offering one power-up kind or `None`, plus the item each player slot
 * holds and that item's pickup id. Each station draws from its own `Random`, seeded from one
 * parent seed, so a given seed reproduces the same refills. While a station is empty, `Advance`
 * adds to its elapsed time. When that reaches the station's delay, it refills from the round's
 * pool. The first delay comes from `StartRound`, and each collection sets `respawnSeconds`.
 * Nothing counts down until `StartRound` has run.
 */
using System;
using TheLastJump.GameModes;

namespace TheLastJump.PowerUps
{
    /// <summary>Owns the shared stations and their random refills.</summary>
    public sealed class PowerUpField
    {
        public const int SpawnCount = 4;
        internal const float OpeningSeconds = 8;
        readonly PowerUpKind[] _offered = new PowerUpKind[SpawnCount];
        readonly PowerUpKind[] _held;
        readonly Random[] _draws = new Random[SpawnCount];
        readonly double[] _elapsed = new double[SpawnCount];
        readonly float[] _delay = new float[SpawnCount];
        /// <summary>
        /// Holds the candidate kinds 1 to 11 that the round's trick choices allow. `_poolSize` says
        /// how many entries are in use.
        /// </summary>
        readonly PowerUpKind[] _pool = new PowerUpKind[11];
        readonly uint[] _pickupIds;
        readonly float _respawnSeconds;
        int _poolSize;
        /// <summary>
        /// Increments on every collection and wraps from `uint.MaxValue` to 1, skipping 0, which
        /// means "nothing held".
        /// </summary>
        uint _lastPickup;

        internal bool Started { get; private set; }

        public PowerUpField(int capacity, float respawnSeconds, int seed)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
            if (respawnSeconds <= 0 || !float.IsFinite(respawnSeconds))
                throw new ArgumentOutOfRangeException(nameof(respawnSeconds));
            _held = new PowerUpKind[capacity];
            _pickupIds = new uint[capacity];
            _respawnSeconds = respawnSeconds;
            var parent = new Random(seed);
            for (int i = 0; i < SpawnCount; i++) _draws[i] = new(parent.Next());
        }

        public PowerUpKind Offered(int spawn) => _offered[spawn];
        public PowerUpKind Held(int slot) => _held[slot];
        internal uint PickupId(int slot) => _pickupIds[slot];

        /// <summary>
        /// Reports seconds until refill: a delay of 15 with 6 elapsed gives 9. Stocked stations,
        /// and a field that has not started, report 0.
        /// </summary>
        public double Remaining(int spawn) => _offered[spawn] == PowerUpKind.None && Started
            ? _delay[spawn] - _elapsed[spawn]
            : 0;

        public void StartRound() => StartRound(GameModes.TrickSet.None);

        internal void StartRound(
            GameModes.TrickSet tricks, float firstSpawnSeconds = OpeningSeconds)
        {
            if (!float.IsFinite(firstSpawnSeconds) || firstSpawnSeconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(firstSpawnSeconds));
            _poolSize = 0;
            // Kinds 1 to 11 are kept in enum order when `TrickRules.Allowed` accepts them for this
            // round.
            for (int i = 1; i <= _pool.Length; i++)
            {
                var kind = (PowerUpKind)i;
                if (TrickRules.Allowed(kind, tricks)) _pool[_poolSize++] = kind;
            }
            Array.Clear(_held, 0, _held.Length);
            Array.Clear(_pickupIds, 0, _pickupIds.Length);
            Array.Clear(_offered, 0, SpawnCount);
            Array.Clear(_elapsed, 0, SpawnCount);
            // Every station starts with the same delay and elapsed time, so all four refill on the
            // same `Advance` call.
            Array.Fill(_delay, firstSpawnSeconds);
            Started = true;
        }

        public void Advance(double seconds)
        {
            if (seconds < 0 || !double.IsFinite(seconds))
                throw new ArgumentOutOfRangeException(nameof(seconds));
            if (!Started || seconds == 0) return;
            for (int i = 0; i < SpawnCount; i++)
            {
                // Stocked stations do not build up time, so the respawn countdown starts at
                // collection.
                if (_offered[i] != PowerUpKind.None) continue;
                _elapsed[i] += seconds;
                if ((float)_elapsed[i] >= _delay[i]) Refill(i);
            }
        }

        void Refill(int spawn)
        {
            _offered[spawn] = _pool[_draws[spawn].Next(_poolSize)];
            // Only the elapsed time resets. The delay stays as set by `StartRound` or the last
            // collection.
            _elapsed[spawn] = 0;
        }

        public bool TryCollect(int slot, int spawn)
        {
            if ((uint)slot >= _held.Length || (uint)spawn >= SpawnCount || _offered[spawn] == PowerUpKind.None)
            {
                return false;
            }
            _lastPickup = _lastPickup == uint.MaxValue ? 1 : _lastPickup + 1;
            _pickupIds[slot] = _lastPickup;
            // Whatever the slot held before is replaced with no notice; its old pickup id is
            // overwritten as well.
            _held[slot] = _offered[spawn];
            _offered[spawn] = PowerUpKind.None;
            // From now on this station waits `respawnSeconds` instead of the opening delay.
            _delay[spawn] = _respawnSeconds;
            return true;
        }

        /// <summary>Consumes the held power-up only if it is the expected one.</summary>
        public bool TryConsume(int slot, PowerUpKind expected)
        {
            if ((uint)slot >= _held.Length || expected == PowerUpKind.None ||
                _held[slot] != expected)
            {
                return false;
            }
            // Clearing also zeroes the pickup id, so pending casts quoting the old id fail.
            ClearSlot(slot);
            return true;
        }

        public void ClearSlot(int slot)
        {
            _held[slot] = PowerUpKind.None;
            _pickupIds[slot] = 0;
        }

    }
}
