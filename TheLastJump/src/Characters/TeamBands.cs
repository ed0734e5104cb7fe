/*
 * Places the team badge meshes in the scene and attaches team bands to the couriers. Present is
 * called with a time value; it creates, shows or hides up to three station badges, then bobs each
 * one and turns it toward the camera. Wear keeps one record per player slot. Each record tracks
 * the courier, its right upper-arm bone and a band object whose mesh follows the team. Every
 * object shares one lazily created material and texture, plus meshes cached per team; Dispose
 * destroys all of them.
 */
using System;
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheLastJump.Characters
{
    // Shows the team badges at their stations, turned towards the camera, and
    // fits a team band to each courier's arm.
    internal sealed class TeamBands : IDisposable
    {
        private const string Sleeve = "Team band";
        private const int TeamCount = 3;
        /// <summary>
        /// A fixed rotation of the band relative to the upper-arm bone.
        /// </summary>
        private static readonly Quaternion Pin = Quaternion.LookRotation(new Vector3(0.84f, 0f, -0.54f), Vector3.down);

        private readonly Mesh[] _bands = new Mesh[TeamCount];
        private readonly Transform[] _stations = new Transform[TeamCount];
        /// <summary>
        /// One entry for each of 12 slots. A default entry has no courier and Team 0.
        /// </summary>
        private readonly Wearer[] _wearers = new Wearer[12];
        private readonly Transform _parent;
        private readonly Transform _camera;
        private Material _cloth;
        private Texture2D _palette;
        private bool _disposed;

        private struct Wearer
        {
            public Transform Courier;
            public Transform Arm;
            public MeshFilter Band;
            public int Team;

            public void Release()
            {
                if (Band != null)
                {
                    // Destroy only takes effect later, so the band is hidden first to remove it
                    // from the current frame.
                    Band.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(Band.gameObject);
                }
                // Resets the entry to default, which also sets Team back to 0.
                this = default;
            }
        }

        internal TeamBands(Transform parent, Transform camera)
        {
            _parent = parent;
            _camera = camera;
        }

        /// <summary>
        /// Teams are numbered 1–3 here, but meshes and stations use indices 0–2. The result gives
        /// the ground X and Z.
        /// </summary>
        internal static Vector2 Station(int team)
        {
            switch (team)
            {
                case 1: return new Vector2(-3.5f, -5.7f);
                case 2: return new Vector2(0f, -7.2f);
                case 3: return new Vector2(3.5f, -5.7f);
                default: throw new ArgumentOutOfRangeException(nameof(team));
            }
        }

        internal void Present(int count, float time)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(TeamBands));
            // Accepts only 0, 2 or 3 teams.
            if (count != 0 && count != 2 && count != TeamCount) throw new ArgumentOutOfRangeException(nameof(count));
            var reducedEffects = SceneFlow.Options.ReducedEffects;
            for (var team = 0; team < _stations.Length; team++)
            {
                var station = _stations[team];
                if (team >= count)
                {
                    if (station && station.gameObject.activeSelf) station.gameObject.SetActive(false);
                    continue;
                }
                if (!station)
                {
                    var display = Display(_parent, "Team " + MatchRules.TeamName(team + 1), true);
                    display.sharedMesh = Model(team);
                    station = _stations[team] = display.transform;
                    station.localScale = Vector3.one * 0.47f;
                }
                if (!station.gameObject.activeSelf) station.gameObject.SetActive(true);
                var ground = Station(team + 1);
                // With reduced effects the phase stays at 0, so the badge rests at height 0.92
                // with no sway.
                var phase = reducedEffects ? 0f : time * 2.2f + team * 1.8f;
                var origin = new Vector3(ground.x, 0.92f + 0.055f * Mathf.Sin(phase), ground.y);
                // The flattened camera-to-badge direction becomes the badge's forward. The emblem
                // is modelled on −Z, so it faces the camera.
                var toward = origin - _camera.position;
                var height = -toward.y; toward.y = 0f;
                if (toward.sqrMagnitude < 0.001f) toward = Vector3.forward;
                // Pitch is the camera's elevation angle minus 21°, clamped to −9°..49°. For a
                // camera 5 units above and 5 units away, that gives 45 − 21 = 24°. Yaw and roll
                // sway by ±9° and ±4°.
                station.SetPositionAndRotation(origin, Quaternion.LookRotation(toward) * Quaternion.Euler(
                    Mathf.Clamp(Mathf.Atan2(height, toward.magnitude) * Mathf.Rad2Deg - 21f, -9f, 49f),
                    9f * Mathf.Sin(phase * 0.5f), 4f * Mathf.Sin(phase * 0.8f)));
            }
        }

        internal void Wear(int slot, Transform courier, int team)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(TeamBands));
            if ((uint)slot >= _wearers.Length) throw new ArgumentOutOfRangeException(nameof(slot));
            // Team ranges from 0 to 3, and 0 means no band.
            if ((uint)team > _bands.Length) throw new ArgumentOutOfRangeException(nameof(team));
            ref var wearer = ref _wearers[slot];
            if (courier == null || !courier.gameObject.activeInHierarchy)
            {
                // A slot whose courier is only inactive keeps its band. The band is released when
                // the courier is null or the slot belonged to someone else.
                if (courier == null || wearer.Courier != courier) wearer.Release();
                return;
            }
            if (wearer.Courier != courier || wearer.Arm == null || !wearer.Arm.gameObject.activeInHierarchy)
            {
                wearer.Release();
                // With no material yet and no band requested, there is nothing to build. The entry
                // stays empty, so a later call tries again.
                if (_cloth == null && team == 0) return;
                var animator = courier.GetComponentInChildren<Animator>();
                if (animator == null || !animator.isHuman)
                    throw new InvalidOperationException("Team bands require a humanoid courier.");
                wearer.Courier = courier;
                wearer.Arm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                // A band already parented under this arm with the same name is reused rather than
                // duplicated.
                var existing = wearer.Arm.Find(Sleeve);
                if (existing) wearer.Band = existing.GetComponent<MeshFilter>();
                // Setting Team to −1 forces the mesh and visibility update below.
                wearer.Team = -1;
            }
            // Nothing changes if the team is the same and either no band is needed or the band
            // still exists.
            if (wearer.Team == team && (team == 0 || wearer.Band)) return;
            if (team > 0)
            {
                if (!wearer.Band)
                {
                    wearer.Band = Display(wearer.Arm, Sleeve, false);
                    var transform = wearer.Band.transform;
                    transform.localPosition = Vector3.up * 0.079f; transform.localRotation = Pin;
                    transform.localScale = Vector3.one * 0.118f;
                }
                wearer.Band.sharedMesh = Model(team - 1);
            }
            if (wearer.Band) wearer.Band.gameObject.SetActive(team > 0);
            wearer.Team = team;
        }

        private Mesh Model(int index)
        {
            // Each team's mesh is built once and then shared by its station and every band.
            if (!_bands[index]) _bands[index] = TeamBandMesh.Build(index, MatchRules.TeamName(index + 1));
            return _bands[index];
        }

        private MeshFilter Display(Transform parent, string name, bool station)
        {
            // The material is built the first time any badge or band is displayed. It uses the
            // active pipeline's default shader and URP's base-map and smoothness properties.
            if (!_cloth)
            {
                _palette = TeamBandMesh.Weave();
                _cloth = new Material(GraphicsSettings.currentRenderPipeline.defaultShader) { name = "Team cloth", enableInstancing = true };
                _cloth.SetTexture("_BaseMap", _palette);
                _cloth.SetFloat("_Smoothness", 0.26f);
            }
            var gameObject = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            gameObject.transform.SetParent(parent, false);
            var renderer = gameObject.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _cloth;
            // Bands on arms do not cast shadows, while station badges do.
            if (!station) renderer.shadowCastingMode = ShadowCastingMode.Off;
            return gameObject.GetComponent<MeshFilter>();
        }

        public void Dispose()
        {
            // Calling Dispose again does nothing; any other call after disposal throws.
            if (_disposed) return;
            _disposed = true;
            for (var i = 0; i < _wearers.Length; i++) _wearers[i].Release();
            foreach (var station in _stations) if (station) UnityEngine.Object.Destroy(station.gameObject);
            foreach (var band in _bands) if (band) UnityEngine.Object.Destroy(band);
            if (_cloth) UnityEngine.Object.Destroy(_cloth);
            if (_palette) UnityEngine.Object.Destroy(_palette);
        }
    }
}
