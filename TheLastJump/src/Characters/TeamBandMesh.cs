/*
 * Generates the team band models and the one shared texture they all sample. Weave paints a 4×4
 * grid of flat colour cells, and each vertex's UV is pinned inside one cell, so a single material
 * can colour every part. Build creates a throwaway builder for one team index, appends geometry in
 * a fixed order into its three growing lists (the loop, both tails, the clasp, then one emblem
 * chosen by index), and copies the lists into a finished Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheLastJump.Characters
{
    // Builds the procedural mesh of one team's arm band with its badge.
    internal sealed class TeamBandMesh
    {
        private readonly int _cloth;
        private readonly int _shade;
        private readonly int _hem;
        private readonly int _silk;
        /// <summary>
        /// The capacities cover the largest build: about 2,160 vertices for the sun emblem variant.
        /// </summary>
        private readonly List<Vector3> _points = new List<Vector3>(2200);
        private readonly List<Vector2> _uv = new List<Vector2>(2200);
        private readonly List<int> _indices = new List<int>(4200);
        /// <summary>
        /// Fixed palette cells shared by every team, numbered in the same 0–15 grid as the per-team
        /// tints; Steps is the number of segments around every circle.
        /// </summary>
        private const int Brass = 12, Gold = 13, Ink = 14, Ivory = 15, Steps = 36;
        private const float Turn = 6.28318530718f;

        internal static Texture2D Weave()
        {
            var colours = new[]
            {
                new Color32(255, 183, 27, 255), new Color32(165, 75, 15, 255),
                new Color32(255, 226, 129, 255), new Color32(250, 146, 12, 255),
                new Color32(30, 200, 178, 255), new Color32(8, 92, 92, 255),
                new Color32(172, 255, 203, 255), new Color32(14, 146, 132, 255),
                new Color32(173, 105, 235, 255), new Color32(86, 45, 136, 255),
                new Color32(230, 196, 255, 255), new Color32(127, 71, 194, 255),
                new Color32(181, 96, 29, 255), new Color32(255, 201, 88, 255),
                new Color32(27, 45, 73, 255), new Color32(255, 247, 215, 255)
            };
            // Each 32×32 block is one palette cell: kind = column + 4 × row. For example, pixel
            // (70, 100) gives 2 + 4 × 3 = 14.
            var pixels = new Color32[128 * 128];
            for (var y = 0; y < 128; y++)
                for (var x = 0; x < 128; x++)
                {
                    var kind = x / 32 + 4 * (y / 32);
                    // Alternate pixels are brightened or darkened by 0.032 in a checkerboard to
                    // suggest threads.
                    var thread = (x + y & 1) == 0 ? 0.032f : -0.032f;
                    // Brightness rises from 0.92 at the bottom of each cell to about 1.05 near its
                    // top, before the thread and cosine ripple are added. Colours pushed above 1
                    // are clamped when stored as Color32.
                    var sheen = 0.92f + 0.14f * (y % 32) / 32f + thread + 0.018f * Mathf.Cos(0.8f * x + 0.2f * y);
                    var colour = (Color)colours[kind];
                    // Multiplying also scales alpha, so alpha is reset to opaque.
                    colour *= sheen; colour.a = 1f;
                    pixels[x + 128 * y] = colour;
                }
            var tile = new Texture2D(128, 128, TextureFormat.RGBA32, true, false) { name = "Team weave", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            // Builds mipmaps for the trilinear filter, then frees the CPU copy so the texture is
            // no longer readable.
            tile.SetPixels32(pixels); tile.Apply(true, true);
            return tile;
        }

        // Palette cells of the weave: four tints per team, then brass, gold, ink and ivory.
        private TeamBandMesh(int index) { _cloth = index * 4; _shade = _cloth + 1; _hem = _cloth + 2; _silk = _cloth + 3; }

        internal static Mesh Build(int index, string name)
        {
            var builder = new TeamBandMesh(index);
            builder.Loop(); builder.Tail(-1); builder.Tail(1); builder.Clasp();
            if (index == 0) builder.Sun(); else if (index == 1) builder.Leaf(); else builder.Star();
            var part = new Mesh { name = name };
            part.SetVertices(builder._points); part.SetUVs(0, builder._uv); part.SetTriangles(builder._indices, 0);
            // Normals and tangents are computed after the triangles are set. UploadMeshData(true)
            // drops the CPU data, so the returned mesh cannot be edited or read afterwards.
            part.RecalculateNormals(); part.RecalculateTangents(); part.UploadMeshData(true);
            return part;
        }

        private void Vertex(Vector3 point, int tint, float u, float v)
        {
            _points.Add(point);
            // Maps (u, v) into the inner 76% of the tint's cell so filtering stays away from
            // neighbouring colours. For example, Gold (13) is column 1, row 3, so u = 0 gives (1 +
            // 0.12) × 0.25 = 0.28 and v = 1 gives (3 + 0.88) × 0.25 = 0.97.
            _uv.Add(new Vector2(tint % 4 + 0.12f + 0.76f * u, tint / 4 + 0.12f + 0.76f * v) * 0.25f);
        }

        private void Triangle(int a, int b, int c) { _indices.Add(a); _indices.Add(b); _indices.Add(c); }

        private void Face(int tint, Vector3 a, Vector3 b, Vector3 c)
        {
            var first = _points.Count;
            Vertex(a, tint, 0.5f, 0f); Vertex(b, tint, 0f, 1f); Vertex(c, tint, 1f, 1f); Triangle(first, first + 1, first + 2);
        }

        private void Quad(int tint, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var first = _points.Count;
            Vertex(a, tint, 0f, 0f); Vertex(b, tint, 0f, 1f); Vertex(c, tint, 1f, 1f); Vertex(d, tint, 1f, 0f);
            Triangle(first, first + 1, first + 2); Triangle(first, first + 2, first + 3);
        }

        /// <summary>
        /// Returns a point on a wavy ring around the Y axis. The angle is measured from −Z, so a =
        /// 0 lies at (0, y, −radius). Two sine terms make the radius vary by up to about ±0.031,
        /// and a three-lobed cosine lifts y by up to ±0.028. Every layer uses the same formula, so
        /// stacked rings stay aligned.
        /// </summary>
        private static Vector3 Fold(float a, float radius, float y)
        {
            radius += 0.019f * Mathf.Sin(5f * a) + 0.012f * Mathf.Sin(9f * a + 0.2f);
            return new Vector3(radius * Mathf.Sin(a), y + 0.028f * Mathf.Cos(3f * a), -radius * Mathf.Cos(a));
        }

        private void Loop()
        {
            // The ten strips trace one closed cross-section: the outer face at radius 1 from y
            // −0.3 to 0.3, flared hems at 1.02, folded lips, and the inner face at 0.94. The last
            // strip ends where the first began, so the tube is closed.
            Strip(0.94f, -0.39f, 0.98f, -0.43f, _shade);
            Strip(0.98f, -0.43f, 1.02f, -0.39f, _silk);
            Strip(1.02f, -0.39f, 1.02f, -0.34f, _hem);
            Strip(1.02f, -0.34f, 1f, -0.3f, _silk);
            Strip(1f, -0.3f, 1f, 0.3f, _cloth);
            Strip(1f, 0.3f, 1.02f, 0.34f, _shade);
            Strip(1.02f, 0.34f, 1.02f, 0.39f, _hem);
            Strip(1.02f, 0.39f, 0.98f, 0.43f, _silk);
            Strip(0.98f, 0.43f, 0.94f, 0.39f, _hem);
            Strip(0.94f, 0.39f, 0.94f, -0.39f, _shade);
            for (var side = -1; side <= 1; side += 2)
                for (var i = 0; i < Steps; i++)
                {
                    // Each stitch covers only 0.16 to 0.84 of its step, which leaves gaps that
                    // read as dashes. The dashes sit at radius 1.014, just above the cloth at 1.0,
                    // at y ±0.245.
                    var a = Turn * (i + 0.16f) / Steps;
                    var b = Turn * (i + 0.84f) / Steps;
                    var y = 0.245f * side;
                    Quad(_hem, Fold(a, 1.014f, y - 0.014f), Fold(a, 1.014f, y + 0.014f), Fold(b, 1.014f, y + 0.014f), Fold(b, 1.014f, y - 0.014f));
                }
        }

        private void Strip(float r0, float y0, float r1, float y1, int tint)
        {
            // Runs to Steps inclusive, giving 37 vertex pairs. The last pair repeats angle 0 with
            // u = 1, so the texture seam has separate vertices.
            for (var i = 0; i <= Steps; i++)
            {
                var u = i / (float)Steps; var a = u * Turn;
                var first = _points.Count;
                Vertex(Fold(a, r0, y0), tint, u, 0f); Vertex(Fold(a, r1, y1), tint, u, 1f);
                // Starting from the second pair, joins the previous pair to the current one with
                // two triangles.
                if (i != 0) { Triangle(first - 2, first - 1, first + 1); Triangle(first - 2, first + 1, first); }
            }
        }

        private void Tail(int side)
        {
            // Tilts each hanging tail 23° outward in opposite directions about Z; the side value
            // is −1 or 1.
            var twist = Quaternion.Euler(0f, 0f, side * 23f);

            Vector3 Corner(float x, bool end)
            {
                // The value named z becomes the Y coordinate. The bottom edge drops by |x|, so the
                // outer corners hang lower than the middle (−0.89 at x = ±0.2 against −0.69 at x =
                // 0), cutting a notch. The depth −1.05 + 0.32|x| brings the middle forward.
                var z = end ? -0.69f - Mathf.Abs(x) : -0.08f;
                return twist * new Vector3(x, z, -1.05f + 0.32f * Mathf.Abs(x)) + Vector3.right * (0.12f * side);
            }

            float[] xs = { -0.20f, -0.165f, 0f, 0.165f, 0.20f };
            for (var i = 0; i < xs.Length - 1; i++)
            {
                var a = Corner(xs[i], false); var b = Corner(xs[i + 1], false); var c = Corner(xs[i + 1], true); var d = Corner(xs[i], true);
                // The four columns are tinted hem, cloth, silk and hem from left to right.
                Quad(i == 2 ? _silk : i == 1 ? _cloth : _hem, a, b, c, d);
                // The same quad with reversed winding gives each tail a shade-coloured back side.
                Quad(_shade, d, c, b, a);
            }
        }

        /// <summary>
        /// Angle 0 points along +Y, and angles increase clockwise in the XY plane.
        /// </summary>
        private static Vector2 Ray(float a, float size) { return new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * size; }
        /// <summary>
        /// Positive depth moves a point toward −Z, the side the badge faces.
        /// </summary>
        private static Vector3 At(Vector2 p, float depth) { return new Vector3(p.x, p.y, -depth); }

        private void Clasp()
        {
            for (var i = 0; i < Steps; i++)
            {
                var a = Ray(i * Turn / Steps, 1f); var b = Ray((i + 1) * Turn / Steps, 1f);

                // One slice of a ring-shaped band running from (r0, depth d0) to (r1, depth d1).
                void Rim(int tint, float r0, float d0, float r1, float d1) { Quad(tint, At(a * r0, d0), At(a * r1, d1), At(b * r1, d1), At(b * r0, d0)); }

                // Going outward, each slice builds an ink face at depth 1.13, a brass bevel up to
                // a gold flat rim at 1.17, a hem bevel back down, and a brass wall back to 0.88.
                Face(Ink, At(Vector2.zero, 1.13f), At(a * 0.46f, 1.13f), At(b * 0.46f, 1.13f));
                Rim(Brass, 0.46f, 1.13f, 0.48f, 1.17f);
                Rim(Gold, 0.48f, 1.17f, 0.52f, 1.17f);
                Rim(_hem, 0.52f, 1.17f, 0.55f, 1.13f);
                Rim(Brass, 0.55f, 1.13f, 0.55f, 0.88f);
                // The back cap lists b before a, so it faces away from the front face.
                Face(_shade, At(Vector2.zero, 0.88f), At(b * 0.55f, 0.88f), At(a * 0.55f, 0.88f));
            }
        }

        private void Stamp(Vector2[] outline, Vector2 centre, int first, int second)
        {
            for (var i = 0; i < outline.Length; i++)
            {
                var a = outline[i]; var b = outline[(i + 1) % outline.Length];
                // The inset ring is moved 8% of the way toward the centre.
                var inner = Vector2.Lerp(a, centre, 0.08f); var next = Vector2.Lerp(b, centre, 0.08f);
                // The top surface is a shallow cone: its apex at depth 1.228 stands above the
                // inset ring at 1.196. Edge colours alternate between the two tints; three-point
                // outlines give the first tint to edges 0 and 2.
                Face(i % 2 == 0 ? first : second, At(centre, 1.228f), At(inner, 1.196f), At(next, 1.196f));
                // A silk bevel slopes from the inset ring down to the outline on the ink face at
                // 1.13.
                Quad(_silk, At(inner, 1.196f), At(a, 1.13f), At(b, 1.13f), At(next, 1.196f));
            }
        }

        private void Sun()
        {
            var disc = new Vector2[16];
            for (var i = 0; i < disc.Length; i++) disc[i] = Ray(Turn * i / disc.Length, 0.182f);
            Stamp(disc, Vector2.zero, Gold, _hem);
            for (var i = 0; i < 8; i++)
            {
                var centre = Turn * i / 8f;
                // Each ray is a triangle with its base at radius 0.24, spread ±0.29 rad, its tip
                // at 0.438, and its apex placed at radius 0.30.
                Stamp(new[] { Ray(centre - 0.29f, 0.24f), Ray(centre, 0.438f), Ray(centre + 0.29f, 0.24f) }, Ray(centre, 0.30f), Ivory, _hem);
            }
        }

        private void Leaf()
        {
            var blade = new[]
            {
                new Vector2(0f, 0.44f), new Vector2(0.150f, 0.26f), new Vector2(0.235f, 0.09f),
                new Vector2(0.245f, -0.065f), new Vector2(0.190f, -0.200f), new Vector2(0.105f, -0.270f),
                new Vector2(0f, -0.300f), new Vector2(-0.155f, -0.240f), new Vector2(-0.240f, -0.120f),
                new Vector2(-0.250f, 0.030f), new Vector2(-0.180f, 0.200f), new Vector2(-0.070f, 0.340f)
            };
            var lean = Quaternion.Euler(0f, 0f, -37f);

            // At depth 1.235 the vein sits just above the stamp's apex at 1.228, so the blade does
            // not hide it.
            Vector3 Vein(float x, float y) { return lean * new Vector3(x, y, -1.235f); }

            for (var i = 0; i < blade.Length; i++) blade[i] = lean * blade[i];
            Stamp(blade, Vector2.zero, _hem, Ivory);
            // The vein runs down to y −0.38, past the blade's lowest point at −0.30, and widens
            // there as a stem.
            Quad(_shade, Vein(-0.013f, 0.245f), Vein(0.013f, 0.245f), Vein(0.040f, -0.380f), Vein(-0.040f, -0.380f));
        }

        private void Star()
        {
            var points = new Vector2[10];
            // Alternating outer (0.446) and inner (0.212) radii over ten points give a
            // five-pointed star.
            for (var i = 0; i < points.Length; i++) points[i] = Ray(Turn * i / points.Length, i % 2 == 0 ? 0.446f : 0.212f);
            Stamp(points, Vector2.zero, Ivory, _hem);
        }
    }
}
