/*
 * Rebuilds one dynamic, shadowless mesh of coloured ground markings every frame. `Begin` clears
 * the buffers, the shape methods append quads, and `Draw` uploads them, showing the renderer only
 * when triangles were added. Each point is placed on the ground using heights raycast at integer
 * grid corners, cached, and blended bilinearly, so markings follow the terrain. `Dispose` destroys
 * the mesh and its object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheLastJump.PowerUps
{
    sealed class TrickBrush : IDisposable
    {
        readonly Mesh _mesh;
        readonly MeshRenderer _renderer;
        readonly List<Vector3> _points = new List<Vector3>(4096);
        readonly List<Color> _colours = new List<Color>(4096);
        readonly List<int> _indices = new List<int>(6144);
        /// <summary>
        /// Corner heights are never cleared, so ground that changes after the first lookup is not
        /// seen.
        /// </summary>
        readonly Dictionary<Vector2Int, float> _heights =
            new Dictionary<Vector2Int, float>();
        readonly int _ground = LayerMask.GetMask("Ground");

        internal TrickBrush(Transform parent, Material material)
        {
            var root = new GameObject(
                "Warnings and swirls", typeof(MeshFilter), typeof(MeshRenderer));
            root.transform.SetParent(parent, true);
            // 32-bit indices let the mesh go past 65,535 vertices.
            _mesh = new Mesh { name = "Meadow telegraphs", indexFormat = IndexFormat.UInt32 };
            _mesh.MarkDynamic();
            root.GetComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = root.GetComponent<MeshRenderer>();
            _renderer.sharedMaterial = material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // Stays hidden until a `Draw` call has triangles to show.
            _renderer.enabled = false;
        }

        internal void Begin()
        {
            _points.Clear();
            _colours.Clear();
            _indices.Clear();
        }

        internal void Draw()
        {
            // A frame with no shapes only hides the renderer and leaves the old mesh data in
            // place.
            _renderer.enabled = _indices.Count > 0;
            if (!_renderer.enabled) return;
            _mesh.Clear(false);
            _mesh.SetVertices(_points);
            _mesh.SetColors(_colours);
            _mesh.SetTriangles(_indices, 0, true);
        }

        float Corner(int x, int z)
        {
            var key = new Vector2Int(x, z);
            if (_heights.TryGetValue(key, out float height)) return height;
            // The ray runs from y = 100 down to y = -100. A miss is cached as height 0.
            height = Physics.Raycast(
                new Vector3(x, 100, z), Vector3.down, out var hit,
                200, _ground, QueryTriggerInteraction.Ignore)
                ? hit.point.y : 0;
            _heights.Add(key, height);
            return height;
        }

        /// <summary>
        /// At point (2.25, 3.5), the x fraction 0.25 blends corners (2,3)-(3,3) and (2,4)-(3,4).
        /// Those two results are then blended at z fraction 0.5, and `lift` raises the final
        /// height.
        /// </summary>
        internal Vector3 Floor(Vector2 point, float lift = 0.062f)
        {
            int cellX = Mathf.FloorToInt(point.x);
            int cellZ = Mathf.FloorToInt(point.y);
            float low = Mathf.Lerp(
                Corner(cellX, cellZ), Corner(cellX + 1, cellZ), point.x - cellX);
            float high = Mathf.Lerp(
                Corner(cellX, cellZ + 1), Corner(cellX + 1, cellZ + 1),
                point.x - cellX);
            float height = Mathf.Lerp(low, high, point.y - cellZ);
            return TrickRules.World(point, height + lift);
        }

        /// <summary>
        /// Angle 0 gives (0, 1), pointing along +z, and π/2 gives (1, 0), pointing along +x.
        /// </summary>
        internal static Vector2 Unit(float angle) =>
            new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));

        internal static Color Alpha(Color c, float a) =>
            new Color(c.r, c.g, c.b, Mathf.Clamp01(a));

        internal void Quad(
            Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color start, Color end)
        {
            // Vertices a and b take the start colour and c and d the end colour. The quad is split
            // into triangles (a,b,c) and (a,c,d).
            int first = _points.Count;
            _points.Add(a); _points.Add(b); _points.Add(c); _points.Add(d);
            _colours.Add(start); _colours.Add(start); _colours.Add(end); _colours.Add(end);
            _indices.Add(first); _indices.Add(first + 1); _indices.Add(first + 2);
            _indices.Add(first); _indices.Add(first + 2); _indices.Add(first + 3);
        }

        internal void Band(
            Vector2 centre, float inner, float outer, Color inside, Color outside,
            float start = 0, float arc = 2 * Mathf.PI)
        {
            // Empty or inverted bands add nothing.
            if (outer < 0.001f || outer <= inner) return;
            // There are 9 segments per radian, or 14 once `outer` is over 3. A full circle with
            // `outer` 2 gives ceil(56.55) = 57 segments, and never fewer than 3.
            int spans = Mathf.Max(3, Mathf.CeilToInt(arc * (outer > 3 ? 14 : 9)));
            // Radial rows are at most about 1.4 units deep. Inner 0 and outer 2 give 2 rows.
            int steps = Mathf.Max(1, Mathf.CeilToInt((outer - inner) / 1.4f));
            var previous = Unit(start);
            for (int a = 1; a <= spans; a++)
            {
                var current = Unit(start + arc * a / spans);
                for (int s = 0; s < steps; s++)
                {
                    float nearLine = s / (float)steps;
                    float farLine = (s + 1) / (float)steps;
                    float near = Mathf.Lerp(inner, outer, nearLine);
                    float far = Mathf.Lerp(inner, outer, farLine);
                    // Each cell blends from `inside` to `outside` by its radial position, so the
                    // band fades across its width.
                    Quad(
                        Floor(centre + previous * near, 0.062f),
                        Floor(centre + current * near, 0.062f),
                        Floor(centre + current * far, 0.062f),
                        Floor(centre + previous * far, 0.062f),
                        Color.Lerp(inside, outside, nearLine),
                        Color.Lerp(inside, outside, farLine));
                }
                previous = current;
            }
        }

        /// <summary>
        /// A width at or above the radius clamps the inner edge to 0, which draws a filled disc.
        /// </summary>
        internal void Ring(Vector2 centre, float radius, float width, Color colour) =>
            Band(centre, Mathf.Max(0, radius - width), radius, colour, colour);

        internal void Strip(Vector2 from, Vector2 to, float width, Color colour)
        {
            var along = to - from;
            if (along.sqrMagnitude < 1e-6f) return;
            // One segment per started unit of length lets the strip bend with the ground; a length
            // of 2.5 gives 3 segments.
            int steps = Mathf.CeilToInt(along.magnitude);
            var side = TrickRules.Right(along.normalized) * (0.5f * width);
            var at = from;
            for (int s = 1; s <= steps; s++)
            {
                var next = from + along * (s / (float)steps);
                Quad(
                    Floor(at - side, 0.062f), Floor(at + side, 0.062f),
                    Floor(next + side, 0.062f), Floor(next - side, 0.062f),
                    colour, colour);
                at = next;
            }
        }

        /// <summary>
        /// Draws two strips that meet at `at`. They start 0.72 × `size` back along `direction` and
        /// are pushed sideways by `Right(direction)` × `size`, forming a chevron pointing forward.
        /// </summary>
        internal void Arrow(
            Vector2 at, Vector2 direction, float size, Color colour)
        {
            var side = TrickRules.Right(direction) * size;
            var wing = at - direction * (size * 0.72f);
            Strip(wing - side, at, size * 0.26f, colour);
            Strip(wing + side, at, size * 0.26f, colour);
        }

        public void Dispose()
        {
            // Unity's boolean checks skip objects that are already destroyed.
            if (_mesh) UnityEngine.Object.Destroy(_mesh);
            if (_renderer) UnityEngine.Object.Destroy(_renderer.gameObject);
        }
    }
}
