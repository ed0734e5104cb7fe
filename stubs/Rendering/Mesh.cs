// Stand-in for the engine (Unity meshes): Mesh holds its vertex, index and blend-shape data for real; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    [System.Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Color[] _colors = new Color[0];
        readonly Vector2[][] _uvs = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        int[] _triangles = new int[0];
        readonly List<string> _blendShapes = new();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents => (Vector4[])_tangents.Clone();
        public Color[] colors => (Color[])_colors.Clone();
        public Vector2[] uv { get => (Vector2[])_uvs[0].Clone(); set => _uvs[0] = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])_triangles.Clone(); set => SetTriangles(value, 0, true); }

        public void MarkDynamic() { }
        /// <summary>
        /// Only the flag changes and every getter still returns the data, unlike Unity, which
        /// refuses script access to an unreadable mesh.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void Clear(bool keepVertexLayout = true)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _colors = new Color[0]; _triangles = new int[0];
            for (int i = 0; i < _uvs.Length; i++) _uvs[i] = new Vector2[0];
        }

        public void SetVertices(List<Vector3> points) { _vertices = points.ToArray(); RecalculateBounds(); }
        public void SetVertices(Vector3[] points, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            // A start or length past the array's end is not rejected, as Unity does, but shortens
            // the list.
            _vertices = points.Skip(start).Take(length).ToArray();
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }
        public void SetNormals(Vector3[] values) => _normals = (Vector3[])values.Clone();
        public void SetColors(List<Color> values) => _colors = values.ToArray();
        public void SetUVs(int channel, List<Vector2> values) => _uvs[channel] = values.ToArray();
        public void SetUVs(int channel, Vector2[] values) => _uvs[channel] = (Vector2[])values.Clone();
        public void SetTriangles(List<int> indices, int submesh, bool calculateBounds = true) => SetTriangles(indices.ToArray(), submesh, calculateBounds);

        /// <summary>
        /// The submesh argument is ignored and all indices go into one list, where Unity keeps one
        /// list per submesh.
        /// </summary>
        void SetTriangles(int[] indices, int submesh, bool calculateBounds)
        {
            // As the engine does, indices past the vertex count are refused with an error.
            if (indices.Length % 3 != 0 || indices.Any(i => i < 0 || i >= _vertices.Length))
            {
                Debug.LogError("Mesh.triangles: indices are out of range or not a multiple of three.");
                return;
            }
            _triangles = (int[])indices.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Area-weighted face normals summed at each vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int t = 0; t < _triangles.Length; t += 3)
            {
                int a = _triangles[t], b = _triangles[t + 1], c = _triangles[t + 2];
                var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>Tangents along the direction of increasing u of the first UV set.</summary>
        public void RecalculateTangents()
        {
            var uv = _uvs[0];
            var sum = new Vector3[_vertices.Length];
            for (int t = 0; t + 2 < _triangles.Length && uv.Length == _vertices.Length; t += 3)
            {
                int a = _triangles[t], b = _triangles[t + 1], c = _triangles[t + 2];
                Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Mathf.Abs(det) < 1e-12f) continue;
                var tangent = (e1 * d2.y - e2 * d1.y) / det;
                sum[a] += tangent; sum[b] += tangent; sum[c] += tangent;
            }
            _tangents = new Vector4[_vertices.Length];
            for (int i = 0; i < sum.Length; i++)
            {
                var normal = i < _normals.Length ? _normals[i] : Vector3.zero;
                var t = (sum[i] - normal * Vector3.Dot(normal, sum[i])).normalized;
                // The w component is always 1, whereas Unity gives -1 where the UV mapping is
                // mirrored.
                _tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }

        /// <summary>
        /// Only the name is kept and the weight and deltas are dropped, where Unity stores them as
        /// a frame.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        { if (!_blendShapes.Contains(shapeName)) _blendShapes.Add(shapeName); }
        public int GetBlendShapeIndex(string shapeName) => _blendShapes.IndexOf(shapeName);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
