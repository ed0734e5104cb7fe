/*
 * Shows the floating badges above the four stations. Each has a hidden mesh object made up front.
 * `Present` is called per station with the kind on offer and a time value. It swaps mesh and
 * material only when the offer changes, then bobs the badge and turns it to face away from the
 * camera.
 */
using UnityEngine;

namespace TheLastJump.PowerUps
{
    sealed class PowerUpView
    {
        readonly PowerUpSettings _settings;
        readonly Transform _camera;
        readonly MeshFilter[] _stands = new MeshFilter[PowerUpField.SpawnCount];
        /// <summary>
        /// Starts as `None`, which matches the hidden objects.
        /// </summary>
        readonly PowerUpKind[] _shown = new PowerUpKind[PowerUpField.SpawnCount];

        public PowerUpView(PowerUpSettings settings, Transform camera, Transform parent)
        {
            _settings = settings;
            _camera = camera;
            for (int i = 0; i < _stands.Length; i++)
            {
                var root = new GameObject(
                    $"Badge {i + 1}", typeof(MeshFilter), typeof(MeshRenderer));
                root.transform.SetParent(parent, false);
                root.transform.position = _settings.Position(i);
                _stands[i] = root.GetComponent<MeshFilter>();
                root.SetActive(false);
            }
        }

        public void Present(int index, PowerUpKind offered, float seconds)
        {
            var stand = _stands[index];
            if (_shown[index] != offered)
            {
                _shown[index] = offered;
                if (offered != PowerUpKind.None)
                {
                    var model = _settings.Model(offered);
                    // The model must carry a `MeshFilter` and a `MeshRenderer`; their shared mesh
                    // and material are reused, not copied.
                    stand.sharedMesh = model.GetComponent<MeshFilter>().sharedMesh;
                    stand.GetComponent<MeshRenderer>().sharedMaterial =
                        model.GetComponent<MeshRenderer>().sharedMaterial;
                }
                stand.gameObject.SetActive(offered != PowerUpKind.None);
            }
            if (offered == PowerUpKind.None) return;
            // The per-station offset of 1.6 radians keeps neighbouring badges from bobbing in
            // step.
            float bob = seconds * 2.8f + index * 1.6f;
            var at = _settings.Position(index) +
                Vector3.up * (_settings.BobDistance * Mathf.Sin(bob));
            var facing = at - _camera.position;
            // When the camera is within 0.1 units, no facing is computed and the badge keeps its
            // last pose.
            if (facing.sqrMagnitude < 0.01f) return;

            // Badge is turned along the camera's line of sight with a small swing.
            var back = Quaternion.LookRotation(facing, Vector3.up);
            var swing = Quaternion.Euler(
                0, 15 * Mathf.Sin(bob * 0.58f), 5 * Mathf.Sin(bob * 0.81f));
            stand.transform.SetPositionAndRotation(at, back * swing);
        }
    }
}
