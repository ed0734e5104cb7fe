/*
 * Decides, for one local jumper, whether the rotating cord touched the body or passed beneath the
 * feet during a frame. The body is a vertical capsule whose spine runs from the feet plus its
 * radius up to its height minus its radius. Contact means the cord centreline comes within body
 * radius plus cord radius minus tolerance of that spine. InReach is a cheap test for skipping
 * frames. Evaluate sweeps the foot and the rope pose together between two frames and stores each
 * verdict's pass index in LastPass, so one pass of the cord yields at most one Hit or Cleared.
 * Touches and IntersectsSpine hold the capsule-to-cord distance tests that Evaluate calls.
 */
using UnityEngine;

namespace TheLastJump.Rope
{
    /// <summary>Read-only physical truth for the local player: could this cord have touched this foot?</summary>
    public sealed class RopePass
    {
        readonly RopeShape _shape;
        /// <summary>
        /// _contactRadiusSquared caches the square of _contactRadius so the distance tests compare
        /// squared lengths without square roots; _standingTop is the spine top shifted by the
        /// internal standing offset and is read only by InReach.
        /// </summary>
        readonly float _standingTop, _bottom, _top, _contactRadius, _contactRadiusSquared;

        /// <summary>
        /// Initialise a pass evaluator from the canonical rope shape and the player's body dimensions.
        /// The body is a capsule whose spine runs from <paramref name="playerRadius"/> to
        /// <paramref name="playerHeight"/> minus <paramref name="playerRadius"/> above the feet; the extra
        /// <paramref name="tolerance"/> is how far the body may intrude on the cord's collision radius
        /// (the "fairness" slack).
        /// </summary>
        /// <param name="shape">The canonical rope shape (span, height, cord radius, ground gap).</param>
        /// <param name="tolerance">Extra body intrusion allowed on the collision radius, in metres.</param>
        /// <param name="playerHeight">Standing body height, in metres.</param>
        /// <param name="playerRadius">Body collision radius, in metres.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown when <paramref name="tolerance"/> is negative or not less than the cord radius, or when <paramref name="playerRadius"/> is not positive or <paramref name="playerHeight"/> is less than twice the radius.</exception>
        public RopePass(RopeShape shape, float tolerance, float playerHeight, float playerRadius)
            : this(shape, tolerance, playerHeight, playerRadius, 0f) { }
        internal RopePass(RopeShape shape, float tolerance, float playerHeight, float playerRadius, float standingOffset)
        {
            // Tolerance must stay below the cord radius, so the contact radius is always larger
            // than the player radius; with cord 0.16, tolerance 0.065 and a 0.3 m body radius it
            // is 0.3 + 0.16 - 0.065 = 0.395 m.
            if (tolerance < 0f || tolerance >= shape.CordRadius) throw new System.ArgumentOutOfRangeException(nameof(tolerance));
            if (playerRadius <= 0f || playerHeight < 2f * playerRadius) throw new System.ArgumentOutOfRangeException(nameof(playerRadius));
            _shape = shape; _bottom = playerRadius; _top = playerHeight - playerRadius;
            _standingTop = _top + standingOffset;
            _contactRadius = playerRadius + shape.CordRadius - tolerance;
            _contactRadiusSquared = _contactRadius * _contactRadius;
        }

        /// <summary>
        /// Starts at long.MinValue so the first pass the player meets is not treated as already
        /// reported.
        /// </summary>
        internal long LastPass { get; private set; } = long.MinValue;

        /// <summary>
        /// Whether the cord is near enough horizontally that the check is worth running this frame.
        /// </summary>
        /// <param name="feet">World-space feet position of the player.</param>
        public bool InReach(Vector3 feet)
        {
            // Works in the plane across the span: radial is the distance from the rotation axis to
            // the top of the standing spine, built from feet.z alone as if the feet were on the
            // ground, since feet.y is not read.
            float x = Mathf.Abs(feet.x);
            if (x > _shape.HalfSpan)
                return false;
            float dy = Mathf.Max(0f, _shape.AnchorHeight - _standingTop);
            float radial = Mathf.Sqrt(dy * dy + feet.z * feet.z);
            if (radial <= _shape.RadiusAt(x) + _contactRadius)
                return true;
            // When the cord right at x cannot reach, cord points up to one contact radius closer
            // to the span centre are checked, first as a whole, then at sixteen steps.
            float start = Mathf.Min(x, _contactRadius);
            if (radial > _shape.RadiusAt(x - start) + _contactRadius)
                return false;
            for (int i = 1; i <= 16; i++)
            {
                float step = start * i / 16f;
                float gap = Mathf.Max(0f, radial - _shape.RadiusAt(x - step));
                // Each step counts its horizontal offset along x together with the gap between
                // radial and that point's orbit radius, as a point-to-circle distance within the
                // contact radius.
                if (step * step + gap * gap <= _contactRadiusSquared)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Evaluate the segment a foot travelled from <paramref name="from"/> to <paramref name="to"/>
        /// with the rope evolving from <paramref name="before"/> to <paramref name="after"/>, and
        /// record the pass so the same cord pass can never be reported twice. Samples the moving cord
        /// at fine intervals, so a flex or phase advance within the frame can't hide a touch.
        /// </summary>
        /// <param name="from">World-space feet position at the start of the segment.</param>
        /// <param name="to">World-space feet position at the end of the segment.</param>
        /// <param name="before">Rope pose when the foot was at <paramref name="from"/>.</param>
        /// <param name="after">Rope pose when the foot reached <paramref name="to"/>.</param>
        /// <returns><see cref="PassResult.Cleared"/> if the cord passed under the foot, <see cref="PassResult.Hit"/> if it touched the body, otherwise <see cref="PassResult.None"/>.</returns>
        public PassResult Evaluate(Vector3 from, Vector3 to, RopePose before, RopePose after)
        {
            // Skip when both ends of the foot segment lie on the same side beyond the span in x,
            // or beyond the widest orbit in z, each widened by the contact radius, because no cord
            // point can be in contact there.
            if (Beyond(from.x, to.x, _shape.HalfSpan + _contactRadius) ||
                Beyond(from.z, to.z, _shape.RadiusAt(0f) + _contactRadius))
                return PassResult.None;

            double phaseDelta = after.Phase - before.Phase;
            float worstRadius = _shape.RadiusAt(0f);
            // length bounds how far foot and cord move relative to each other over the segment:
            // foot travel plus the widest orbit radius times the change in phase and in flex, both
            // in radians.
            float length = Vector3.Distance(from, to)
                + worstRadius * ((float)System.Math.Abs(phaseDelta) + Mathf.Abs(after.Flex - before.Flex));
            // Each step moves at most 4% of the contact radius; e.g. a 0.395 m contact radius
            // gives 0.0158 m steps, and a 0.1 m foot move plus 0.05 rad of phase on a 2.55 m orbit
            // gives 0.2275 m, so 15 steps.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / (_contactRadius * 0.04f)));
            // The offset is the foot's z distance from the cord centre; a sign change between two
            // samples means the cord swept past the foot.
            float previous = from.z - _shape.Sample(from.x, before).z;
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                var point = Vector3.Lerp(from, to, t);
                var pose = new RopePose(before.Phase + phaseDelta * t, Mathf.Lerp(before.Flex, after.Flex, t));
                var centre = _shape.Sample(point.x, pose);
                float offset = point.z - centre.z;
                // Pass indices change half a turn away from the bottom of the swing, so one bottom
                // sweep stays within a single index; samples of a recorded pass are skipped but
                // still update previous.
                long pass = pose.PassIndex;
                if (pass != LastPass)
                {
                    if (Touches(point, pose, centre)) return Record(pass, PassResult.Hit);
                    // previous != offset keeps the interpolation from dividing by zero when both
                    // offsets are zero; u is the linearly estimated fraction of the segment where
                    // the offset crossed zero.
                    if (i > 0 && previous != offset && previous * offset <= 0f)
                    {
                        float u = (i - 1 + previous / (previous - offset)) / steps;
                        var crossing = Vector3.Lerp(from, to, u);
                        var crossingPose = new RopePose(before.Phase + phaseDelta * u, Mathf.Lerp(before.Flex, after.Flex, u));
                        var crossingCentre = _shape.Sample(crossing.x, crossingPose);
                        // Only a crossing within the span with the cord centre below the anchor
                        // counts, so the cord passing overhead on the upper half of its turn gives
                        // no verdict.
                        if (Mathf.Abs(crossing.x) <= _shape.HalfSpan && crossingCentre.y < _shape.AnchorHeight)
                        {
                            if (Touches(crossing, crossingPose, crossingCentre))
                                return Record(pass, PassResult.Hit);
                            // Cleared needs the bottom of the spine, feet plus body radius, to be
                            // at least the contact radius above the cord centre; a crossing that
                            // is neither records nothing, so later samples of the same pass can
                            // still decide it.
                            if (crossing.y + _bottom >= crossingCentre.y + _contactRadius)
                                return Record(pass, PassResult.Cleared);
                        }
                    }
                }
                previous = offset;
            }
            return PassResult.None;
        }

        /// <summary>
        /// True only when both values lie past the limit on the same side.
        /// </summary>
        static bool Beyond(float a, float b, float limit) => (a > limit && b > limit) || (a < -limit && b < -limit);
        PassResult Record(long pass, PassResult result) { LastPass = pass; return result; }

        bool Touches(Vector3 feet, RopePose pose, Vector3 centre)
        {
            // The cord ends at ±HalfSpan, so a foot beyond either end is tested against that end
            // point of the cord.
            float x = Mathf.Clamp(feet.x, -_shape.HalfSpan, _shape.HalfSpan);
            if (x != feet.x)
                centre = _shape.Sample(x, pose);
            var delta = centre - feet;
            // y is the vertical distance from the cord centre to the nearest point of the spine
            // segment, zero when the centre lies between _bottom and _top above the feet.
            float y = delta.y - Mathf.Clamp(delta.y, _bottom, _top);
            if (delta.x * delta.x + y * y + delta.z * delta.z <= _contactRadiusSquared)
                return true;

            // The sample under the foot can miss a curved cord that comes closer slightly to
            // either side, so chords to cord points one contact radius left and right, clipped to
            // the span, are tested as well.
            float left = Mathf.Max(feet.x - _contactRadius, -_shape.HalfSpan);
            float right = Mathf.Min(feet.x + _contactRadius, _shape.HalfSpan);
            return (left < x && IntersectsSpine(feet, pose, delta, _shape.Sample(left, pose) - feet))
                || (right > x && IntersectsSpine(feet, pose, delta, _shape.Sample(right, pose) - feet));
        }

        bool IntersectsSpine(Vector3 feet, RopePose pose, Vector3 a, Vector3 b)
        {
            // a and b are cord points relative to the feet, so the spine is the vertical line x =
            // z = 0 between _bottom and _top.
            var edge = b - a;
            float denominator = edge.x * edge.x + edge.z * edge.z;
            if (denominator < 1e-12f) return false;
            // t first picks the chord point nearest the spine line in the horizontal plane; if
            // that height falls outside the spine, t is recomputed as the chord point nearest the
            // spine end in 3D.
            float t = Mathf.Clamp01(-(a.x * edge.x + a.z * edge.z) / denominator);
            float height = a.y + t * edge.y;
            if (height < _bottom || height > _top)
                t = Mathf.Clamp01(((height < _bottom ? _bottom : _top) * edge.y - Vector3.Dot(a, edge)) / edge.sqrMagnitude);
            // t of zero is the point a, which Touches has already tested.
            if (t <= 0f) return false;
            // The chord point only chooses an x; the real cord is resampled there before the
            // capsule distance test.
            var point = _shape.Sample(feet.x + a.x + edge.x * t, pose) - feet;
            point.y -= Mathf.Clamp(point.y, _bottom, _top);
            return point.sqrMagnitude <= _contactRadiusSquared;
        }
    }
}
