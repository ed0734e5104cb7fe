/*
 * Draws short bursts of six particles from one dynamic mesh owned by this component: leaves when a
 * landing follows a takeoff, flecks when a contact point is passed in. Awake builds the fixed
 * triangles and two UV sets. Present decides whether a burst starts, places and orients the
 * object, and swaps the UV set. LateUpdate rebuilds vertex positions from the burst's age and
 * hides the renderer once every particle has expired; Clear, also run on disable, cancels a
 * pending takeoff and hides the burst.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using TheLastJump.GameModes;

namespace TheLastJump.Characters
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class MeadowFeedback : MonoBehaviour
    {
        // Six particles sharing one 42-vertex buffer.
        const int Count = 6;
        /// <summary>
        /// Vertices per particle: six outline points plus a centre at index 6.
        /// </summary>
        const int Stride = 7;

        [SerializeField]
        private Transform _camera;

        MeshRenderer _renderer;
        Mesh _mesh;
        readonly Vector3[] _points = new Vector3[Count * Stride];
        /// <summary>
        /// Two UV sets over the same vertices; Present picks one per burst with SetUVs.
        /// </summary>
        Vector2[] _leaves, _flecks;
        double _started;
        /// <summary>
        /// _jump is armed by a takeoff and consumed by the next landing or contact. _playing stays
        /// true while a burst has live particles, and _hit picks flecks over leaves.
        /// </summary>
        bool _jump, _playing, _hit;
        /// <summary>
        /// Phase offset advanced by 2.4 rad per burst, so consecutive bursts don't repeat.
        /// </summary>
        float _variation;

        void Awake()
        {
            _renderer = GetComponent<MeshRenderer>();
            // Hidden until a burst is playing.
            _renderer.enabled = false;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // Fails at load, rather than at the first burst, when the camera or material isn't
            // assigned.
            if (!_camera || !_renderer.sharedMaterial)
                throw new InvalidOperationException("Meadow feedback requires the game camera and " +
                    "Wildflowers material.");
            var normals = new Vector3[_points.Length];
            // Six triangles of three indices per particle: 108 indices in all.
            var triangles = new int[Count * 6 * 3];
            _leaves = new Vector2[_points.Length];
            _flecks = new Vector2[_points.Length];
            for (var i = 0; i < Count; i++)
            {
                var n = i * Stride;
                // Leaves and flecks each take their own texture columns; every particle
                // is a fan of six triangles around its centre vertex.
                Paint(_leaves, n, i == 1 || i == 4 ? 4 : i % 4);
                Paint(_flecks, n, i == 1 || i == 2 ? 5 : 4);
                for (var j = 0; j < Stride; j++) normals[n + j] = Vector3.up;
                for (var j = 0; j < 6; j++)
                {
                    var t = 18 * i + 3 * j;
                    // Fan around the centre: triangle j joins outline vertex j, the next one (5
                    // wraps to 0) and centre n + 6. For i = 1 and j = 5 that is 12, 7 and 13.
                    triangles[t] = n + j;
                    triangles[t + 1] = n + (j + 1) % 6;
                    triangles[t + 2] = n + 6;
                }
            }
            _mesh = new Mesh { name = "Meadow leaves and flecks" };
            _mesh.MarkDynamic();
            _mesh.vertices = _points;
            _mesh.normals = normals;
            _mesh.uv = _leaves;
            _mesh.triangles = triangles;
            // Bounds are fixed because LateUpdate writes vertices with DontRecalculateBounds; this
            // is a 2.36 cube centred on the object.
            _mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2.36f);
            GetComponent<MeshFilter>().sharedMesh = _mesh;
        }

        static void Paint(Vector2[] uv, int n, int column)
        {
            // Eight columns across the texture, with u at the column's centre; column 4 gives
            // 0.5625. The seven vertices take v values from 0.16 to 0.98 along the particle.
            var u = (column + .5f) / 8;
            uv[n] = new Vector2(u, .16f);
            uv[n + 1] = new Vector2(u - .012f, .43f); uv[n + 2] = new Vector2(u - .012f, .7f);
            uv[n + 3] = new Vector2(u, .98f);
            uv[n + 4] = new Vector2(u + .012f, .85f); uv[n + 5] = new Vector2(u + .012f, .56f);
            uv[n + 6] = new Vector2(u, .82f);
        }

        internal void Present(Vector3 feet, bool tookOff, bool landed, Vector3? confirmedContact,
            bool reducedEffects)
        {
            // A disabled or inactive component starts no burst.
            if (!isActiveAndEnabled) return;
            // With reduced effects, any pending takeoff and visible burst are dropped and nothing
            // new starts.
            if (reducedEffects) { if (_playing || _jump) Clear(); return; }
            if (tookOff) _jump = true;
            // A landing counts only after a takeoff seen earlier, and not in the same call as that
            // takeoff.
            var rebound = landed && _jump && !tookOff;
            // Either a landing or a contact ends the jump, so one takeoff yields at most one
            // landing burst.
            if (landed || confirmedContact.HasValue) _jump = false;
            if (!rebound && !confirmedContact.HasValue) return;

            // A contact wins over a landing in the same call: the burst uses flecks and is placed
            // at the contact point.
            _hit = confirmedContact.HasValue;
            _variation = Mathf.Repeat(_variation + 2.4f, Mathf.PI * 2);
            // The start stamp comes from the fixed-step clock. LateUpdate measures age against
            // Time.timeAsDouble and clamps it at zero.
            _started = Time.fixedTimeAsDouble;
            _playing = true;
            // Hits face the camera; landings face along the camera's level forward.
            var rotation = _hit ? _camera.rotation : Quaternion.LookRotation(Vector3.ProjectOnPlane(_camera.forward, Vector3.up));
            transform.SetPositionAndRotation(confirmedContact ?? feet, rotation);
            _mesh.SetUVs(0, _hit ? _flecks : _leaves);
        }

        void LateUpdate()
        {
            if (!_playing || Time.deltaTime <= 0) return;
            var age = Mathf.Max(0, (float)(Time.timeAsDouble - _started));
            var active = false;
            for (var i = 0; i < Count; i++)
            {
                var n = i * Stride;
                var phase = _variation + i * 2.18f;
                // Flecks from a hit live shorter than leaves from a landing.
                var life = _hit ? .255f + .036f * Mathf.Cos(phase) : .425f + .062f * Mathf.Cos(phase);
                var t = Mathf.Clamp01(age / life);
                // An expired particle collapses to the origin, so its triangles have no area.
                if (t >= 1) { for (var j = 0; j < Stride; j++) _points[n + j] = Vector3.zero; continue; }
                active = true;
                // Grows in quickly, then shrinks away over the last 52% of its life.
                var scale = Mathf.SmoothStep(0, 1, 7 * t) * (1 - Mathf.SmoothStep(0, 1, (t - .48f) / .52f));
                // Even particles go to one side and odd ones to the other; i / 2 gives rows 0, 1
                // and 2.
                var side = i % 2 == 0 ? -1 : 1;
                if (_hit) Fleck(n, i / 2, side, t, phase, scale);
                else Leaf(n, i / 2, side, t, phase, scale, life);
            }
            // Once every particle has expired the burst stops, and LateUpdate returns at once
            // until Present starts another.
            if (!active) { _playing = false; _renderer.enabled = false; return; }
            _mesh.SetVertices(_points, 0, _points.Length, MeshUpdateFlags.DontRecalculateBounds);
            if (!_renderer.enabled) _renderer.enabled = true;
        }

        void Leaf(int n, int row, float sign, float t, float phase, float scale, float lifetime)
        {
            // Rows fan the leaves out at about −0.77, 0 and +0.77 radians around the side
            // direction.
            var angle = (row - 1) * .77f + .16f * Mathf.Sin(phase);
            var across = new Vector3(sign * Mathf.Cos(angle), 0, Mathf.Sin(angle));
            var spread = .22f + (.65f + .105f * Mathf.Sin(phase)) * t * (1.42f - .42f * t);
            // Height 4.905·L²·t(1 − t) follows a body thrown up under 9.81 gravity that lands as
            // the leaf's life L ends. For L = 0.425 it peaks at t = 0.5, about 0.25 above the
            // feet.
            var rise = .025f + 4.905f * lifetime * lifetime * t * (1 - t);
            var centre = across * spread + Vector3.up * rise;
            var drift = .52f * Mathf.Sin(phase + 5 * t) + .36f - .82f * t;
            var axis = across * Mathf.Cos(drift) + Vector3.up * Mathf.Sin(drift);
            var broad = Vector3.Cross(across, Vector3.up);
            var roll = .95f * Mathf.Sin(phase - 5.6f * t);
            // Rolls the leaf's width about its axis, so it tumbles as it falls.
            var side = broad * Mathf.Sin(roll) + Vector3.Cross(broad, axis) * Mathf.Cos(roll);
            var amplitude = (.084f + .017f * Mathf.Sin(phase + 1)) * scale;
            Fold(n, centre, axis * amplitude, side * (.5f * amplitude), .46f);
        }

        void Fleck(int n, int row, float side, float t, float phase, float scale)
        {
            // Flecks fly in the local XY plane, which faces the camera; higher rows aim more
            // steeply.
            var direction = new Vector3(side, .065f + .53f * row + .11f * Mathf.Sin(phase), 0).normalized;
            // The t(2 − t) term slows travel to a stop at t = 1.
            var travel = .285f + (.66f + .075f * Mathf.Cos(phase)) * t * (2 - t);
            // Each fleck drops by 0.138·t² and sits 0.16 toward the camera, because local −Z
            // points at the camera under the camera's rotation.
            var centre = direction * travel + Vector3.up * (.08f - .138f * t * t) + Vector3.back * .16f;
            var across = new Vector3(-direction.y, direction.x, 0);
            var amplitude = (.108f + .024f * Mathf.Sin(phase)) * scale;
            Fold(n, centre, direction * amplitude, across * (.031f * scale), .72f);
        }

        void Fold(int n, Vector3 centre, Vector3 axis, Vector3 side, float shoulder)
        {
            // Six outline vertices around a raised centre vertex.
            _points[n]     = centre - axis;
            _points[n + 1] = centre - .36f * axis - .64f * side;
            _points[n + 2] = centre + shoulder * axis - side;
            _points[n + 3] = centre + axis;
            _points[n + 4] = centre + shoulder * axis + .83f * side;
            _points[n + 5] = centre - .36f * axis + .49f * side;
            // The cross of axis and side lifts the centre out of the plane, giving the particle a
            // shallow ridge rather than a flat shape.
            _points[n + 6] = centre + .19f * axis + Vector3.Cross(axis.normalized, side) * .38f;
        }

        internal void Clear()
        {
            // Leaves the vertex buffer as it is; the next Present restarts the age, and LateUpdate
            // then overwrites it.
            _jump = _playing = false;
            if (_renderer) _renderer.enabled = false;
        }

        void OnDisable() => Clear();

        void OnDestroy()
        {
            // The mesh was created in Awake and is owned here, so it is destroyed with the
            // component.
            if (_mesh) Destroy(_mesh);
        }
    }
}
