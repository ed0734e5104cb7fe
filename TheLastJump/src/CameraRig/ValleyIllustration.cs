/*
 * Applies graphics options once in Start (turf activity, shadow alpha, flower detail range), then
 * each LateUpdate fades flowers by distance from the projected feet and eases tall sprites toward
 * 30% alpha when they cover the runner. Flowers are recomputed only on the first frame or after
 * the feet move at least one unit in view space, while tall sprites are checked every frame.
 */
using TheLastJump.Player;
using TheLastJump.Settings;
using TheLastJump.Bootstrap;
using UnityEngine;

namespace TheLastJump.CameraRig
{
    /// <summary>
    /// Fades flower sprites beyond the detail range and pales the tall-growth
    /// sprites standing between the camera and the courier so the meadow
    /// can't occlude her.
    /// </summary>
    public sealed class ValleyIllustration : MonoBehaviour
    {
        [SerializeField] private PlayerMotor _motor;
        [SerializeField] private SpriteRenderer[] _tall;
        [SerializeField] private SpriteRenderer[] _shade;
        [SerializeField] private Transform _flowers;
        [SerializeField] private MeshRenderer _turf;

        SpriteRenderer[] _flowerSprites;
        float _detailRange;
        Vector3 _lastPosition;
        bool _refresh = true;

        void Start()
        {
            GraphicsOptions graphics = SceneFlow.Options.Graphics;
            MaterialPropertyBlock properties = new();
            properties.SetFloat("_Activity", SceneFlow.Options.ReducedEffects
                ? 0f : graphics.Effects / 3f);
            _turf.SetPropertyBlock(properties);
            // Shadows 0 hides shade sprites, 1 scales their alpha by 0.55, and higher keeps it.
            float strength = graphics.Shadows switch
            {
                0 => 0f,
                1 => .55f,
                _ => 1f
            };
            foreach (SpriteRenderer shade in _shade)
            {
                shade.enabled = strength > 0f;
                Color colour = shade.color;
                colour.a *= strength;
                shade.color = colour;
            }
            _flowerSprites = _flowers.GetComponentsInChildren<SpriteRenderer>();
            // A Distance of 2 gives 48 units.
            _detailRange = 24f + 12f * graphics.Distance;
        }

        void LateUpdate()
        {
            Vector3 feet = _motor.RenderPose.position;
            Vector3 view = MeadowPlane.Ground(feet);
            if (_refresh || (view - _lastPosition).sqrMagnitude >= 1f)
            {
                _refresh = false;
                _lastPosition = view;
                foreach (SpriteRenderer flower in _flowerSprites)
                {
                    float distance = Vector3.Distance(flower.transform.position, view);
                    Color colour = flower.color;
                    // Alpha stays 1 up to the detail range and falls to 0 over the next 5 units:
                    // with range 48, distance 50.5 gives 0.5.
                    colour.a = Mathf.Clamp01((_detailRange + 5f - distance) / 5f);
                    // Fully faded flowers are disabled, not just transparent.
                    flower.enabled = colour.a > 0f;
                    flower.color = colour;
                }
            }

            // Projected point above the courier's feet, tested against each
            // tall sprite in front of her.
            Vector3 seam = MeadowPlane.Project(MeadowPlane.AboveGround(feet))
                           + Vector3.up * 1.95f;
            foreach (SpriteRenderer grass in _tall)
            {
                Bounds bounds = grass.bounds;
                Color colour = grass.color;
                // A tall sprite pales only when it sorts in front of the runner, overlaps the seam
                // point horizontally with some slack, and the seam lies between its bottom and a
                // little above its top.
                float target = grass.sortingOrder > MeadowPlane.Order(feet.z)
                               && Mathf.Abs(bounds.center.x - seam.x) < bounds.extents.x * .85f + .43f
                               && seam.y < bounds.max.y + .54f && seam.y >= bounds.min.y ? .30f : 1f;
                if (!Mathf.Approximately(target, colour.a))
                {
                    // At 6 per second, fading from 1 to 0.3 takes about 0.12 seconds.
                    colour.a = Mathf.MoveTowards(colour.a, target, Time.deltaTime * 6f);
                    grass.color = colour;
                }
            }
        }
    }
}
