/*
 * Describes where the rotating cord is. RopeShape fixes the span and an orbit radius that leaves
 * the lowest cord surface GroundGap above the ground, and Sample turns a span position plus a
 * RopePose into the cord centreline point. RopePose carries an accumulated phase in radians, a
 * flex and an optional wind-up blend. At maps elapsed course time to phase by integrating a
 * linearly rising RPM, Lift eases the cord in before spinning and ends at the phase At starts
 * from, and ExtraAngle and Project add extra turn on top of At.
 */
using System;
using UnityEngine;

namespace TheLastJump.Rope
{
    public readonly struct RopeShape
    {
        public readonly float HalfSpan, AnchorHeight, CordRadius;
        readonly float _orbitRadius;

        public RopeShape(float span, float height, float cordRadius, float gap) {
            if (span <= 0f || cordRadius <= 0f || gap < 0f || height <= gap + cordRadius)
                throw new ArgumentException("The rotating cord needs clearance above the ground.");
            HalfSpan = span * .5f;
            AnchorHeight = height; CordRadius = cordRadius;
            // The orbit is measured to the cord centre, so at the bottom of a full-reach swing the
            // centre sits at cordRadius + gap and the cord surface gap above the ground; the
            // defaults give 2.8 - 0.16 - 0.09 = 2.55 m.
            _orbitRadius = height - cordRadius - gap;
        }

        public float RadiusAt(float x) => Reach(x) * _orbitRadius;

        /// <summary>
        /// Reach scales the orbit along the span: 1 at the centre and 0 at the anchors through a
        /// polynomial in (x / HalfSpan)², further smoothed toward 0 within the last ramp, at most
        /// 1.2 m, before each end.
        /// </summary>
        float Reach(float x) {
            float normalized = Mathf.Clamp(x / HalfSpan, -1f, 1f), squared = normalized * normalized;
            float profile = (1f - squared) * (1f + .72f * squared * (1f + squared));
            float ramp = Mathf.Min(1.2f, HalfSpan), unsupported = HalfSpan - Mathf.Abs(x);
            // E.g. HalfSpan 20 and x = 19.4: 0.6 left of a 1.2 ramp gives SmoothStep 0.5, the
            // polynomial gives 0.0591 × 2.3148 ≈ 0.137, so Reach ≈ 0.068.
            return unsupported < ramp ? profile * Mathf.SmoothStep(0f, 1f, unsupported / ramp) : profile;
        }

        /// <summary>
        /// Sample the cord's world-space centreline at horizontal position <paramref name="x"/> for a
        /// given <paramref name="pose"/> (used to render the cord and to test the collision against it).
        /// The cord dips with the arc profile toward its ends and sweeps a full circle per revolution
        /// from phase.
        /// </summary>
        /// <param name="x">Horizontal position along the cord's span, in metres (<c>0</c> is its centre).</param>
        /// <param name="pose">Rope orientation at this instant — phase and flex.</param>
        /// <returns>World-space position of the cord centreline at <paramref name="x"/>.</returns>
        public Vector3 Sample(float x, RopePose pose) {
            float radius = Reach(x) * _orbitRadius;
            // Phase is reduced modulo a turn as a double before the float cast, so a large
            // accumulated phase keeps float precision; flex delays the angle in proportion to
            // Reach, so the centre bows most and the anchors not at all.
            float angle = (float)(pose.Phase % RopePose.Turn) - pose.Flex * Reach(x);
            // Angle 0 points the cord straight down (y = AnchorHeight - radius, z = 0); as the
            // angle grows z first turns negative, and at π the cord is overhead.
            var rotor = new Vector2(-Mathf.Cos(angle), -Mathf.Sin(angle));
            if (pose.TakeUp > 0f)
                rotor = Vector2.Lerp(rotor, pose.Windup, pose.TakeUp);
            return new Vector3(x, AnchorHeight + radius * rotor.x, radius * rotor.y);
        }
    }

    public readonly struct RopePose
    {
        public const double Turn = 6.283185307179586;
        public readonly double Phase;
        public readonly float Flex;
        internal readonly float TakeUp;
        internal readonly Vector2 Windup;
        /// <summary>
        /// Rounding phase / Turn to the nearest integer changes the index where the rotor angle is
        /// π, cord overhead, so each index holds exactly one bottom sweep of the unflexed cord.
        /// </summary>
        internal long PassIndex => (long)System.Math.Floor(Phase / Turn + .5);

        /// <summary>
        /// Rope orientation at an instant. <paramref name="phase"/> accumulates radians for continuous
        /// rotation (don't wrap it into 0–2π); <paramref name="flex"/> is how much the cord is bowed on
        /// its swing.
        /// </summary>
        /// <param name="phase">Accumulated cord phase in radians (sets the rotor angle, mod one turn).</param>
        /// <param name="flex">Cord deformation per swing; <c>0</c> is a straight cord at that phase.</param>
        public RopePose(double phase, float flex = 0f) : this(phase, flex, 0f, default) { }
        RopePose(double phase, float flex, float takeUp, Vector2 windup)
        { Phase = phase; Flex = flex; TakeUp = takeUp; Windup = windup; }

        /// <summary>
        /// The wind-up before the cord spins: the cord is eased from its resting wind-up position into
        /// rotation and reaches half a turn at the end, moving then at <paramref name="startRpm"/>.
        /// </summary>
        /// <param name="progress">Linear wind-up progress in <c>[0, 1]</c> (<c>0</c> is motionless, <c>1</c> is fully swung).</param>
        /// <param name="seconds">Duration of the wind-up; sets how the cord accelerates to reach the initial speed at its end.</param>
        /// <param name="startRpm">Initial rotor speed in revolutions per minute.</param>
        public static RopePose Lift(double progress, double seconds, float startRpm) {
            double clamped = System.Math.Clamp(progress, 0, 1);
            // rate is startRpm × 2π / 60 rad/s times the wind-up seconds, divided by π; both speed
            // curves reach 1 at progress 1 with slope rate, so phase π × speed ends at π, where At
            // starts, while turning at exactly startRpm.
            double rate = startRpm * seconds / 30;
            // The cubic c²((3 - rate) + (rate - 2)c) would dip below zero near the start once rate
            // exceeds 3, so a power curve is used there; e.g. 34 rpm over 2 s gives rate ≈ 2.27
            // and the cubic c²(0.73 + 0.27c).
            double speed = rate > 3 ? System.Math.Pow(clamped, rate)
                : clamped * clamped * (3 - rate + (rate - 2) * clamped);
            // clamped × seconds is time into the wind-up, so slack fades the wind-up blend in over
            // the first 0.52 s, and tilt removes it as speed nears 1, leaving TakeUp at 0 and a
            // plain rotor at the end.
            float slack = Mathf.SmoothStep(0f, 1f, (float)(clamped * seconds / 0.52));
            float tilt = Mathf.SmoothStep(0f, 1f, (float)((speed - .865) / .125));
            float swing = Mathf.SmoothStep(0f, 1f, (float)((clamped - .16) / .75));
            var windup = new Vector2(.46f + .45f * swing, Mathf.Lerp(.84f, -.4f, swing));
            return new RopePose(System.Math.PI * speed, 0f, slack * (1f - tilt), windup);
        }

        internal static double ExtraAngle(double start, double seconds, double bonus, float duration,
            RopeSettings rope) {
            // When the ramp is empty nothing of the accelerated spin was spent — no rotor.
            if (seconds == 0d || bonus == 0d) return 0d;
            // Phase At gains between start and start + seconds, times bonus; At's speed never
            // falls, so a boost of equal length adds at least as much angle later in the course.
            return (At(start + seconds, duration, rope).Phase - At(start, duration, rope).Phase) * bonus;
        }

        internal static RopePose Project(double now, double clock, double extra, double left, double bonus,
            float duration, RopeSettings rope) {
            var pose = At(clock, duration, rope);
            // Extra angle is counted from now toward clock but for no more than left seconds, and
            // added with the already accumulated extra to the base phase at clock; flex comes from
            // the base pose alone.
            double gained = ExtraAngle(now, Math.Min(clock - now, left), bonus, duration, rope);
            return new RopePose(pose.Phase + extra + gained, pose.Flex);
        }

        /// <summary>
        /// Rope orientation at an instant of the timed course, with the rotor linearly reaching
        /// <paramref name="settings"/>.<c>EndRpm</c> by <paramref name="duration"/>. Speed rises from
        /// <paramref name="settings"/>.<c>StartRpm</c> over <paramref name="duration"/> and holds the
        /// end speed afterwards; flex grows linearly over the same time.
        /// </summary>
        /// <param name="elapsed">Seconds since the cord began spinning.</param>
        /// <param name="duration">Duration of the speed-up, in seconds.</param>
        /// <param name="settings">Rope tuning supplying the RPM range and maximum flex.</param>
        public static RopePose At(double elapsed, float duration, RopeSettings settings) {
            double ramped = Math.Min(elapsed, duration), t = ramped / duration;
            // rpm is the mean speed over the ramped time, not the speed at that instant: for
            // linearly rising speed the mean is start + (end - start) × t / 2.
            double rpm = settings.StartRpm + (settings.EndRpm - settings.StartRpm) * t * .5;
            // Phase starts at π, cord overhead; e.g. 34 to 68 rpm over 60 s at elapsed 30: t =
            // 0.5, mean 42.5 rpm, 30 × 42.5 / 60 = 21.25 turns added to π, and time past the
            // duration runs at EndRpm.
            double phase = Math.PI + (ramped * rpm + (elapsed - ramped) * settings.EndRpm) * Turn / 60;
            float flex = settings.MaxFlexRadians * (float)t;
            return new RopePose(phase, flex);
        }
    }
}
