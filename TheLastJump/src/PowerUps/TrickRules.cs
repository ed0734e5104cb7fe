/*
 * Holds the shared rules for tricks: which kinds a round allows, which need aiming or a target,
 * how long each warns and stays active, where thrown leaves land, and how a candidate target is
 * scored. The timing functions feed TrickField's phase logic and TrickMarks' warning fill, so both
 * use the same numbers. Helpers map between the 3D world and the 2D ground plane, where y stands
 * for world z.
 */
using System;
using TheLastJump.GameModes;
using UnityEngine;

namespace TheLastJump.PowerUps
{
    internal readonly struct TrickAim
    {
        internal readonly Vector2 Vector;
        internal readonly int Target;
        /// <summary>
        /// A target of -1 means the aim names no runner and only carries a direction or throw
        /// offset.
        /// </summary>
        internal TrickAim(Vector2 vector, int target = -1) { Vector = vector; Target = target; }
    }

    internal static class TrickRules
    {
        internal const float SpinTail = 0.62f;
        internal const float SwapTail = 0.32f;
        internal const float PlayerRadius = 0.32f;

        internal static bool Allowed(PowerUpKind kind, TrickSet choices)
        {
            // Kinds before Whirlwind in enum order are always allowed; each trick kind up to Leaves
            // needs its own bit in choices, at kind minus Whirlwind, so Whirlwind uses bit 0.
            if (kind > PowerUpKind.Leaves) return false;
            if (kind < PowerUpKind.Whirlwind) return true;
            return (choices & (TrickSet)(1 << kind - PowerUpKind.Whirlwind)) != 0;
        }

        internal static bool Single(PowerUpKind kind) { return kind == PowerUpKind.Swap || kind == PowerUpKind.Gust; }
        internal static bool Throw(PowerUpKind kind)
        {
            // Thrown kinds land at Origin plus Vector, where both drawing and hit tests centre
            // them.
            return kind == PowerUpKind.Honey || kind == PowerUpKind.Leaves || kind == PowerUpKind.Reverse;
        }
        internal static bool NeedsAim(PowerUpKind kind) { return Throw(kind) || Single(kind) || kind == PowerUpKind.Apple; }

        internal static float Warning(PowerUpKind kind, TrickTuning t)
        {
            switch (kind)
            {
                case PowerUpKind.Whirlwind: return t.SpinWarning;
                case PowerUpKind.Apple: return t.AppleWarning;
                case PowerUpKind.Honey: return t.HoneyWarning;
                case PowerUpKind.Swap: return t.SwapWarning;
                case PowerUpKind.Gust: return t.GustWarning;
                case PowerUpKind.Reverse: return t.ReverseWarning;
                case PowerUpKind.Thunder: return t.ThunderWarning;
                case PowerUpKind.Leaves: return t.LeafWarning;
                // Unknown kinds get zero warning and zero duration, so they are active at once and
                // end on their first tick.
                default: return 0f;
            }
        }

        internal static float Duration(PowerUpKind kind, TrickTuning t)
        {
            switch (kind)
            {
                case PowerUpKind.Whirlwind: return SpinTail;
                // A travelling trick lasts as long as it takes to cover its range; a range of 12
                // at speed 8 lasts 1.5 seconds.
                case PowerUpKind.Apple: return t.AppleRange / t.AppleSpeed;
                case PowerUpKind.Honey: return t.HoneyLife;
                case PowerUpKind.Swap: return SwapTail;
                case PowerUpKind.Gust: return t.GustSeconds;
                case PowerUpKind.Reverse: return 0.38f;
                case PowerUpKind.Thunder: return t.ThunderRange / t.ThunderSpeed;
                case PowerUpKind.Leaves: return t.LeafLife;
                default: return 0f;
            }
        }
        internal static Vector2 Flat(Vector3 p) { return new Vector2(p.x, p.z); }
        internal static Vector3 World(Vector2 p, float y = 0f) { return new Vector3(p.x, y, p.y); }

        /// <summary>
        /// Turns a direction a quarter turn clockwise, so (0, 1) becomes (1, 0).
        /// </summary>
        internal static Vector2 Right(Vector2 forward) { return new Vector2(forward.y, -forward.x); }

        internal static Vector2 LeafCentre(in TrickCast cast, int index, TrickTuning t)
        {
            Vector2 forward = cast.Vector.sqrMagnitude < 0.0001f ? Vector2.up : cast.Vector.normalized;
            Vector2 point = cast.Origin + cast.Vector;
            Vector2 side = Right(forward);
            if (index == 0) return point;
            // Leaf 0 sits on the landing point; leaves 1 and 2 sit 1.6 leaf radii to the left and
            // right and 0.65 radii forward, and a near-zero aim falls back to straight up.
            float lateral = index == 1 ? -1.6f : 1.6f;
            return point + (side * lateral + forward * 0.65f) * t.LeafRadius;
        }

        internal static float TargetCost(Vector2 offset, Vector2 forward, TrickTuning tuning)
        {
            float distance = offset.magnitude;
            if (distance > tuning.TargetRange) return float.PositiveInfinity;
            // Very close runners get a fixed small cost whatever their angle.
            if (distance < 0.25f) return 0.28f;
            float cosine = Vector2.Dot(forward, offset) / distance;
            if (cosine < Mathf.Cos(tuning.AimHalfAngle * Mathf.Deg2Rad)) return float.PositiveInfinity;
            // The cost grows as the target moves off the forward line, and distance adds at most
            // 0.04, enough to break near ties; a runner straight ahead at half range scores 0.02.
            // The forward vector must be unit length for the cosine to be right.
            return (1f - cosine) + 0.04f * distance / tuning.TargetRange;
        }
    }
}
