/*
 * OnEnable checks that every serialized reference is set and that five skinned meshes each expose
 * three named blend shapes. It records the head and ear rest poses and creates a KeeperMotion; any
 * failure logs an error and disables the component. LateUpdate feeds KeeperMotion the session's
 * visible values and the direction from the head to a point above the player, in this object's
 * local space. It then writes the outputs as blend-shape weights, a head offset and rotation, ear
 * rolls and eye shapes. OnDisable returns shapes and transforms to their captured rest values.
 */
using TheLastJump.Bootstrap;
using UnityEngine;

namespace TheLastJump.Characters
{
    /// <summary>Drives the keeper's blend shapes, head, ears and eyes from the session and the player's position.</summary>
    [DisallowMultipleComponent]
    public sealed class KeeperAnimator : MonoBehaviour
    {
        [SerializeField] MeadowSession _session;
        [SerializeField] Transform _player;
        [SerializeField] Transform _torso;
        [SerializeField] Transform _head;
        [SerializeField] Transform _leftEar;
        [SerializeField] Transform _rightEar;
        [SerializeField] Transform _leftEye;
        [SerializeField] Transform _rightEye;
        [SerializeField] bool _answersNod;
        Shapes _body;
        Shapes _arms;
        Shapes _face;
        Shapes _eyesLeft;
        Shapes _eyesRight;
        KeeperMotion _motion;
        Vector3 _headPosition;
        Quaternion _headRotation;
        Quaternion _leftEarRotation;
        Quaternion _rightEarRotation;

        void OnEnable()
        {
            if (_session == null || _player == null || _torso == null || _head == null ||
                _leftEar == null || _rightEar == null || _leftEye == null || _rightEye == null)
            {
                Debug.LogError("KeeperAnimator needs the session, player and all six movable parts.", this);
                enabled = false;
                return;
            }
            // The arms mesh is found as a child named Arms, not serialized. Disabling here runs
            // OnDisable while _motion is still null, so nothing half-bound is restored.
            if (!Shapes.Bind(_torso, "Lift", "Sway", "Flutter", out _body) ||
                !Shapes.Bind(transform.Find("Arms"), "Lift", "Sway", "Pull", out _arms) ||
                !Shapes.Bind(_head, "Smile", "Brow", "Concern", out _face) ||
                !Shapes.Bind(_leftEye, "Look", "Down", "Blink", out _eyesLeft) ||
                !Shapes.Bind(_rightEye, "Look", "Down", "Blink", out _eyesRight))
            {
                Debug.LogError("KeeperAnimator needs the torso, arm, eye and face poses from the keeper FBX.", this);
                enabled = false;
                return;
            }
            // Rest poses are captured on each enable after OnDisable has restored them, so offsets
            // never build up.
            _headPosition = _head.localPosition;
            _headRotation = _head.localRotation;
            _leftEarRotation = _leftEar.localRotation;
            _rightEarRotation = _rightEar.localRotation;
            // The second argument is the x component of world forward expressed in this object's
            // local space.
            _motion = new KeeperMotion(_answersNod,
                transform.InverseTransformDirection(Vector3.forward).x);
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            // Aiming 1.32 above the player's pivot, in local space, keeps the direction
            // independent of how the keeper is turned.
            var point = _player.position + 1.32f * Vector3.up;
            var local = transform.InverseTransformDirection(point - _head.position);
            _motion.Step(dt, Time.time, _session.VisibleState, _session.CountdownAge, _session.VisibleSwing,
                local, _session.VisibleJumps, _session.VisibleHits, _session.TalkingToKeeper(transform.position.x),
                SceneFlow.Options.ReducedEffects);
            // Lift and Sway drive both the body and the arms; Set scales each 0–1 value to a 0–100
            // weight.
            _body.Set(_motion.Lift, _motion.Sway, _motion.Flutter);
            _arms.Set(_motion.Lift, _motion.Sway, _motion.Pull);
            _face.Set(_motion.Smile, _motion.Brow, _motion.Concern);
            // Example: Sway 1 and Lift 0.5 add (0.155, 0.0597, -0.0415) to the head's rest
            // position.
            var additive = new Vector3(.155f * _motion.Sway, .11932f * _motion.Lift, -.083f * _motion.Lift);
            _head.SetLocalPositionAndRotation(_headPosition + additive,
                _headRotation * Quaternion.Euler(_motion.HeadAngles));
            // Each ear rolls about its local z axis from its rest rotation.
            _leftEar.localRotation = _leftEarRotation * Quaternion.Euler(0f, 0f, _motion.LeftEar);
            _rightEar.localRotation = _rightEarRotation * Quaternion.Euler(0f, 0f, _motion.RightEar);
            _eyesLeft.Set(_motion.Look.x, _motion.Look.y, _motion.Blink);
            _eyesRight.Set(_motion.Look.x, _motion.Look.y, _motion.Blink);
        }

        void OnDisable()
        {
            // A null motion means enabling never finished or this already ran, so there is nothing
            // to restore.
            if (_motion == null) return;
            _motion = null;
            _body.Restore();
            _arms.Restore();
            _face.Restore();
            // Unity's null check skips transforms that have been destroyed.
            if (_head != null) _head.SetLocalPositionAndRotation(_headPosition, _headRotation);
            if (_leftEar != null) _leftEar.localRotation = _leftEarRotation;
            if (_rightEar != null) _rightEar.localRotation = _rightEarRotation;
            _eyesLeft.Restore();
            _eyesRight.Restore();
        }

        /// <summary>
        /// Three blend-shape indices on one renderer, plus their weights at bind time.
        /// </summary>
        readonly struct Shapes
        {
            readonly SkinnedMeshRenderer _renderer;
            readonly int _a, _b, _c;
            readonly Vector3 _rest;

            Shapes(SkinnedMeshRenderer renderer, int a, int b, int c)
            {
                _renderer = renderer;
                _a = a;
                _b = b;
                _c = c;
                // Rest weights are kept in the renderer's raw 0–100 range, so Restore writes them
                // unscaled, unlike Set.
                _rest = new Vector3(renderer.GetBlendShapeWeight(a), renderer.GetBlendShapeWeight(b),
                    renderer.GetBlendShapeWeight(c));
            }

            internal static bool Bind(Transform part, string a, string b, string c, out Shapes shapes)
            {
                shapes = default;
                // A missing part, renderer, mesh or any of the three names returns false with
                // default shapes.
                if (part == null || !part.TryGetComponent<SkinnedMeshRenderer>(out var renderer)) return false;
                var mesh = renderer.sharedMesh;
                if (mesh == null) return false;
                int ai = mesh.GetBlendShapeIndex(a), bi = mesh.GetBlendShapeIndex(b), ci = mesh.GetBlendShapeIndex(c);
                if (ai < 0 || bi < 0 || ci < 0) return false;
                shapes = new Shapes(renderer, ai, bi, ci);
                return true;
            }

            internal void Set(float a, float b, float c)
            {
                _renderer.SetBlendShapeWeight(_a, a * 100f);
                _renderer.SetBlendShapeWeight(_b, b * 100f);
                _renderer.SetBlendShapeWeight(_c, c * 100f);
            }

            internal void Restore()
            {
                // Default shapes have no renderer, so Restore does nothing for a failed Bind.
                if (_renderer == null) return;
                _renderer.SetBlendShapeWeight(_a, _rest.x);
                _renderer.SetBlendShapeWeight(_b, _rest.y);
                _renderer.SetBlendShapeWeight(_c, _rest.z);
            }
        }
    }
}
