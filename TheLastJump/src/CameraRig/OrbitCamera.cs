/*
 * Drives the pivot that a Cinemachine third-person follow camera orbits. Each frame Update turns
 * mouse and stick input into yaw and pitch and turns wheel and zoom input into a target distance,
 * which it eases toward. It places the pivot above a floor height that follows the player only
 * while grounded. Start applies graphics and look options and seeds the floor and distance from
 * the player's pose.
 */
using TheLastJump.Player;
using TheLastJump.Settings;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheLastJump.CameraRig
{
    public sealed class OrbitCamera : MonoBehaviour
    {
        [SerializeField] private FieldInput _input;
        [SerializeField] private PlayerMotor _player;
        [SerializeField] private CinemachineThirdPersonFollow _follow;
        [SerializeField] private Camera _view;
        [SerializeField] private Volume _volume;
        [SerializeField] private float _pitch = 8f;
        [SerializeField] private float _distance = 10.5f;
        [SerializeField] private Vector2 _pitchLimits = new Vector2(-7f, 76f), _zoomLimits = new Vector2(5f, 34f);
        [SerializeField] private float _degreesPerPixel = 0.13f, _degreesPerSecond = 135f, _zoomStep = 1.8f, _zoomPerSecond = 13f, _pivotHeight = 0.95f;
        private MeadowGraphics _graphics; private float _yaw; private Vector2 _sensitivity;
        private float _floor, _currentDistance;

        public Quaternion Heading => Quaternion.Euler(0f, _yaw, 0f);

        internal void FaceMeadow(Vector3 spawn)
        {
            // Spawns on the +Z side face toward −Z; all others face +Z.
            _yaw = spawn.z > 0f ? 180f : 0f;
            _floor = spawn.y; PlacePivot(spawn);
        }

        private void Start()
        {
            _graphics = MeadowGraphics.Apply(Bootstrap.SceneFlow.Options.Graphics, _view, _follow.GetComponent<CinemachineCamera>(), _volume);
            // The look option is a percentage, so 100 gives 1. InvertY flips the vertical sign.
            var look = Bootstrap.SceneFlow.Options.Look * 0.01f; _sensitivity = new Vector2(look, Bootstrap.SceneFlow.Options.InvertY ? -look : look);
            var seed = _player.RenderPose.position; _floor = seed.y; _currentDistance = _distance; PlacePivot(seed);
        }

        private void OnDestroy() => _graphics?.Dispose();

        private void Update()
        {
            // Input handling is skipped when time is paused.
            var dt = Time.deltaTime; if (dt <= 0f) return;
            // Mouse movement is in pixels and the stick is per second. For example, 10 px at look
            // 100 gives 10 × 0.13 = 1.3°.
            var look = _input.MouseDelta * _degreesPerPixel + _input.Stick * (_degreesPerSecond * dt); look.Scale(_sensitivity);
            _yaw = Mathf.Repeat(_yaw + look.x, 360f);
            // Pitch moves opposite to vertical look input, within −7°..76°.
            _pitch = Mathf.Clamp(_pitch - look.y, _pitchLimits.x, _pitchLimits.y);
            var wheel = Mathf.Clamp(_input.Wheel, -1f, 1f);
            _distance = Mathf.Clamp(_distance - wheel * _zoomStep - _input.Zoom * _zoomPerSecond * dt, _zoomLimits.x, _zoomLimits.y);
            // The factor 1 − e^(−14·dt) keeps easing the same at any frame rate. At 60 fps it is
            // about 0.21.
            _currentDistance = Mathf.Lerp(_currentDistance, _distance, 1f - Mathf.Exp(-14f * dt));
            var target = _player.RenderPose.position;
            // The floor is held during jumps, so the pivot does not rise and fall with the player.
            if (_player.Grounded) _floor = Mathf.Lerp(_floor, target.y, 1f - Mathf.Exp(-12f * dt));
            PlacePivot(target);
        }

        private void PlacePivot(Vector3 position)
        {
            position.y = _floor + _pivotHeight;
            transform.SetPositionAndRotation(position, Quaternion.Euler(_pitch, _yaw, 0f));
            _follow.CameraDistance = _currentDistance;
            // The vertical arm is one-eighth of the distance; 10.5 gives about 1.31.
            _follow.VerticalArmLength = _currentDistance * 0.125f;
        }
    }
}
