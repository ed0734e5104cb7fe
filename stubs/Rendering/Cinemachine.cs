// Stand-in for the engine (Cinemachine): virtual cameras hold a lens and a pose; the brain on the real camera copies the live one's pose and lens in LateUpdate.
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public enum OverrideModes { None, Orthographic, Perspective, Physical }
        public float FieldOfView, OrthographicSize, NearClipPlane, FarClipPlane;
        public OverrideModes ModeOverride;
        public static LensSettings Default => new() { FieldOfView = 40f, OrthographicSize = 10f, NearClipPlane = 0.1f, FarClipPlane = 5000f };
    }

    public class CinemachineCamera : MonoBehaviour
    {
        public LensSettings Lens = LensSettings.Default;
        public Transform Follow;
        public int Priority;

        /// <summary>A third-person follow on the same object places the camera from its target first.</summary>
        internal void UpdatePose()
        {
            if (TryGetComponent(out CinemachineThirdPersonFollow body) && body.enabled && Follow) body.Place(transform, Follow);
        }
    }

    public class CinemachineThirdPersonFollow : MonoBehaviour
    {
        public float CameraDistance = 2f, VerticalArmLength = 0.4f;

        /// <summary>Raises the arm above the target, then backs off along the target's facing by the camera distance.</summary>
        internal void Place(Transform camera, Transform target)
        {
            var rotation = target.rotation;
            var hand = target.position + Vector3.up * VerticalArmLength;
            camera.SetPositionAndRotation(hand - rotation * Vector3.forward * CameraDistance, rotation);
        }
    }

    [RequireComponent(typeof(Camera))]
    public class CinemachineBrain : MonoBehaviour
    {
        /// <summary>The live virtual camera: the enabled one with the highest priority, earliest first on ties.</summary>
        public CinemachineCamera ActiveVirtualCamera
        {
            get
            {
                CinemachineCamera best = null;
                foreach (var c in FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && (best == null || c.Priority > best.Priority)) best = c;
                return best;
            }
        }

        void LateUpdate()
        {
            var live = ActiveVirtualCamera;
            if (!live) return;
            live.UpdatePose();
            transform.SetPositionAndRotation(live.transform.position, live.transform.rotation);
            var camera = GetComponent<Camera>();
            var lens = live.Lens;
            if (lens.ModeOverride == LensSettings.OverrideModes.Orthographic) camera.orthographic = true;
            else if (lens.ModeOverride == LensSettings.OverrideModes.Perspective) camera.orthographic = false;
            camera.fieldOfView = lens.FieldOfView;
            camera.orthographicSize = lens.OrthographicSize;
            camera.nearClipPlane = lens.NearClipPlane;
            camera.farClipPlane = lens.FarClipPlane;
        }
    }
}
