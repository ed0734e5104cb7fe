/*
 * Drives an orthographic Cinemachine camera around the runner: Start applies graphics and look
 * options and marks the rig ready, FaceMeadow resets zoom and pan, and Update eases size toward a
 * wheel- and key-driven target, builds a clamped pan offset from drag and stick input, then calls
 * Frame. Frame puts the rig on the projected feet, places the virtual camera at an offset blended
 * by zoom level, and writes the lens size.
 */
using TheLastJump.Player;
using TheLastJump.Settings;
using TheLastJump.Bootstrap;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheLastJump.CameraRig
{
    /// <summary>
    /// The camera is an orthographic 2.5D operator: a natural-size top-down
    /// base with the gentle oblique that makes side walls and the courier
    /// read as miniature props. Elevation remains pure display depth:
    /// world/tile/pathfinding height is unchanged.
    /// </summary>
    public sealed class MeadowCamera : MonoBehaviour
    {
        [SerializeField] private FieldInput _input;
        [SerializeField] private PlayerMotor _player;
        [SerializeField] private CinemachineCamera _follow;
        [SerializeField] private Camera _view;
        [SerializeField] private Volume _volume;
        [SerializeField, Min(1f)] private float _halfWidth = 28f;
        [SerializeField, Min(1f)] private float _minSize = 5.2f;
        [SerializeField, Min(1f)] private float _maxSize = 24f;

        MeadowGraphics _graphics;
        Vector2 _pan;
        Vector2 _drag;
        Vector2 _sensitivity;
        float _size;
        float _targetSize;
        float _aspect;
        bool _ready;

        public Quaternion Heading => Quaternion.identity;
        public float Size => _size;
        public Vector2 Pan => _pan;

        void Start()
        {
            _graphics = MeadowGraphics.Apply(SceneFlow.Options.Graphics, _view, _follow, _volume);
            // A Look option of 100 gives 1; InvertY flips only the vertical pan.
            float sensitivity = SceneFlow.Options.Look * 0.01f;
            _sensitivity = new Vector2(sensitivity,
                SceneFlow.Options.InvertY ? -sensitivity : sensitivity);
            _follow.Lens.ModeOverride = LensSettings.OverrideModes.Orthographic;
            _view.orthographic = true;
            _ready = true;
            FaceMeadow(_player.transform.position);
        }

        /// <summary>Reset to the overview framing around a spawn point.</summary>
        internal void FaceMeadow(Vector3 spawn)
        {
            // Calls before Start are ignored, so the reset framing only happens once the lens is
            // orthographic.
            if (!_ready)
            {
                return;
            }
            _aspect = _view.aspect;
            _size = _targetSize = Overview();
            _pan = _drag = Vector2.zero;
            Frame(spawn);
        }

        /// <summary>
        /// Fits _halfWidth units across: width 28 at aspect 16/9 gives 15.75, kept between 13.4 and
        /// _maxSize; aspect is floored at 0.5.
        /// </summary>
        float Overview() =>
            Mathf.Clamp(_halfWidth / Mathf.Max(.5f, _view.aspect), 13.4f, _maxSize);

        void OnDestroy() => _graphics?.Dispose();

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f || _input.MenuOpen)
            {
                return;
            }
            if (!Mathf.Approximately(_aspect, _view.aspect))
            {
                // Keeps horizontal extent when the aspect changes: size 15.75 at 16/9 becomes 21
                // at 4/3.
                _targetSize = Mathf.Clamp(_targetSize * _aspect / _view.aspect, _minSize, _maxSize);
                _aspect = _view.aspect;
            }
            float wheel = Mathf.Clamp(_input.Wheel, -1f, 1f);
            // Each wheel notch multiplies size by exp(−0.125) ≈ 0.88, and held zoom input shrinks
            // it continuously at rate 1.15 per second.
            _targetSize = Mathf.Clamp(
                _targetSize * Mathf.Exp(-wheel * 0.125f - _input.Zoom * 1.15f * dt),
                _minSize, _maxSize);
            _size = Mathf.Lerp(_size, _targetSize, 1f - Mathf.Exp(-16f * dt));

            if (_input.Panning && !_input.PowerHeld)
            {
                // Drag moves opposite to the mouse; 2·size/pixelHeight turns pixels into world
                // units because an orthographic view spans 2·size vertically.
                _drag = Vector2.ClampMagnitude(_drag - _input.MouseDelta * (
                    2f * _size / Mathf.Max(1, _view.pixelHeight)), _size * .72f);
            }
            else
            {
                // Releasing pan drops the drag, and the easing below glides the view back to the
                // runner.
                _drag = Vector2.zero;
            }

            Vector2 stick = _input.PowerHeld ? Vector2.zero : _input.Stick * (.54f * _size);
            Vector2 target = Vector2.Scale(_drag + stick, _sensitivity);
            target = Vector2.ClampMagnitude(target, _size * .72f);
            _pan = Vector2.Lerp(_pan, target, 1f - Mathf.Exp(-11f * dt));
            Frame(_player.RenderPose.position);
        }

        void Frame(Vector3 feet)
        {
            Vector3 view = MeadowPlane.Ground(feet);
            transform.SetPositionAndRotation(view, Quaternion.identity);

            float telephoto = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(_minSize, Overview(), _size));
            // border is 1 within 12 east and 16 north of the origin and fades to 0 by 30 and 34;
            // telephoto is 0 at minimum size and 1 at overview size.
            float border = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(30f, 12f, Mathf.Abs(feet.x)))
                * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(34f, 16f, Mathf.Abs(feet.z)));
            // Near the middle of the meadow, pull the zoomed-out framing
            // toward its centre.
            Vector3 sceneCenter = new(
                Mathf.Clamp(-view.x, -6f, 6f),
                Mathf.Clamp(-view.y, -7f, 7f), 0f);
            view += sceneCenter * (border * telephoto);
            view.y += Mathf.Lerp(1.65f, 2.45f, telephoto);
            view += (Vector3)_pan;
            // Z of −40 keeps the camera in front of the sprite plane at Z 0.
            view.z = -40f;
            _follow.transform.SetPositionAndRotation(view, Quaternion.identity);
            _follow.Lens.OrthographicSize = _size;
        }
    }
}
