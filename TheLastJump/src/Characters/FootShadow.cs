/*
 * Each LateUpdate casts a ray down from just above the parent's position against the ground mask.
 * On a hit, it lays this patch on the surface and sets its scale and tint alpha from the height
 * above the floor.
 */
using UnityEngine;

namespace TheLastJump.Characters
{
    /// <summary>A soft contact shadow on the floor below the courier: its oval tightens and darkens as the
    /// courier nears the floor, and it hides when no floor is found below or the surface hit is too steep.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    [DisallowMultipleComponent]
    internal sealed class FootShadow : MonoBehaviour
    {
        static readonly int Tint = Shader.PropertyToID("_BaseColor");
        [SerializeField] LayerMask _ground;
        Transform _feet;
        MeshRenderer _patch;
        MaterialPropertyBlock _properties;

        void Awake()
        {
            // The parent supplies the feet position and facing, so this component must sit under
            // the courier.
            _feet = transform.parent;
            _patch = GetComponent<MeshRenderer>();
            _properties = new MaterialPropertyBlock();
        }

        void LateUpdate()
        {
            var feet = _feet.position;
            // Starting 0.15 above the feet still finds a floor the feet sink into; a normal y
            // below 0.65, roughly 49 degrees of slope, counts as too steep.
            if (!Physics.Raycast(feet + .15f * Vector3.up, Vector3.down, out var floor, 4.2f, _ground,
                    QueryTriggerInteraction.Ignore) || floor.normal.y < .65f)
            {
                _patch.enabled = false;
                return;
            }
            float height = Mathf.Max(0f, feet.y - floor.point.y);
            // Example: height 0.95 gives near 0.5, scale (1.41, 1.19) and alpha 0.40 times weight;
            // at height 0 the alpha is 0.53.
            float near = Mathf.Clamp01(height / 1.9f);
            // Fades out smoothly between two and four units above the floor.
            float weight = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2f, 4f, height));
            // The 0.04 lift along the normal keeps the patch off the surface; it faces into the
            // floor with its up axis following the courier's facing.
            transform.SetPositionAndRotation(floor.point + .04f * floor.normal,
                Quaternion.LookRotation(-floor.normal, _feet.forward));
            transform.localScale = new Vector3(1.18f + .46f * near, .88f + .62f * near, 1f);
            _properties.SetColor(Tint, new Color(.035f, .059f, .09f, (.53f - .26f * near) * weight));
            // The property block tints this renderer without instantiating its material.
            _patch.SetPropertyBlock(_properties);
            _patch.enabled = true;
        }
    }
}
