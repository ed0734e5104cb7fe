/*
 * Keeps a player's trick-aiming state and turns a pointer ray into a ground offset along the
 * player's forward direction, limited to the trick range.
 */
using UnityEngine;

namespace TheLastJump.PowerUps
{
    sealed class TrickAiming
    {
        static readonly int Ground = LayerMask.GetMask("Ground");

        readonly Camera _camera;
        readonly TrickTuning _tuning;
        uint _aiming;

        /// <summary>
        /// A zero `_aiming` means not aiming; `Cancel` returns to that state.
        /// </summary>
        internal bool Active => _aiming != 0;
        internal bool HasTarget { get; private set; }
        internal TrickCast Preview { get; private set; }

        internal TrickAiming(Camera camera, TrickTuning tuning)
        {
            _camera = camera;
            _tuning = tuning;
        }

        internal void Cancel()
        {
            _aiming = 0;
            HasTarget = false;
        }

        internal static Vector2 GroundAim(
            Ray ray, Vector3 feet, Vector2 forward, float range)
        {
            // A ray that is level or points up cannot reach the ground, so full range is used.
            if (ray.direction.y >= -0.001f)
                return forward * range;
            // When the ray hits nothing, its crossing with the horizontal plane at feet height is
            // used instead.
            float distance = Physics.Raycast(
                ray, out var gesture, 100, Ground, QueryTriggerInteraction.Ignore)
                ? gesture.distance
                : (feet.y - ray.origin.y) / ray.direction.y;
            var ground = TrickRules.Flat(ray.GetPoint(distance) - feet);
            // Only the forward part of the hit counts. Points behind the player clamp to 0, and
            // points beyond reach clamp to `range`.
            float ahead = Mathf.Clamp(Vector2.Dot(forward, ground), 0, range);
            return forward * ahead;
        }
    }
}
