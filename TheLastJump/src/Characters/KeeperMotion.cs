/*
 * Computes one keeper's body pose, face and ears for each frame from the round state, the rope
 * swing and the visitor's offset, as plain numbers. Step first calls Observe, which ages four
 * feeling clocks and restarts one when the round changes, a jump or hit is counted, or the visitor
 * comes near. Step then turns those clocks into short Pulse envelopes and mixes them with
 * breathing sines. Lift, Sway, Pull, Flutter and Look are eased with Chase from their previous
 * values, so Step should run once per frame with a positive delta.
 */
using UnityEngine;
using TheLastJump.GameModes;

namespace TheLastJump.Characters
{
    /// <summary>
    /// One meadow-keeper's accumulated motion and expression, kept as plain floats and
    /// vectors so the behaviour around that motion can be checked without a scene.
    /// Everything depends on the round's state, its elapsed time, the visitor's offset,
    /// and a few things it has already done — jump and hit counts, and whether the
    /// visitor is near.
    /// </summary>
    internal sealed class KeeperMotion
    {
        /// <summary>
        /// Marks the second keeper of the pair. It shifts the clock by 1.73 s, uses its own
        /// breathing rate, offsets several feeling starts, and mirrors the greeting sway, head roll
        /// and flutter rule.
        /// </summary>
        private readonly bool _reply;
        /// <summary>
        /// +1 or −1 from the sign of the across offset, with Mathf.Sign giving +1 for zero.
        /// Multiplying the swing by it mirrors the two keepers' lean.
        /// </summary>
        private readonly float _side;

        // What the two are doing, kept between frames; a new round knocks the per-round
        // feelings back.
        private int _jumps;
        private int _hits;
        private RoundState _last;
        /// <summary>
        /// False until the first Observe, so the first frame only records the state and counts
        /// without reacting to them.
        /// </summary>
        private bool _ready;

        // Whether the visitor is near, and how long they have been talking outside a
        // live round.
        private bool _near;
        /// <summary>
        /// Seconds of talking outside a live round. It is zeroed on any frame without talking, so
        /// each new conversation restarts the welcome nod.
        /// </summary>
        private float _conversationAge;

        // How long it has been since each feeling was set off; these starting ages are
        // already past every pulse, so nothing shows until something happens.
        private float _greeting = FadedOut;
        private float _cheer = 2;
        private float _worry = 2;
        private float _finish = FadedOut;

        /// <summary>
        /// Larger than every Pulse end used on these clocks; the latest is relief at 0.62 + 1.91 =
        /// 2.53 s. A clock at this age therefore yields zero.
        /// </summary>
        const float FadedOut = 3;

        // Where each part is after a frame.
        internal float Lift { get; private set; }
        internal float Sway { get; private set; }
        internal float Pull { get; private set; }
        internal float Flutter { get; private set; }
        internal float Smile { get; private set; }
        internal float Brow { get; private set; }
        internal float Concern { get; private set; }
        internal float Blink { get; private set; }
        internal Vector2 Look { get; private set; }
        internal Vector3 HeadAngles { get; private set; }
        internal float LeftEar { get; private set; }
        internal float RightEar { get; private set; }

        // The eased attention and the welcome head-nod, both held at zero during a live round.
        private float _attention;
        private float _welcomeNod;
        /// <summary>
        /// The LookAt target as (pitch, yaw), smoothed at its own rate. It drives HeadAngles, while
        /// Look uses the raw target.
        /// </summary>
        private Vector2 _gaze;

        internal KeeperMotion(bool reply, float localAcross)
        {
            _reply = reply;
            _side = Mathf.Sign(localAcross);
        }

        /// <summary>
        /// Advances the pose by one frame. Watching a round in a mirror just repeats
        /// what the camera asks, so nothing here depends on whose round it is.
        /// </summary>
        internal void Step(float delta, float time, RoundState state, float countAge,
            Vector2 swing, Vector3 visitor, int jumps, int hits, bool talking = false,
            bool reducedEffects = false)
        {
            // A paused or zero-length frame leaves the pose and all clocks as they were.
            if (delta <= 0) return;

            // They watch from the same low angle they keep during the count, so its
            // shortest phrase rests here rather than waving, flicking the ears, or
            // turning head and gaze at once.
            var counting = state == RoundState.Countdown;
            var live = counting || state == RoundState.Running;
            // Observe runs first, so a feeling set off this frame already shows in this frame's
            // pulses.
            Observe(delta, state, visitor, jumps, hits);

            // Two lives and a clock that never stops, so the other branch is neither
            // repeated nor synchronised and a held stance still moves a little.
            var clock = time + (_reply ? 1.73f : 0);
            var breath = Mathf.Sin(clock * (_reply ? 1.67f : 1.51f));
            var afterthought = Mathf.Sin(clock * 0.93f) + 0.28f * Mathf.Sin(clock * 1.88f);

            // Face and ear phrases only run in their own windows.
            var cover = countAge - (_reply ? 0.59f : 0.16f);
            // During the count the nod peaks 0.18 s after its cover time and is gone by 0.52 s. A
            // smaller pulse 0.38 s later pulls it back a little.
            var nod = counting ? Pulse(cover, 0.18f, 0.52f) - 0.2f * Pulse(cover - 0.38f, 0.14f, 0.41f) : 0f;
            var greet = Pulse(_greeting, 0.31f, 1.46f);
            var cheer = Pulse(_cheer, 0.16f, 0.68f);
            var worry = Pulse(_worry, 0.15f, 0.86f);
            var finish = Pulse(_finish, 0.54f, 1.18f);
            // Relief starts 0.62 s after the finishing pose and lasts longer, so the slump of
            // finish is followed by a lift.
            var relief = Pulse(_finish - 0.62f, 0.59f, 1.91f);

            // Attention follows talking outside a live round; the nod follows how long
            // the conversation has been going.
            _conversationAge = talking && !live ? _conversationAge + delta : 0f;
            // Outside a live round, attention eases toward 1 while talking and back to 0
            // afterwards. A live round zeroes it at once.
            _attention = live ? 0f : Chase(_attention, talking ? 1f : 0f, 9f, delta);

            // The nod envelope peaks 0.2 s into a conversation and is gone by 0.62 s, so each
            // conversation gets one nod.
            _welcomeNod = live || reducedEffects ? 0f
                : Chase(_welcomeNod, Pulse(_conversationAge, 0.2f, 0.62f), 20f, delta);

            // Which way the line pulls them comes first, so it can lean into that side.
            var across = _side * swing.x;
            var heave = _side * swing.y;
            // In a live round the pose follows the rope swing; otherwise it idles on the breathing
            // and afterthought sines.
            var rise = live
                ? 0.73f * swing.y - 0.17f * swing.x
                : -0.16f + 0.13f * breath;
            var sway = live
                ? 0.7f * across + 0.19f * heave
                : 0.27f * afterthought;
            var pull = live
                ? 0.17f - 0.39f * swing.y + 0.21f * swing.x
                : -0.12f + 0.14f * breath;
            // Feelings are added on top of either base. Chase clamps the target to −1..1, so
            // strong combinations saturate.
            rise += 0.17f * cheer - 0.15f * worry - 0.14f * nod - 0.64f * finish + 0.3f * relief;
            sway += (_reply ? -0.23f : 0.23f) * greet;
            pull += 0.22f * nod + 0.24f * finish + 0.16f * cheer;
            Lift = Chase(Lift, rise, 16f, delta);
            Sway = Chase(Sway, sway, 13f, delta);
            Pull = Chase(Pull, pull, 20f, delta);

            // Exact shape is what sells the hop; rate is how fast they answer it.
            var answer = Mathf.Clamp((Sway - sway) * 2.2f + (Lift - rise) * 0.68f, -1, 1);
            var twitch = 0.12f * Mathf.Sin(clock * 2.83f) + 0.06f * afterthought;
            // The second keeper reacts to the size of the lag in either direction; the first
            // reacts to its signed direction.
            var reach = _reply ? 0.27f + 0.52f * Mathf.Abs(answer) + 0.16f * across : 0.16f + 0.71f * answer;
            Flutter = Chase(Flutter, reach + twitch, 10f, delta);

            // Concern caps Smile and scales Brow down, so a strong worry overrides any cheer in
            // the face.
            Concern = Mathf.Clamp01(0.94f * worry + 0.14f * finish);
            Smile = Mathf.Min(1 - Concern, Mathf.Clamp01(0.12f + 0.11f * breath
                + Mathf.Max(0.66f * greet, 0.76f * _attention) + 0.86f * cheer
                + 0.84f * relief + 0.2f * nod));
            Brow = Mathf.Clamp01(0.15f + 0.1f * afterthought + 0.65f * greet
                + 0.71f * cheer + 0.48f * relief - 0.4f * nod + 0.28f * _attention)
                * (1 - Concern);

            // The visitor is ignored during the count; the running round adds its own pull.
            var target = counting ? Vector2.zero : LookAt(visitor, clock, _attention);
            // Only a running round leans the eyes with the swing. In Countdown both these terms
            // and the target are zero.
            var shared = state == RoundState.Running ? across : 0;
            var heaving = state == RoundState.Running ? -swing.y : 0;
            // Look.x takes the yaw from target.y, and Look.y takes the pitch from target.x,
            // because LookAt returns (pitch, yaw).
            Look = new Vector2(
                Chase(Look.x, 0.046f * target.y + 0.32f * shared, 16f, delta),
                Chase(Look.y, 0.102f * target.x + 0.39f * heaving + 0.18f * worry, 16f, delta));

            // The head follows the gaze with its own lag.
            _gaze = Vector2.Lerp(_gaze, target, 1 - Mathf.Exp(-(counting ? 13f : 4.2f) * delta));
            var head = _gaze.x + 10f * nod + 3.5f * _welcomeNod + 9.5f * finish
                + 3.2f * worry - 4.4f * cheer - 3.3f * relief - 3.4f * Lift - 0.55f * breath;
            var cock = (_reply ? -1f : 1f) * (1.3f * breath + 6.2f * greet + 5.3f * worry
                + 2.7f * cheer);
            // Only pitch is clamped, to −10..12; yaw and roll are left unclamped.
            HeadAngles = new Vector3(
                Mathf.Clamp(head, -10, 12),
                _gaze.y + 3.8f * Sway,
                cock - 3.7f * Sway);

            // The ears spread with good feelings, fold with worry, and lag behind the lift.
            var carry = 8f * cheer + 5f * greet - 9f * worry + 6f * relief + 2f * breath;
            var recoil = (Lift - rise) * 8f - 4.5f * nod;
            // The ears mirror each other. The right ear's flick runs 2.9 s behind the left, so
            // they don't flick together.
            LeftEar = -carry + recoil - Flick(clock) - 3.3f * Sway;
            RightEar = carry - recoil + Flick(clock + 2.9f) - 3.3f * Sway;

            // A regular idle blink, plus blinks at the count, a worry and the finish.
            var aloneAge = Mathf.Repeat(clock + 0.28f * Mathf.Sin(0.9f * clock), 4.13f) - 2.6f;
            var watching = counting ? Close(cover - 0.08f) : Close(_worry - 0.07f);
            var close = Mathf.Max(Close(aloneAge), Mathf.Max(Close(_finish - 0.37f), watching));
            // At rest the lid sits at 0.12 × Smile, so smiling narrows the eyes; close = 1 shuts
            // them fully.
            Blink = Mathf.Lerp(0.12f * Smile, 1, close);
        }

        // Keeps every clock running and works out how the round being shown is moving,
        // so how new it feels doesn't depend on the code having seen it from its start.
        void Observe(float delta, RoundState state, Vector3 visitor, int jumps, int hits)
        {
            // All four clocks age every frame, whether or not anything is showing.
            _greeting += delta;
            _cheer += delta;
            _worry += delta;
            _finish += delta;

            // The first call skips this, so starting mid-round doesn't count as a change.
            if (_ready && state != _last)
            {
                // A new round state knocks every feeling back.
                _cheer = _worry = _greeting = _finish = FadedOut;

                // A round that runs to its finish sets off the finishing pose.
                if (_last == RoundState.Running && state == RoundState.Finished)
                {
                    // A negative start age delays the pose, so the second keeper begins 0.17 s
                    // later.
                    _finish = _reply ? -0.17f : 0;
                }
            }
            // Counts are compared only on consecutive Running frames. A hit takes priority over a
            // jump in the same frame, and a count that rises by two or more is ignored.
            if (_ready && state == RoundState.Running && _last == state)
            {
                // A new hit worries them; otherwise a new jump cheers them.
                if (hits == _hits + 1) _worry = _reply ? 0 : -0.1f;
                else if (jumps == _jumps + 1) _cheer = _reply ? -0.11f : 0;
            }

            // Notices they've arrived once, and only counts them as there while they
            // really are: close by and in front of them, not behind them in the wood.
            if (_near && visitor.sqrMagnitude > 9 * 9) _near = false;
            // Hysteresis: the visitor becomes near within 6.5 units while in front (z > 0) and
            // stops being near only beyond 9. Small moves at the edge therefore don't retrigger
            // the greeting.
            if (!_near && visitor.z > 0 && visitor.sqrMagnitude < 6.5f * 6.5f)
            {
                _near = true;
                // Only greeted before a round has got going.
                if (state == default(RoundState) || state == RoundState.Gathering) _greeting = 0;
            }

            // Recorded last, so the next call compares against this frame.
            _ready = true;
            _last = state;
            _jumps = jumps;
            _hits = hits;
        }

        // Whoever they're with, weighted to favour the head and eyes over the whole
        // body. Pitch and yaw come separately so the head can nod and turn at once.
        static Vector2 LookAt(Vector3 offset, float time, float attention)
        {
            // The wander takes over only once there's nobody there; against somebody
            // it's the piece that would spin the head away from the person listening.
            var interest = Mathf.SmoothStep(0, 1, (offset.z + 1 + attention * Mathf.Abs(offset.x)) / 3.5f);
            var drift = (1 - attention) * 1.1f * Mathf.Sin(0.84f * time);
            // A visitor above gives a negative pitch, matching Unity's convention that a negative
            // X rotation tilts up.
            var pitch = Mathf.Atan2(-offset.y, new Vector2(offset.x, offset.z).magnitude) * Mathf.Rad2Deg;
            var yaw = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            // Returned as (pitch, yaw). Pitch is clamped to −5..8.5 and yaw to ±19 degrees, both
            // scaled by interest; yaw also gets the drift.
            return new Vector2(
                Mathf.Clamp(pitch, -5, 8.5f) * interest,
                Mathf.Clamp(yaw, -19, 19) * interest + drift);
        }

        static float Chase(float current, float target, float rate, float delta)
        {
            // Moves current toward the target, clamped to −1..1, by an exponential factor, so
            // easing doesn't depend on frame rate. Rate 16 at 1/60 s closes about 23% of the gap.
            return Mathf.Lerp(current, Mathf.Clamp(target, -1, 1), 1 - Mathf.Exp(-rate * delta));
        }

        // An ear flick that repeats every 6.7 seconds.
        static float Flick(float time)
        {
            // Shifted so the flick comes 1.6 s into each period. The later subtracted pulse gives
            // a small kick back.
            var age = Mathf.Repeat(time, 6.7f) - 1.6f;
            return 10f * Pulse(age, 0.09f, 0.26f) - 3f * Pulse(age - 0.2f, 0.11f, 0.36f);
        }

        static float Close(float age)
        {
            // Eyelid closure for an age in seconds. It rises to 1 by 0.069 s, holds until 0.11 s
            // and opens again by 0.212 s; SmoothStep clamps, so ages outside 0..0.212 give 0.
            return Mathf.SmoothStep(0, 1, Mathf.Min(age / 0.069f, (0.212f - age) / (0.3f * 0.34f)));
        }

        static float Pulse(float age, float peak, float end)
        {
            // Rises from 0 at age 0 to 1 at peak, then falls to 0 at end; SmoothStep clamps, so
            // negative or late ages give 0. For example, Pulse(0.1, 0.2, 0.6) is 0.5.
            return Mathf.SmoothStep(0, 1, age < peak
                ? age / peak
                : (end - age) / (end - peak));
        }
    }
}
