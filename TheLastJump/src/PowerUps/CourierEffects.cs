/*
 * Draws per-player power-up effects each frame from a status handed in: a shield bubble, a turbo
 * medal with circling sparks, a double-points medal with orbiting stars, and a short-lived emblem
 * when a power-up is cast. Show draws one slot's state and stores that slot's feet and how many
 * medals it drew. Cast reads that stored entry to place its emblem above any medals, so it uses
 * the position from the latest Show for the owner. Geometry goes through TrickBrush quads and
 * TrickScenery stars and emblems, and the reduced flag freezes animation and thins out
 * decorations.
 */
using UnityEngine;

namespace TheLastJump.PowerUps
{
    /// <summary>
    /// Every frame the courier carries is drawn from one source of truth: the per-frame
    /// status and pose handed over. A cast lifts an emblem above the courier's trail for
    /// a moment. Nothing detects an effect's end, so nothing can forget to end one.
    /// </summary>
    internal sealed class CourierEffects
    {
        const float Tau = 2f * Mathf.PI;
        static readonly Color HoneyGold = new Color(1f, .61f, .045f), Flame = new Color(1f, .19f, .028f),
            Mint = new Color(.16f, 1f, .83f);
        readonly TrickBrush _brush;
        readonly TrickScenery _props;
        readonly Transform _camera;
        readonly bool _reduced;
        /// <summary>
        /// One entry per slot; Show, Forget and Cast index it directly by slot or owner, so those
        /// must be below 12.
        /// </summary>
        readonly Trail[] _trails = new Trail[12];

        struct Trail
        {
            internal Vector3 Feet;
            internal int Medals;
        }

        internal CourierEffects(TrickBrush brush, TrickScenery props, Transform camera, bool reduced)
        {
            _brush = brush; _props = props; _camera = camera; _reduced = reduced;
        }

        /// <summary>
        /// Drops the stored trail of every slot.
        /// </summary>
        internal void Clear() => System.Array.Clear(_trails, 0, _trails.Length);

        /// <summary>
        /// Drops the stored trail of one slot.
        /// </summary>
        internal void Forget(int slot) => _trails[slot] = default;

        internal void Show(int slot, in UnityEngine.Pose pose, in PowerStatus status, float clock)
        {
            // trail is a reference into the array, so the writes below persist for Cast.
            ref var trail = ref _trails[slot];
            var feet = pose.position;
            // Each slot's animation is offset by 0.91 so neighbours do not move in step; reduced
            // mode pins the phase to 0, freezing bobbing, orbits, sparks and wobble.
            float phase = _reduced ? 0f : clock + slot * .91f;
            // Medals is rebuilt from zero on every Show, so Cast raises its emblem only while a
            // medal is actually shown.
            trail.Medals = 0;

            if (status.Shield) Bubble(feet + Vector3.up * .94f, phase);

            trail.Feet = feet;
            // With turbo and double points both active the two medals shift 0.43 m left and right
            // along the camera's right axis; a single medal stays centred.
            bool paired = status.BoostingRope && status.DoubleLeft > 0f;
            if (status.BoostingRope)
            {
                Medal(PowerUpKind.Turbo, feet, paired ? -.43f : 0f, Flame, phase);
                Sparks(feet, phase);
                trail.Medals++;
            }
            if (status.DoubleLeft > 0f)
            {
                Medal(PowerUpKind.DoublePoints, feet, paired ? .43f : 0f, HoneyGold, phase);
                // Stars are spaced π/3 apart, so six close the circle and reduced mode's two sit
                // 60° apart; they alternate gold and white.
                int stars = _reduced ? 2 : 6;
                for (int i = 0; i < stars; i++)
                {
                    float orbit = i * Mathf.PI / 3f + phase * 2.7f;
                    var point = feet + new Vector3(.65f * Mathf.Cos(orbit),
                        .86f + .27f * Mathf.Sin(orbit + phase), .65f * Mathf.Sin(orbit));
                    float size = .074f + .055f * Mathf.Abs(Mathf.Cos(2f * orbit));
                    _props.Star(point, size, i % 2 == 0 ? HoneyGold : Color.white);
                }
                trail.Medals++;
            }
        }

        internal void Cast(in TrickCast cast)
        {
            const float Duration = 1.12f;
            // Casts 1.12 s old or more draw nothing, so passing in an expired cast needs no
            // cleanup.
            if (cast.Age >= Duration) return;
            ref var trail = ref _trails[cast.Owner];
            float progress = cast.Age / Duration;
            // Alpha fades in over the first ninth of the lifetime and out over the last fifth; at
            // progress 0.5, min(4.5, 2.5) clamps to full strength.
            float alpha = _reduced ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Min(progress * 9f, (1f - progress) * 5f));
            // Medals sit near 2.38 m, so the emblem starts 3 m above the feet when a medal was
            // drawn and 2.33 m otherwise, drifting up 0.18 m over its life unless reduced.
            float rise = (trail.Medals > 0 ? 3f : 2.33f) + (_reduced ? 0f : .18f * progress);
            var point = trail.Feet + Vector3.up * rise;
            _props.Emblem(cast.Kind, point, 1.24f * alpha);
            if (_reduced) return;
            for (int i = 0; i < 7; i++)
            {
                float angle = i * Tau / 7f + progress * 1.3f;
                // Seven stars ring the emblem in the camera plane and spread from 0.45 to 0.81 m
                // as the cast ages.
                var dir = _camera.right * Mathf.Cos(angle) + _camera.up * Mathf.Sin(angle);
                _props.Star(point + dir * (.45f + .36f * progress), .108f * alpha, i % 2 == 0 ? Color.white : Flame);
            }
        }

        void Medal(PowerUpKind kind, Vector3 feet, float offset, Color tint, float t)
        {
            // The medal bobs 0.052 m around 2.38 m above the feet and is offset along the camera's
            // right, so paired medals stay side by side on screen.
            var point = feet + _camera.right * offset + Vector3.up * (2.38f + .052f * Mathf.Sin(t * 3f));
            _props.Emblem(kind, point, .96f);
            Arc(point, _camera.right, _camera.up, .41f, .056f, 0f, Tau, TrickBrush.Alpha(tint, .85f));
            _props.Star(point + _camera.right * .32f + _camera.up * .26f, .118f, Color.white);
        }

        void Bubble(Vector3 centre, float time)
        {
            // The bubble is a sphere of radius 1.12 m; with the camera on or inside it there is no
            // silhouette, so nothing is drawn.
            var toCamera = _camera.position - centre;
            float distance = toCamera.magnitude;
            if (distance <= 1.12f) return;
            var front = toCamera / distance;
            var right = Vector3.Cross(front, _camera.up).normalized;
            var up = Vector3.Cross(right, front);
            // Shell draws the band of the sphere between two polar angles measured from the point
            // facing the camera, as 48 quads around the view axis, passing both colours to each
            // quad.
            void Shell(float fromAngle, float toAngle, Color inside, Color outside)
            {
                var a = centre + front * (1.12f * Mathf.Cos(fromAngle));
                var b = centre + front * (1.12f * Mathf.Cos(toAngle));
                float fromRadius = 1.12f * Mathf.Sin(fromAngle), toRadius = 1.12f * Mathf.Sin(toAngle);
                var aRight = right;
                for (int i = 1; i <= 48; i++)
                {
                    float angle = Tau * i / 48f;
                    var bRight = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                    _brush.Quad(a + fromRadius * aRight, a + fromRadius * bRight,
                        b + toRadius * bRight, b + toRadius * aRight, inside, outside);
                    aRight = bRight;
                }
            }
            // cap is the polar angle of the silhouette seen from the camera, where sight lines are
            // tangent and cos θ = R / d; e.g. 1.12 / 2.24 gives 60°.
            float cap = Mathf.Acos(1.12f / distance);
            Color blue = new Color(.18f, .85f, 1f), glow = new Color(.77f, 1f, 1f);
            // The first two shells cover the part beyond the silhouette, from π down to cap; the
            // other four cover the near side from its centre out to cap, with alpha rising toward
            // the edge.
            Shell(Mathf.PI, 2.1f, TrickBrush.Alpha(blue, .055f), TrickBrush.Alpha(Mint, .1f));
            Shell(2.1f, cap, TrickBrush.Alpha(Mint, .1f), TrickBrush.Alpha(blue, .38f));
            Shell(0f, .56f * cap, TrickBrush.Alpha(blue, .025f), TrickBrush.Alpha(blue, .059f));
            Shell(.56f * cap, .78f * cap, TrickBrush.Alpha(blue, .06f), TrickBrush.Alpha(blue, .18f));
            Shell(.78f * cap, .9f * cap, TrickBrush.Alpha(blue, .18f), TrickBrush.Alpha(blue, .62f));
            Shell(.9f * cap, cap, TrickBrush.Alpha(blue, .68f), TrickBrush.Alpha(glow, .94f));
            // A thin full ring and a partial mint arc mark the edge without filling the inside of
            // the bubble or leaning on a texture.
            var rim = centre + front * (1.12f * Mathf.Cos(cap));
            // limb is the radius of the silhouette circle around rim; wobble shifts the highlight
            // arcs and star sizes over time and stays 0 in reduced mode.
            float limb = 1.12f * Mathf.Sin(cap), wobble = .055f * Mathf.Sin(1.7f * time);
            Arc(rim, right, up, limb, .022f, 0f, Tau, TrickBrush.Alpha(glow, .95f));
            Arc(rim, right, up, limb * .96f, .045f, 3.94f, 1.4f, TrickBrush.Alpha(Mint, .93f));
            var catchLight = centre + front * 1.12f * Mathf.Cos(cap * .62f);
            float lightLimb = 1.12f * Mathf.Sin(cap * .62f);
            Arc(catchLight, right, up, lightLimb, .073f, 1.95f + wobble, .66f, TrickBrush.Alpha(glow, .9f));
            Arc(catchLight, right, up, lightLimb, .05f, 2.71f + wobble, .13f, Color.white);
            _props.Star(rim + (.79f * right + .61f * up) * limb, .125f + wobble * .6f, Color.white);
            if (!_reduced)
                _props.Star(rim - (.91f * right + .41f * up) * limb, .084f - wobble * .47f, glow);
        }

        void Sparks(Vector3 feet, float t)
        {
            // Three spark heads a third of a turn apart circle 0.79 m out in the world horizontal
            // plane, 0.19 m above the feet; each trails a 1.6 rad flame arc and a shorter gold arc
            // ending at the head, where a white star sits.
            var centre = feet + Vector3.up * .19f;
            for (int i = 0; i < 3; i++)
            {
                float phase = t * 5f + i * (Tau / 3f);
                Arc(centre, Vector3.right, Vector3.forward, .79f, .075f, phase - 1.6f, 1.6f,
                    TrickBrush.Alpha(Flame, .85f));
                Arc(centre, Vector3.right, Vector3.forward, .79f, .054f, phase - .78f, .78f, HoneyGold);
                var direction = new Vector3(Mathf.Cos(phase), 0f, Mathf.Sin(phase));
                _props.Star(centre + direction * .79f, .12f, Color.white);
            }
        }

        void Arc(Vector3 centre, Vector3 x, Vector3 y, float radius, float width, float start,
            float sweep, Color tint)
        {
            float inner = radius - width * .5f, outer = radius + width * .5f;
            // About nine quads per radian of sweep, so a full ring uses 57 and a zero sweep draws
            // nothing.
            int steps = Mathf.CeilToInt(sweep * 9f);
            var from = x * Mathf.Cos(start) + y * Mathf.Sin(start);
            for (int i = 1; i <= steps; i++)
            {
                float angle = start + sweep * i / steps;
                var to = x * Mathf.Cos(angle) + y * Mathf.Sin(angle);
                _brush.Quad(centre + from * inner, centre + from * outer,
                    centre + to * outer, centre + to * inner, tint, tint);
                from = to;
            }
        }
    }

    /// <summary>
    /// One instant of a courier's effects. It owns no state between frames, so an effect
    /// that has ended simply is not in one.
    /// </summary>
    internal readonly struct PowerStatus
    {
        internal readonly PowerUpKind Held;
        internal readonly bool Shield, BoostingRope;
        /// <summary>
        /// A positive DoubleLeft makes Show draw double points, while CanActivate allows a new
        /// double-points run only when it is exactly zero.
        /// </summary>
        internal readonly float DoubleLeft;
        internal readonly uint PickupId;

        internal PowerStatus(PowerUpKind held, bool shield, float doubleLeft, uint pickupId = 0,
            bool boostingRope = false)
        { Held = held; Shield = shield; DoubleLeft = doubleLeft; PickupId = pickupId; BoostingRope = boostingRope; }

        /// <summary>
        /// Whether the held power-up may be used now: a shield only while none is up, turbo and
        /// double points only once their previous run has ended, and the remaining kinds up to
        /// the last one always.
        /// </summary>
        internal bool CanActivate(float turboLeft) => Held switch
        {
            PowerUpKind.Shield => !Shield,
            PowerUpKind.Turbo => turboLeft == 0f,
            PowerUpKind.DoublePoints => DoubleLeft == 0f,
            _ => Held >= PowerUpKind.Whirlwind && Held <= PowerUpKind.Leaves,
        };
    }
}
