/*
 * Carries the power-up side of a meadow frame. PowerSnapshot holds effect timers, the four offered
 * station kinds, twelve per-player statuses and the trick state, and PowerPacket serializes that
 * snapshot after a motion frame and rebuilds it on receipt. Write emits either a single zero byte
 * for no active powers, or a 21-byte header with nine bytes per player slot, followed by a
 * TrickPacket tail when the rules allow tricks. Read rejects any payload that breaks the format or
 * the match rules before handing the values to Restore. RunAlignment separately smooths a remote
 * player's displayed position, adding a short forward lead taken from the latest confirmed motion.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using TheLastJump.GameModes;
using TheLastJump.PowerUps;
using UnityEngine;

namespace TheLastJump.Networking
{
    /// <summary>Latest meadow power state kept separately from the motion frame.</summary>
    internal sealed class PowerSnapshot
    {
        /// <summary>
        /// Fixed at twelve player slots and four stations; capacity arguments must not exceed
        /// twelve.
        /// </summary>
        readonly PowerStatus[] _players = new PowerStatus[12];
        readonly PowerUpKind[] _stations = new PowerUpKind[4];

        internal TrickState Tricks { get; } = new TrickState();

        internal double ExtraPhase { get; private set; }
        internal float TurboLeft { get; private set; }
        /// <summary>
        /// Rate 1 with TurboLeft 0 is the neutral pair that Clear restores; Read accepts only both
        /// neutral or both boosted.
        /// </summary>
        internal float Rate { get; private set; } = 1f;
        internal bool Active { get; private set; }

        internal PowerStatus this[int slot] => _players[slot];
        internal PowerUpKind Offered(int station) => _stations[station];

        internal void Capture(PowerEffects effects, int capacity)
        {
            // A null effects source is treated as no active powers.
            if (effects == null) { Clear(); return; }

            Active = true;
            // Only the first capacity player entries are refreshed; higher slots keep their
            // earlier values.
            Tricks.CopyFrom(effects.Tricks.State, capacity);
            ExtraPhase = effects.ExtraPhase;
            TurboLeft = effects.TurboLeft;
            Rate = effects.RopeRate;
            for (int s = 0; s < _stations.Length; s++) _stations[s] = effects.Offered(s);
            for (int p = 0; p < capacity; p++) _players[p] = effects.Status(p);
        }

        internal void Clear()
        {
            // An already-inactive snapshot is left untouched, so repeated clears do no work.
            if (!Active) return;
            Active = false;
            Tricks.Clear();
            TurboLeft = 0f;
            Rate = 1f;
            ExtraPhase = 0d;
            Array.Clear(_players, 0, _players.Length);
            Array.Clear(_stations, 0, _stations.Length);
        }

        /// <summary>Seed every owner route with the current effect and carousel state.</summary>
        internal void CopyFrom(PowerSnapshot source, int capacity)
        {
            if (!source.Active) { Clear(); return; }

            // Restore clears the tricks first, so the trick copy must come after it.
            Restore(source.ExtraPhase, source.TurboLeft, source.Rate,
                source._stations, source._players.AsSpan(0, capacity));
            Tricks.CopyFrom(source.Tricks, capacity);
        }

        /// <summary>Trusted power fields; trick casts remain under TrickState's own clear ownership.</summary>
        internal void Restore(
            double extraPhase,
            float left,
            float rate,
            ReadOnlySpan<PowerUpKind> stations,
            ReadOnlySpan<PowerStatus> players)
        {
            // Tricks are cleared here and filled afterwards by the caller, either CopyFrom or
            // TrickPacket.Read.
            Tricks.Clear();
            ExtraPhase = extraPhase;
            TurboLeft = left;
            Rate = rate;
            Active = true;
            // Span.CopyTo throws when the source is longer than the destination, so stations may
            // hold at most four entries and players at most twelve.
            stations.CopyTo(_stations);
            players.CopyTo(_players);
        }

        /// <summary>
        /// With powers active, the rope pose is projected from the confirmed time using the extra
        /// phase, the remaining turbo and the rate's excess over 1; otherwise the plain pose at the
        /// clock is used.
        /// </summary>
        internal Rope.RopePose PoseAt(
            double confirmed, double clock, float duration, Rope.RopeSettings rope) =>
            Active
                ? Rope.RopePose.Project(
                    confirmed, clock, ExtraPhase, TurboLeft, Rate - 1f, duration, rope)
                : Rope.RopePose.At(clock, duration, rope);
    }

    /// <summary>Optional variable payload appended after a meadow motion frame.</summary>
    internal static class PowerPacket
    {
        /// <summary>
        /// Header layout: byte 0 is the active flag, bytes 1-8 the extra phase as double bits,
        /// bytes 9-12 turbo, bytes 13-16 rate and bytes 17-20 the station kinds.
        /// </summary>
        const int Header = 21; // state, extra(Double), turbo, rate, four slots
        /// <summary>
        /// Each player entry: byte 0 holds the held kind in its low four bits plus the shield and
        /// turbo-owner bits, bytes 1-4 the pickup id and bytes 5-8 the remaining double time.
        /// </summary>
        const int PlayerSize = 9; // flags, pickup id, remaining
        const byte Shield = 1 << 4;
        const byte TurboOwner = 1 << 5;
        const byte Activate = 19;
        internal const int RequestLength = 9;
        /// <summary>
        /// 21 header bytes plus 12 players of 9 bytes is 129; adding TrickPacket.MaxSize of 353
        /// gives 482.
        /// </summary>
        internal const int MaxSize = 482;

        /// <summary>
        /// Activation request: a tag byte, then the assignment and pickup ids, both little-endian,
        /// nine bytes in total.
        /// </summary>
        internal static void Request(Span<byte> buffer, uint assignment, uint pickup)
        {
            buffer[0] = Activate;
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(1), assignment);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(5), pickup);
        }

        internal static bool TryRequest(ReadOnlySpan<byte> data, out uint assignment, out uint pickup)
        {
            assignment = pickup = 0;
            // Only an exact nine-byte message with the activation tag is parsed; zero ids parse
            // but are reported as failure.
            if (data.Length != RequestLength || data[0] != Activate) return false;
            assignment = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1));
            pickup = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5));
            return assignment != 0 && pickup != 0;
        }

        internal static int Write(Span<byte> data, MeadowFrame frame)
        {
            var powers = frame.Powers;
            // Inactive powers take a single zero byte, which Read recognizes as the compact
            // baseline.
            data[0] = (byte)(powers.Active ? 1 : 0);
            if (!powers.Active) return 1;

            BinaryPrimitives.WriteInt64LittleEndian(data.Slice(1), BitConverter.DoubleToInt64Bits(
                powers.ExtraPhase));
            WriteFloat(data.Slice(9), powers.TurboLeft);
            WriteFloat(data.Slice(13), powers.Rate);
            for (int s = 0; s < 4; s++)
            {
                data[Header - 4 + s] = (byte)powers.Offered(s);
            }

            for (int p = 0; p < frame.Capacity; p++)
            {
                PowerStatus status = powers[p];
                Span<byte> item = data.Slice(Header + p * PlayerSize);
                // The held kind goes in the low nibble, shield sets bit 4 and rope boosting sets
                // bit 5.
                item[0] = (byte)((byte)status.Held |
                                 (status.Shield ? Shield : 0) |
                                 (status.BoostingRope ? TurboOwner : 0));
                BinaryPrimitives.WriteUInt32LittleEndian(item.Slice(1), status.PickupId);
                WriteFloat(item.Slice(5), status.DoubleLeft);
            }

            // For example, capacity 8 gives 21 + 72 = 93 bytes before any trick tail.
            int size = Header + frame.Capacity * PlayerSize;
            if (frame.Match.Rules.Tricks == TrickSet.None) return size;
            return size + TrickPacket.Write(data.Slice(size), powers.Tricks, frame.Capacity);
        }

        internal static bool Read(ReadOnlySpan<byte> data,
                                  MeadowFrame frame)
        {
            // Compact empty baseline: one byte instead of inactive station and
            // player slots.
            if (data.Length == 1 && data[0] == 0)
            {
                frame.Powers.Clear();
                return true;
            }

            int playersEnd = Header + frame.Capacity * PlayerSize;
            TrickSet rules = frame.Match.Rules.Tricks;
            // Without trick rules the payload must end exactly after the player entries; with
            // them, everything past playersEnd goes to TrickPacket.Read. Powers are accepted only
            // while the round is running.
            if (data.Length < playersEnd || (rules == TrickSet.None && data.Length != playersEnd) ||
                data[0] != 1 || frame.State != RoundState.Running) return false;

            double extra = BitConverter.Int64BitsToDouble(
                BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1)));
            float turbo = ReadFloat(data.Slice(9));
            float rate = ReadFloat(data.Slice(13));
            // Extra phase must be finite and within 0 to float.MaxValue, turbo must be a finite
            // non-negative time and rate must lie within 1 to 2. Turbo must be zero exactly when
            // rate is 1, so turbo 3 with rate 1 is rejected.
            if (!double.IsFinite(extra) || extra < 0d || extra > float.MaxValue ||
                !ValidTime(turbo) || !float.IsFinite(rate) || rate < 1f || rate > 2f ||
                (turbo == 0f) != (rate == 1f)) return false;

            Span<PowerUpKind> stations = stackalloc PowerUpKind[4];
            for (int s = 0; s < stations.Length; s++)
            {
                stations[s] = (PowerUpKind)data[Header - 4 + s];
                // Each non-empty station must offer a kind the current trick rules allow.
                if (stations[s] != PowerUpKind.None && !TrickRules.Allowed(stations[s], rules))
                    return false;
            }

            // Decoded players are collected first, so a rejected player entry leaves the snapshot
            // unchanged.
            Span<PowerStatus> players = new PowerStatus[frame.Capacity];
            bool anyRope = false;
            for (int p = 0; p < players.Length; p++)
            {
                ReadOnlySpan<byte> item = data.Slice(Header + p * PlayerSize);
                // The low four bits are the held kind and bits 4 and 5 are read below; a flag byte
                // above 63 means bit 6 or 7 is set.
                var kind = (PowerUpKind)(item[0] & 0x0f);
                uint pickup = BinaryPrimitives.ReadUInt32LittleEndian(item.Slice(1));
                float doubleLeft = ReadFloat(item.Slice(5));
                bool boosting = (item[0] & TurboOwner) != 0;
                // Unknown status bits are an incompatible peer, not data to mask.
                if (item[0] > 63 ||
                    (boosting && (turbo == 0f || anyRope)) ||
                    (kind != PowerUpKind.None && !TrickRules.Allowed(kind, rules)) ||
                    !ValidTime(doubleLeft) ||
                    (kind == PowerUpKind.None) != (pickup == 0) ||
                    (!frame[p].Playing && (item[0] != 0 || doubleLeft > 0f)))
                    return false;
                // At most one player may own the rope boost, and only while turbo time remains;
                // anyRope records whether one has already been seen. An empty kind must come with
                // pickup 0, and a non-playing slot must carry no flags or double time.
                anyRope |= boosting;
                players[p] = new PowerStatus(
                    kind, (item[0] & Shield) != 0, doubleLeft, pickup, boosting);
            }

            // Restore is applied before the trick tail is read, and it clears the trick state that
            // TrickPacket.Read then refills.
            frame.Powers.Restore(extra, turbo, rate, stations, players);
            return rules == TrickSet.None || TrickPacket.Read(
                data.Slice(playersEnd), frame);
        }

        static bool ValidTime(float value) => float.IsFinite(value) && value >= 0f;

        static float ReadFloat(ReadOnlySpan<byte> data) =>
            BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data));

        static void WriteFloat(Span<byte> data, float value) =>
            BinaryPrimitives.WriteInt32LittleEndian(data, BitConverter.SingleToInt32Bits(value));
    }

    /// <summary>
    /// Reproduces the owner's renderer's acceptance and catch-up law. Raw delayed
    /// network samples are still the input; local presentation is what is transformed.
    /// </summary>
    internal struct RunAlignment
    {
        const float MaxLead = 1.4f;
        const float CatchUpSpeed = 12f;

        /// <summary>Upper bound in seconds for projecting ahead of the confirmed frame.</summary>
        const double MaxProjection = 0.1d;

        MotionFrame _previous;
        Vector3 _shown;
        double _displayed;
        bool _ready;

        internal Vector3 Position(
            in MotionFrame buffered, in MotionFrame confirmed, double liveSeconds,
            in TheLastJump.Rope.RopeShape shape)
        {
            // A still complete interval must not be projected again each LateUpdate.
            if (_ready && buffered.Seconds <= _previous.Seconds)
            {
                // While no newer buffered frame arrives, the shown position stays fixed and only
                // the displayed time advances, so the next delta is measured from the latest call.
                _displayed = Math.Max(_displayed, liveSeconds);
                return _shown;
            }

            double deltaSeconds = liveSeconds - _displayed;
            // A call counts as contiguous when the last displayed time was between 0 and 0.2
            // seconds ago; larger jumps and the first call snap straight to the target.
            bool contiguous = _ready && deltaSeconds > 0d &&
                              deltaSeconds <= MotionHistory.MaxInterpolationGapSeconds;
            bool sameBuffered = Math.Abs(confirmed.Seconds - buffered.Seconds) <= 1e-9;
            // When confirmed and buffered match, the lead is measured from the previously shown
            // buffered frame; otherwise it is measured from the buffered frame itself.
            var start = contiguous && sameBuffered ? _previous : buffered;
            Vector3 lead = Lead(start, buffered, confirmed, liveSeconds, shape);
            Vector3 target = buffered.Position;
            target += lead;

            // Catch-up runs only on contiguous calls that have a lead or an offset left over from
            // an earlier lead. Height follows the target at once, while horizontal motion is
            // capped at 12 m/s times the elapsed time.
            if (contiguous && (lead.sqrMagnitude > 0f || _shown != _previous.Position))
            {
                _shown.y = target.y;
                float delta = (float)deltaSeconds;
                float maxDistance = CatchUpSpeed * delta;
                bool planarLead = (buffered.State == Player.MovementState.Grounded ||
                                   buffered.State == Player.MovementState.Rising) &&
                                  (confirmed.State == Player.MovementState.Grounded ||
                                   confirmed.State == Player.MovementState.Rising);
                if (planarLead)
                {
                    var gap = target - _shown;
                    float allowedSpeed = Vector3.Dot(gap, lead) > 0f
                        ? confirmed.GroundSpeed : 0f;
                    // Grounded or rising motion is further capped at ground speed along the lead
                    // (zero when moving against it), plus an exponential share of the remaining
                    // gap with a 0.055 s time constant. For example, with a delta of 0.02 s the 12
                    // m/s cap is 0.24 m; a 0.5 m gap contributes about 0.15 m and a speed of 5 m/s
                    // adds 0.1 m, so the cap stays 0.24 m.
                    float residual = gap.magnitude * (1f - Mathf.Exp(-delta / 0.055f));
                    maxDistance = Mathf.Min(maxDistance, allowedSpeed * delta + residual);
                }
                // A floor of 1 mm keeps the shown position moving even when the caps reach zero.
                target = Vector3.MoveTowards(_shown, target, Mathf.Max(0.001f, maxDistance));
            }

            _ready = true;
            _displayed = liveSeconds;
            _previous = buffered;
            _shown = target;
            return target;
        }

        static Vector3 Lead(
            in MotionFrame start, in MotionFrame buffered, in MotionFrame confirmed,
            double now, in TheLastJump.Rope.RopeShape shape)
        {
            // nominal is the span of the trusted interval, and buffer is how far the live time
            // runs past the confirmed frame.
            double nominal = confirmed.Seconds - start.Seconds;
            double buffer = now - confirmed.Seconds;

            static bool NoLead(Player.MovementState state) =>
                state >= Player.MovementState.Jumping && state <= Player.MovementState.Landing;

            // The negated comparisons also reject NaN. A frame in the Jumping to Landing state
            // range gets no lead, and neither does an interval plus buffer beyond about 0.2 s.
            if (!(nominal > 0d) || !(buffer >= 0d) || !(nominal + buffer <= 0.200000001d) ||
                NoLead(start.State) || NoLead(buffered.State) || NoLead(confirmed.State))
                return default;

            Vector3 observation = buffered.Position;
            // Confidence falls off near the rope ends and far out along z. The first factor
            // reaches 1 once the player is 3 m inside HalfSpan minus MaxLead. The second is 1
            // while |z| stays within AnchorHeight plus MaxLead and falls to 0 at twice that.
            float friendlyHorizontal = shape.HalfSpan - Mathf.Abs(observation.x) - MaxLead;
            float friendlyVertical = shape.AnchorHeight + MaxLead;
            float confidence = Mathf.Min(
                Mathf.Clamp01(friendlyHorizontal / 3f),
                Mathf.Clamp01(2f - Mathf.Abs(observation.z) / friendlyVertical));
            if (confidence <= 0f) return default;

            // The last trusted interval is the most recent optional history.
            // Outside one packet cadence, data loss can land beyond the cap;
            // visible deceleration is the more accurate truth there.
            var horizontal = confirmed.Position - start.Position;
            horizontal.y = 0f;
            float distance = horizontal.magnitude;
            // Displacements under 1 mm or over MaxLead give no lead.
            if (distance < 0.001f || distance > MaxLead) return default;

            var direction = horizontal / distance;
            // Speed is the lower of the reported ground speed and the observed average, so a slow
            // interval is not projected faster than it moved.
            float speed = Mathf.Min(confirmed.GroundSpeed, distance / (float)nominal);
            float yawRad = confirmed.Yaw * Mathf.Deg2Rad;
            // Forward means the direction lies within about 18 degrees of the facing vector (sin
            // yaw, cos yaw); sideways or backward motion gets only the hold part. For example, 4
            // m/s with a 0.05 s buffer projects 0.2 m, and the buffer is capped at 0.1 s.
            bool movingForward = direction.x * Mathf.Sin(yawRad) +
                                 direction.z * Mathf.Cos(yawRad) > 0.95f;
            float projection = movingForward ? speed * (float)Math.Min(buffer, MaxProjection) : 0f;

            // The projection fades out as the observed height rises above a
            // quarter of the anchor height.
            projection *= Mathf.Clamp01(2f - observation.y / (0.25f * shape.AnchorHeight));

            // When start is the buffered frame, the whole interval distance is also held as lead.
            // The sum is capped at MaxLead and scaled by confidence.
            float hold = start.Seconds == buffered.Seconds ? distance : 0f;
            return direction * (Mathf.Min(hold + projection, MaxLead) * confidence);
        }
    }
}
