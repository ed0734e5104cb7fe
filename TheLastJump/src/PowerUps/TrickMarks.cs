/*
 * Draws the on-ground marks for tricks through a TrickBrush: warning areas that fill as the
 * warning runs out, the apple's lane while it rolls, lingering honey pools and leaf patches, the
 * thunder wave front and an aiming reticle. Warn picks a shape for each trick kind, and most
 * shapes are built from the shared Circle and Lane helpers. Every area drawn matches the radius or
 * lane the hit tests in TrickField use, all taken from the same TrickTuning. Preview marks use the
 * mint palette with no fill, and live warnings use red with a fill that grows to the edge as the
 * warning elapses.
 */
using UnityEngine;

namespace TheLastJump.PowerUps
{
    internal sealed class TrickMarks
    {
        /// <summary>
        /// Fixed palette: red and warm mark live danger, mint and pale mark previews and aiming,
        /// and the dark jam colour is used for the apple shadow and leaf fill.
        /// </summary>
        private static readonly Color Red = new Color(0.96f, 0.012f, 0.019f);
        private static readonly Color Warm = new Color(1f, 0.41f, 0.16f);
        private static readonly Color Mint = new Color(0.04f, 0.9f, 0.66f);
        private static readonly Color Pale = new Color(0.87f, 1f, 0.66f);
        private static readonly Color Jam = new Color(0.48f, 0.002f, 0.024f);
        private readonly TrickBrush _brush;
        private readonly TrickTuning _tuning;

        internal TrickMarks(TrickBrush brush, TrickTuning tuning) { _brush = brush; _tuning = tuning; }

        internal void Warn(in TrickCast cast, bool preview)
        {
            // Progress is the fraction of the warning elapsed, clamped to 0..1; previews always
            // show an empty fill.
            float progress = preview ? 0f : Mathf.Clamp01(cast.Age / TrickRules.Warning(cast.Kind, _tuning));
            Color colour = preview ? Mint : Red;
            Color edge = preview ? Pale : Warm;
            switch (cast.Kind)
            {
                case PowerUpKind.Whirlwind:
                    Circle(cast.Origin, _tuning.SpinRadius, progress, colour, edge);
                    // Eight arrows, one every 45 degrees, point outward just inside the rim to
                    // show the outward launch.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector2 outward = TrickBrush.Unit(i * Mathf.PI / 4f);
                        _brush.Arrow(cast.Origin + outward * (_tuning.SpinRadius - 0.45f), outward, 0.32f, edge);
                    }
                    break;
                case PowerUpKind.Honey:
                    // Thrown tricks land at Origin plus Vector, the same centre the Honey hit test
                    // uses.
                    Circle(cast.Origin + cast.Vector, _tuning.HoneyRadius, progress, colour, edge);
                    break;
                case PowerUpKind.Reverse:
                    Vector2 splat = cast.Origin + cast.Vector;
                    Circle(splat, _tuning.ReverseRadius, progress, colour, edge);
                    // Side runs -1 and then 1, mirroring the bar and arrow so that two arrows
                    // point away from each other, left and right.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector2 tail = splat + side * new Vector2(-0.81f, 0.29f);
                        Vector2 tip = splat + side * new Vector2(0.81f, 0.29f);
                        _brush.Strip(tail, tip, 0.095f, edge);
                        _brush.Arrow(tip, Vector2.right * side, 0.39f, edge);
                    }
                    break;
                case PowerUpKind.Leaves:
                    for (int leaf = 0; leaf < 3; leaf++)
                        Circle(TrickRules.LeafCentre(cast, leaf, _tuning), _tuning.LeafRadius, progress, colour, edge);
                    break;
                case PowerUpKind.Thunder:
                    Circle(cast.Origin, 1.15f, progress, colour, edge);
                    _brush.Ring(cast.Origin, _tuning.ThunderRange, 0.12f, TrickBrush.Alpha(colour, 0.8f));
                    // Sixteen arrows, one every 22.5 degrees, sit 0.25 inside the outer ring that
                    // marks the full reach of the wave.
                    for (int i = 0; i < 16; i++)
                    {
                        Vector2 outward = TrickBrush.Unit(i * Mathf.PI / 8f);
                        _brush.Arrow(cast.Origin + outward * (_tuning.ThunderRange - 0.25f),
                                     outward, 0.41f, edge);
                    }
                    for (int ring = 0; ring < 3; ring++)
                    {
                        // Three inner rings at 1.4, 2.02 and 2.64 creep outward by up to 0.4 as
                        // the warning fills, fading from 0.84 to 0.52 alpha.
                        float radius = 1.4f + 0.62f * ring + 0.4f * progress;
                        _brush.Ring(cast.Origin, radius, 0.055f, TrickBrush.Alpha(colour, 0.84f - 0.16f * ring));
                    }
                    break;
                case PowerUpKind.Apple:
                    Lane(cast, 0f, progress, colour, edge);
                    break;
            }
        }

        private void Circle(Vector2 centre, float radius, float progress, Color colour, Color edge)
        {
            _brush.Band(centre, 0f, radius, TrickBrush.Alpha(colour, 0.19f), TrickBrush.Alpha(colour, 0.4f), 0f, Mathf.PI * 2f);
            // The inner fill grows linearly with progress and is skipped below 0.02 so that no
            // speck is drawn at the start.
            float fill = radius * progress;
            if (fill > 0.02f)
            {
                _brush.Band(centre, 0f, fill, TrickBrush.Alpha(colour, 0.3f), TrickBrush.Alpha(colour, 0.64f), 0f, Mathf.PI * 2f);
                _brush.Ring(centre, fill, 0.055f, TrickBrush.Alpha(edge, 0.86f));
            }
            _brush.Ring(centre, radius, 0.16f, colour);
            _brush.Ring(centre, radius, 0.047f, edge);
            // Sixteen evenly spaced tick marks sit in a thin band just inside the rim.
            for (int i = 0; i < 16; i++)
                _brush.Band(centre, radius - 0.23f, radius - 0.145f, edge, edge,
                            i * (Mathf.PI * 2f / 16f), 0.10602876f);
        }

        internal void Rolling(in TrickCast cast, float distance)
        {
            Lane(cast, distance, 0f, Red, Warm);
            // The apple's current centre is Origin plus Vector times the distance it has rolled; a
            // soft shadow slightly larger than the apple is drawn there.
            Vector2 centre = cast.Origin + cast.Vector * distance;
            _brush.Band(centre, 0f, _tuning.AppleRadius * 1.05f, TrickBrush.Alpha(Jam, 0.48f), TrickBrush.Alpha(Jam, 0.02f), 0f, Mathf.PI * 2f);
        }

        private void Lane(in TrickCast cast, float travelled, float progress, Color colour, Color edge)
        {
            Vector2 start = cast.Origin + cast.Vector * travelled;
            Vector2 end = cast.Origin + cast.Vector * _tuning.AppleRange;
            // The lane is widened by 0.32, the same value as TrickRules.PlayerRadius, so it covers
            // every point where a grounded runner's centre can be struck.
            float half = _tuning.AppleRadius + TrickRules.PlayerRadius;
            Vector2 side = TrickRules.Right(cast.Vector);
            // The wash is stronger for the static warning than for the lane while the apple rolls.
            Color wash = TrickBrush.Alpha(colour, travelled == 0f ? 0.38f : 0.22f);
            _brush.Strip(start, end, half * 2f, wash);
            // The cap angle comes from the lane's right-hand side, and the far cap is turned by pi
            // so both half-disc caps face outward.
            float facing = Mathf.Atan2(side.x, side.y);
            LaneEnd(start, half, facing, wash, colour, edge);
            LaneEnd(end, half, facing + Mathf.PI, wash, colour, edge);
            if (progress > 0f)
            {
                Vector2 reached = Vector2.Lerp(start, end, progress);
                _brush.Strip(start, reached, half * 2f, TrickBrush.Alpha(colour, 0.51f));
                _brush.Strip(reached - side * half, reached + side * half, 0.11f, edge);
            }
            for (int i = -1; i <= 1; i += 2)
            {
                Vector2 offset = side * (i * (half - 0.075f));
                _brush.Strip(start + offset, end + offset, 0.15f, colour);
                _brush.Strip(start + offset, end + offset, 0.048f, edge);
            }
            // Arrows are placed every 2.45 from the far end back toward the apple and stop 0.65
            // short of it; for a range of 10 and no travel, they land at 9.75, 7.3, 4.85 and 2.4.
            for (float reach = _tuning.AppleRange - 0.25f; reach > travelled + 0.65f; reach -= 2.45f)
                _brush.Arrow(cast.Origin + cast.Vector * reach, cast.Vector, 0.54f, TrickBrush.Alpha(edge, 0.88f));
        }

        private void LaneEnd(Vector2 centre, float radius, float angle, Color fill, Color colour, Color edge)
        {
            _brush.Band(centre, 0f, radius, fill, fill, angle, Mathf.PI);
            _brush.Band(centre, radius - 0.15f, radius, colour, colour, angle, Mathf.PI);
            _brush.Band(centre, radius - 0.1f, radius - 0.05f, edge, edge, angle, Mathf.PI);
        }

        /// <summary>
        /// Fade scales every alpha, so passing 0 hides the pool and 1 draws it at full strength.
        /// </summary>
        internal void HoneyPool(Vector2 centre, float fade)
        {
            float radius = _tuning.HoneyRadius;
            Color ember = new Color(1f, 0.49f, 0.034f);
            Color batter = new Color(0.95f, 0.18f, 0.007f);
            _brush.Band(centre, 0f, radius, TrickBrush.Alpha(batter, 0.61f * fade), TrickBrush.Alpha(ember, 0.77f * fade), 0f, Mathf.PI * 2f);
            _brush.Ring(centre, radius, 0.105f, TrickBrush.Alpha(batter, fade));
            _brush.Ring(centre, radius - 0.09f, 0.052f, TrickBrush.Alpha(ember, fade));
            for (int i = 0; i < 8; i++)
            {
                // Bubbles step 2.4 radians around the centre while moving outward from 0.21 to
                // 0.77 of the radius, scattering them instead of lining them up.
                Vector2 bubble = centre + TrickBrush.Unit(i * 2.4f) * (radius * (0.21f + 0.08f * i));
                _brush.Band(bubble, 0.05f, 0.14f, TrickBrush.Alpha(Pale, fade * 0.74f), TrickBrush.Alpha(ember, fade * 0.3f), i * 0.29f, Mathf.PI);
            }
        }

        internal void LeavesAt(Vector2 centre, float fade)
        {
            float radius = _tuning.LeafRadius;
            _brush.Band(centre, 0f, radius, TrickBrush.Alpha(Jam, 0.2f * fade), TrickBrush.Alpha(Warm, 0.33f * fade), 0f, Mathf.PI * 2f);
            _brush.Ring(centre, radius, 0.06f, TrickBrush.Alpha(Warm, 0.86f * fade));
        }

        internal void Wave(Vector2 point, float radius)
        {
            // The front is a band 0.48 wide that ends at the wave radius, clamped at the centre
            // while the radius is still small.
            _brush.Band(point, Mathf.Max(0f, radius - 0.48f), radius, TrickBrush.Alpha(Red, 0.04f), TrickBrush.Alpha(Red, 0.92f), 0f, Mathf.PI * 2f);
            _brush.Ring(point, radius, 0.08f, Warm);
            _brush.Ring(point, radius + 0.14f, 0.095f, Red);
        }

        internal void AimAt(Vector2 centre)
        {
            _brush.Ring(centre, 0.72f, 0.072f, Mint);
            for (int i = 0; i < 4; i++)
            {
                Vector2 outward = TrickBrush.Unit(i * Mathf.PI * 0.5f);
                // Four arrows sit just outside the ring and point inward at the aimed spot.
                _brush.Arrow(centre + outward * 0.73f, -outward, 0.24f, Pale);
            }
        }
    }
}
