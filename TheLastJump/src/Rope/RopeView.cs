/*
 * Draws the rope as a three-strand braided tube whose mesh is built once by Initialize and
 * re-posed by Draw. Initialize stores, per vertex, a 2D offset in the cord's cross-section and a
 * braid normal in a local frame. Draw samples the cord centreline from RopeShape at each ring,
 * builds a frame from the tangent and world up, and maps those stored values into world space.
 * Initialize must run before Draw, which writes into the arrays and mesh it creates, and Swing
 * holds the normalized position of the middle ring after each Draw.
 */
using UnityEngine;

namespace TheLastJump.Rope
{
    /// <summary>Procedural braided rope mesh. No Cloth, no rigidbodies or transform animation.</summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class RopeView : MonoBehaviour
    {
        /// <summary>
        /// There are _segments + 1 rings, each holding Strands × (Sides + 1) vertices; the extra
        /// vertex per strand repeats the seam so UVs can run across it.
        /// </summary>
        [SerializeField, Min(32)] int _segments = 400;
        [SerializeField, Min(.1f)] float _braidLength = 1.4f;
        const int Strands = 3, Sides = 10, RingSize = Strands * (Sides + 1);

        Mesh _mesh;
        RopeShape _shape;
        Vector3[] _vertices, _normals, _centres, _strandNormals;
        Vector2[] _crossSection;

        /// <summary>
        /// The middle ring's z and height above the anchor divided by the centre orbit radius, so a
        /// cord with no wind-up blend moves on the unit circle.
        /// </summary>
        internal Vector2 Swing { get; private set; }

        /// <summary>
        /// Build the cord mesh once and attach it to this component. Creates the tube rings from a
        /// three-strand braid cross-section and uploads them as a dynamic mesh that <see cref="Draw"/>
        /// re-poses each frame, so no Cloth, rigidbodies, or per-frame allocation are involved.
        /// </summary>
        /// <param name="shape">The canonical rope shape — its span, height, cord radius, and the ground gap define the spine and bounds.</param>
        public void Initialize(RopeShape shape) {
            _shape = shape;
            int rings = _segments + 1, vertexCount = rings * RingSize;
            _centres = new Vector3[rings];
            _vertices = new Vector3[vertexCount]; _normals = new Vector3[vertexCount];
            _crossSection = new Vector2[vertexCount];
            _strandNormals = new Vector3[vertexCount];
            var uv = new Vector2[vertexCount]; var triangles = new int[_segments * Sides * Strands * 6];
            int indexCount = 0;
            for (int r = 0; r <= _segments; r++) {
                // z is distance along the span from its start, and spin counts braid twists so
                // far, one per _braidLength metres.
                float z = 2 * shape.HalfSpan * r / _segments, spin = z / _braidLength;
                for (int s = 0; s < Strands; s++) {
                    // The three strand centres sit a third of a turn apart at 0.48 cord radius
                    // from the middle and rotate together along the span.
                    float laneAngle = Mathf.PI * 2 * (spin + s / 3f);
                    var lane = new Vector2(Mathf.Cos(laneAngle), Mathf.Sin(laneAngle)) * .48f;
                    int row = (r * Strands + s) * (Sides + 1);
                    for (int i = 0; i <= Sides; i++) {
                        int k = row + i;
                        float u = i / (float)Sides;
                        // The two end vertices lie a full turn apart, so each strand closes on itself.
                        float angle = laneAngle + (2 * u - 1) * Mathf.PI;
                        var strand = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                        // Each strand is a circle of 0.52 cord radius around its centre, so its
                        // outer edge reaches 0.48 + 0.52 = 1 cord radius.
                        _crossSection[k] = shape.CordRadius * (lane + .52f * strand);
                        uv[k] = new Vector2(spin * 2, (s + .04f + u * .92f) / Strands);
                        // twist tilts the normal along the cord by the helix slope 2π × CordRadius
                        // / _braidLength, weighted by the cross product of the lane and strand
                        // directions.
                        float twist = (lane.y * strand.x - lane.x * strand.y)
                            * (shape.CordRadius * 2 * Mathf.PI / _braidLength);
                        _strandNormals[k] = new Vector3(strand.x, strand.y, twist).normalized;
                        // The last ring and the seam vertex start no quad; each other vertex forms
                        // two triangles with its neighbour and the matching pair one ring on,
                        // giving _segments × Sides × 3 strands × 6 indices.
                        if (r == _segments || i == Sides) continue;
                        int a = k, b = k + 1, c = a + RingSize, d = b + RingSize;
                        triangles[indexCount++] = a; triangles[indexCount++] = b; triangles[indexCount++] = c;
                        triangles[indexCount++] = b; triangles[indexCount++] = d; triangles[indexCount++] = c;
                    }
                }
            }

            _mesh = new Mesh { name = "Braided jump rope" };
            // The defaults make 401 × 33 = 13,233 vertices, so 16-bit indices suffice; 32-bit ones
            // are chosen only past 65,535.
            _mesh.indexFormat = vertexCount > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32
                                                              : UnityEngine.Rendering.IndexFormat.UInt16;
            _mesh.MarkDynamic();
            // Vertices are written before triangles are assigned, since Unity rejects triangle
            // indices beyond the current vertex count.
            Draw(new RopePose(0, 0));
            _mesh.uv = uv;
            _mesh.triangles = triangles;
            // Bounds are set once, centred at anchor height and spanning the whole cord and twice
            // the anchor height in both other axes, because Draw uploads vertices with
            // DontRecalculateBounds.
            _mesh.bounds = new Bounds(Vector3.up * shape.AnchorHeight,
                new Vector3(2 * (shape.HalfSpan + shape.CordRadius), 2f * shape.AnchorHeight, 2f * shape.AnchorHeight));
            GetComponent<MeshFilter>().sharedMesh = _mesh;
        }

        /// <summary>
        /// Re-pose the cord mesh to match the current rope state. Resamples the spine, re-frames the
        /// ring along its tangent, and updates only the vertex and normal buffers. Also refreshes
        /// <see cref="Swing"/> from the position of the spine's centre.
        /// </summary>
        /// <param name="pose">Rope orientation to render — phase and flex for this instant.</param>
        public void Draw(RopePose pose) {
            for (int r = 0; r <= _segments; r++) {
                // Rings run from -HalfSpan to HalfSpan to match Sample's world x, while Initialize
                // measured the same rings from 0.
                float x = Mathf.Lerp(-_shape.HalfSpan, _shape.HalfSpan, r / (float)_segments);
                _centres[r] = _shape.Sample(x, pose);
            }
            for (int r = 0; r <= _segments; r++) {
                // Central differences give the tangent, one-sided at the two end rings; outward is
                // horizontal and perpendicular to it, and up completes the frame.
                var tangent = (_centres[Mathf.Min(_segments, r + 1)] - _centres[Mathf.Max(0, r - 1)]).normalized;
                var outward = Vector3.Cross(tangent, Vector3.up).normalized;
                var up = Vector3.Cross(tangent, outward);
                var origin = _centres[r];
                int row = r * RingSize;
                for (int i = row; i < row + RingSize; i++) {
                    var section = _crossSection[i];
                    _vertices[i] = origin + outward * section.x + up * section.y;
                    var braided = _strandNormals[i];
                    _normals[i] = outward * braided.x + up * braided.y + tangent * braided.z;
                }
            }

            var mid = _centres[_segments / 2];
            Swing = new Vector2(mid.z, mid.y - _shape.AnchorHeight) / _shape.RadiusAt(0);
            _mesh.SetVertices(_vertices, 0, _vertices.Length,
                UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
            _mesh.SetNormals(_normals);
        }

        /// <summary>
        /// The mesh is created at runtime, so it is destroyed with the component.
        /// </summary>
        void OnDestroy() { if (_mesh) Destroy(_mesh); }
    }
}
