/*
 * Draws the visible parts of tricks by reusing a pool of mesh objects and by sending camera-facing
 * quads to the shared TrickBrush. Each frame must run Begin, then any of the drawing calls, then
 * End. Begin rewinds the pool. Each Place call takes the next pooled renderer, or creates one when
 * every renderer is already in use. End hides the renderers that this frame did not reach.
 * Billboards, stars and arrows take their facing from the camera transform captured at
 * construction. The reduced flag cuts or removes extra particles and motion.
 */
using System;
using System.Collections.Generic;
using TheLastJump.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheLastJump.PowerUps
{
    // Pooled props, cloud streaks, sparkles and floating emblems. Visual-only.
    internal sealed class TrickScenery : IDisposable
    {
        static readonly Color Gold = new Color(1f, 0.78f, 0.22f), Ice = new Color(.30f, .98f, 1f), Violet = new Color(.82f, .34f, 1f);
        /// <summary>
        /// _used counts the pool entries handed out since Begin; entries from _used onward are the
        /// ones End hides.
        /// </summary>
        readonly TrickBrush _brush; readonly Transform _holder, _camera; readonly PowerUpSettings _settings; readonly bool _reduced; readonly List<MeshFilter> _models = new List<MeshFilter>(20); int _used;
        internal TrickScenery(Transform parent, PowerUpSettings settings, TrickBrush brush, bool reduced)
        { _settings = settings; _brush = brush; _reduced = reduced; _camera = Camera.main.transform; _holder = new GameObject("Trick props").transform; _holder.SetParent(parent, true); }
        internal void Begin() => _used = 0;
        /// <summary>
        /// Only entries past the last one used this frame are hidden, so a prop drawn every frame
        /// stays active without being toggled.
        /// </summary>
        internal void End() { for (int i = _used; i < _models.Count; i++) if (_models[i].gameObject.activeSelf) _models[i].gameObject.SetActive(false); }
        void Place(GameObject model, Vector3 position, Quaternion rotation, float size)
        {
            // The pool only grows: a new shadowless renderer is added when every existing one has
            // been handed out this frame.
            if (_used == _models.Count)
            {
                GameObject o = new GameObject("Effect", typeof(MeshFilter), typeof(MeshRenderer)); o.transform.SetParent(_holder, false);
                MeshRenderer r = o.GetComponent<MeshRenderer>(); r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; _models.Add(o.GetComponent<MeshFilter>());
            }
            MeshFilter f = _models[_used++]; Mesh mesh = model.GetComponent<MeshFilter>().sharedMesh;
            // Mesh, material and name are copied from the model only when the reused entry last
            // held a different mesh, so a slot that keeps the same prop skips the reassignment.
            if (f.sharedMesh != mesh)
            {
                f.sharedMesh = mesh; f.GetComponent<MeshRenderer>().sharedMaterial = model.GetComponent<MeshRenderer>().sharedMaterial; f.gameObject.name = model.name;
            }
            // Scale is kept at or above 0.001 so a prop that shrinks to zero never gets a zero
            // scale.
            f.transform.SetPositionAndRotation(position, rotation); f.transform.localScale = Vector3.one * Mathf.Max(.001f, size); if (!f.gameObject.activeSelf) f.gameObject.SetActive(true);
        }
        internal void Apple(in TrickCast cast, float distance, float size)
        {
            float radius = _settings.Tricks.AppleRadius; Vector2 centre = cast.Origin + cast.Vector * distance;
            // The spin angle is distance over radius in radians, so the apple rolls without
            // sliding: radius 0.76 and 24 m of travel give about 31.6 rad, near 1809 degrees,
            // about the axis to the right of the aim.
            Quaternion spin = Quaternion.AngleAxis(distance / radius * Mathf.Rad2Deg, TrickRules.World(TrickRules.Right(cast.Vector), 0));
            Vector3 position = _brush.Floor(centre, radius * size);
            Place(_settings.RollingApple, position, spin * Quaternion.LookRotation(TrickRules.World(cast.Vector, 0)), radius * size);
        }
        internal void Throw(in TrickCast cast, float t)
        {
            Vector3 start = _brush.Floor(cast.Origin, 1.24f), end = _brush.Floor(cast.Origin + cast.Vector, .22f);
            // The arc adds 4·h·t·(1−t), which is zero at both ends and equals h at t = 0.5; an aim
            // vector of length 10 gives h = 1.5 + 1.2 = 2.7.
            float height = 1.5f + cast.Vector.magnitude * .12f; Vector3 p = Vector3.Lerp(start, end, t) + Vector3.up * 4f * height * t * (1 - t);
            // The honey pot tumbles in world axes, while other thrown props face the camera, spin
            // in the view plane and carry a violet star above them.
            if (cast.Kind == PowerUpKind.Honey) Place(_settings.HoneyPot, p, Quaternion.Euler(12, 360 * t, 14 - 34 * t), 1.3f);
            else { Place(_settings.Model(cast.Kind), p, _camera.rotation * Quaternion.Euler(0, 0, 360 * t), 1.15f); if (!_reduced) Star(p + _camera.up * .39f, .17f, Violet); }
        }
        internal void Mushroom(Vector2 centre, float age, float time)
        {
            // Size eases in over the first 0.2 s of age. The second factor stays at 1 while time
            // is negative, during the warning, then reaches zero 0.625 s after activation, and a
            // zero size returns before taking a pool slot.
            float grow = Mathf.SmoothStep(0, 1, age * 5) * Mathf.Clamp01(1 - time * 1.6f); if (grow <= 0) return;
            // After activation the cap pulses by up to 26 percent either way.
            if (!_reduced && time > 0) grow *= 1 + .26f * Mathf.Sin(time * 16);
            Place(_settings.ThunderCap, _brush.Floor(centre), Quaternion.Euler(0, _camera.eulerAngles.y, 0), grow);
        }
        internal void LeafRain(Vector2 centre, float progress, float active, int index, float fade)
        {
            Vector3 ground = _brush.Floor(centre);
            // active is the time since activation, so the pile appears at activation and grows
            // from 0.5 to 1.45 of its size over the first 0.2 s, times fade.
            if (active >= 0) Place(_settings.LeafPile, ground, Quaternion.Euler(0, index * 75, 0), fade * Mathf.Lerp(.5f, 1.45f, Mathf.Clamp01(active * 5)));
            // Falling leaves stop 0.5 s after activation and are never drawn in reduced mode.
            if (_reduced || active > .5f) return;
            for (int j = 0; j < 6; j++)
            {
                // Each of the six leaves starts 0.11 later than the one before: with progress 0.5
                // during the warning, leaf 0 is 0.65 of the way through its fall and leaf 5 is
                // 0.1. After activation the extra 1.7 per second finishes the rest.
                float fall = progress * 1.3f - .11f * j + Mathf.Max(0, active) * 1.7f;
                if (fall <= 0 || fall >= 1) continue;
                float angle = j * 2.4f + fall * 1.3f + index;
                // A leaf drops from 3.8 m to the ground as fall goes from 0 to 1, circling at a
                // radius of 0.5 + 0.12·j.
                Vector3 p = ground + TrickRules.World(TrickBrush.Unit(angle) * (.5f + .12f * j), 3.8f * (1 - fall));
                // Scale ramps up over the first sixth of the fall, then holds at 1.55.
                Place(_settings.AutumnLeaf, p, Quaternion.Euler(fall * 280, angle * 57, 55 * Mathf.Sin(fall * 8 + j)), 1.55f * Mathf.Min(1, fall * 6));
            }
        }
        internal void Whirlwind(Vector2 centre, float t)
        {
            Vector3 ground = _brush.Floor(centre, .062f); float range = _settings.Tricks.SpinRadius;
            // Reduced mode draws 2 helices, which also turn more slowly, instead of 5.
            for (int helix = _reduced ? 2 : 5, h = 0; h < helix; h++)
            {
                float root = h * 2.4f - t * (_reduced ? 1f : 7.4f);
                Vector3 inner = default; float innerHeight = 0; Color innerColour = default;
                // Each helix is a ribbon of 42 quads built from 43 samples. Along a, it turns 4.65
                // rad from root while widening and rising. t, the fraction of the duration,
                // spreads and lifts the whole ribbon.
                for (int s = 0; s <= 42; s++)
                {
                    // sin(a·π) is zero at both ends, so every ribbon tapers to nothing at its base
                    // and its tip.
                    float a = s / 42f, fade = Mathf.Sin(a * Mathf.PI), reach = range * (.15f + .28f * a + .56f * t) * (1 - .04f * h);
                    float rise = .12f + h * .18f + a * (.75f + .78f * t); Vector3 outer = ground + TrickRules.World(TrickBrush.Unit(root + 4.65f * a) * reach, rise);
                    // Helices alternate between ice and white, and alpha falls from 0.78 to 0.08
                    // as t reaches 1.
                    float thickness = (.11f + .1f * t) * fade; Color colour = TrickBrush.Alpha(h % 2 == 0 ? Ice : Color.white, (.78f - .7f * t) * fade);
                    // Sample 0 only seeds the previous edge. Each later sample joins the previous
                    // edge to this one, so thickness and colour blend along the strip.
                    if (s > 0) _brush.Quad(inner, inner + Vector3.up * innerHeight, outer + Vector3.up * thickness, outer, innerColour, colour);
                    inner = outer; innerHeight = thickness; innerColour = colour;
                }
                // One leaf per helix is carried out to range·t, scaled by sin(t·π), so it is zero
                // at the start and end.
                if (!_reduced) Place(_settings.AutumnLeaf, ground + TrickRules.World(TrickBrush.Unit(root) * range * t, .2f + t * (1 + h * .35f)), Quaternion.Euler(root * 41, h * 73, t * 540), Mathf.Sin(t * Mathf.PI) * 1.5f);
            }
        }
        internal void Cloud(Vector3 feet, Vector2 direction, float age, float scale)
        {
            // The cloud sits 2.12 m above the feet and 0.65 m behind the push direction, bobbing
            // by ±0.08 m unless reduced.
            Vector3 ahead = TrickRules.World(direction, 0); Vector3 centre = feet + Vector3.up * (2.12f + (_reduced ? 0 : .08f * Mathf.Sin(age * 5))) - ahead * .65f;
            Place(_settings.BreezeCloud, centre, Quaternion.Euler(0, _camera.eulerAngles.y, 0), scale);
            if (_reduced) return;
            for (int i = 0; i < 4; i++)
            {
                // Each streak repeats every 1/1.75 s, and the streaks are offset by 0.24 of a
                // cycle from one another.
                float p = Mathf.Repeat(age * 1.75f + i * .24f, 1);
                // Streaks alternate sides by 0.44 m, sit lower by index, and slide from 0.27 m
                // behind the cloud to 1.58 m ahead of it over a cycle.
                Vector3 rear = centre + ahead * (1.85f * p - .27f) - Vector3.up * (.44f + .22f * i) + TrickRules.World(TrickRules.Right(direction) * ((i % 2 == 0 ? 1 : -1) * .44f), 0);
                Vector3 front = rear + ahead * .56f;
                // A streak is opaque ice at its rear edge and fully transparent at its front, and
                // it fades in and out with sin(p·π).
                _brush.Quad(rear, rear + Vector3.up * .05f, front + Vector3.up * .023f, front, TrickBrush.Alpha(Ice, .7f * Mathf.Sin(p * Mathf.PI)), TrickBrush.Alpha(Color.white, 0));
            }
        }
        internal void Sparkles(Vector3 feet, float age, float intensity)
        {
            int count = _reduced ? 5 : 14;
            for (int i = 0; i < count; i++)
            {
                // Each sparkle runs its own cycle offset by 0.382, repeating about every 1.2 s.
                float phase = Mathf.Repeat(age * .82f + i * .382f, 1);
                Vector2 xy = TrickBrush.Unit(i * 2.4f + age * (_reduced ? 0 : 2.8f)) * (.58f + .145f * (i % 3));
                // A sparkle rises from 0.35 m to 2.55 m over its cycle, and its size follows
                // sin(π·phase), so it is zero at both ends of the rise.
                Vector3 point = feet + TrickRules.World(xy, .35f + phase * 2.2f); float size = (.102f + .135f * intensity) * Mathf.Sin(Mathf.PI * phase);
                // A larger translucent orange star is drawn first, beneath the gold or white one.
                Star(point, size * 1.35f, new Color(.86f, .29f, .045f, .64f)); Star(point, size, i % 2 == 0 ? Gold : Color.white);
            }
        }
        internal void Star(Vector3 position, float size, Color colour)
        {
            Vector3 up = _camera.up * size, side = _camera.right * size;
            // A four-point star made of two crossed camera-facing quads: a tall thin arm 1.4·size
            // high and 0.19·size wide, and a flat arm size wide and 0.21·size tall.
            _brush.Quad(position - side * .19f, position + up * 1.4f, position + side * .19f, position - up * 1.4f, colour, colour);
            _brush.Quad(position - side, position + up * .21f, position + side, position - up * .21f, colour, colour);
        }
        internal void Emblem(PowerUpKind kind, Vector3 position, float size) => Place(_settings.Model(kind), position, _camera.rotation, size);
        internal void Opposite(Vector3 feet, float age, bool active)
        {
            // The arrows float 2 m above the feet, built on the camera's right and up axes so they
            // face the viewer.
            Vector3 o = feet + Vector3.up * 2f, right = _camera.right, up = _camera.up; float wobble = _reduced ? 0 : .075f * Mathf.Sin(age * 5);
            for (int side = -1; side <= 1; side += 2)
            {
                // side mirrors the arrow: for +1 the head points toward camera right and for −1
                // toward the left, with the shaft running back toward the centre.
                Vector3 anchor = o + side * (up * .13f + right * wobble), tip = anchor + side * right * .46f, tail = anchor - side * right * .35f, neck = tip - side * right * .23f;
                Color c = side > 0 ? Violet : (active ? Color.white : Gold);
                _brush.Quad(tail - up * .047f, tail + up * .047f, neck + up * .047f, neck - up * .047f, c, c);
                // Passing tip twice collapses this quad into the arrowhead triangle.
                _brush.Quad(neck - up * .15f, neck + up * .15f, tip, tip, c, c);
            }
        }
        /// <summary>
        /// Destroying the holder also removes every pooled prop parented under it.
        /// </summary>
        public void Dispose() { if (_holder) UnityEngine.Object.Destroy(_holder.gameObject); }
    }
}
