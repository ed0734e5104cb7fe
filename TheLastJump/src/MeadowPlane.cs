/*
 * Maps valley positions into a flat 2.5D screen plane: ground points keep east as X and squeeze
 * north by Depth into Y, while Project also raises lift by Elevation, and Unproject reverses only
 * the ground squeeze. Surface raycasts the Ground layer for deck height, and AboveGround subtracts
 * it so Project sees only height over the local deck. Order turns north into a sorting order so
 * farther actors draw behind nearer ones.
 */
using UnityEngine;

namespace TheLastJump
{
    /// <summary>
    /// Converts valley coordinates into the 2.5D camera. World X remains east;
    /// modeled Z becomes the screen's receding axis. Lifted display Y also
    /// receives depth so the jumping courier slides along that same hillside.
    /// </summary>
    public static class MeadowPlane
    {
        public const float Depth = 0.6f;
        public const float Elevation = 2.12f;

        public const int GroundOrder = -8000;
        public const int ShadowOrder = -5000; // camera overlay; always above ground
        public const int EffectOrder = 5000;

        /// <summary>
        /// For example, Ground(10, 20) gives (10, 12, 0), since 20 × 0.6 = 12.
        /// </summary>
        public static Vector3 Ground(float east, float north) => new(east, north * Depth, 0f);
        public static Vector3 Ground(Vector3 world) => Ground(world.x, world.z);
        /// <summary>
        /// Projects a camera-local offset (east, modelled up, lift above the
        /// model). Lift raises the point on screen by the elevation factor.
        /// </summary>
        public static Vector3 Project(Vector3 offset) =>
            new(offset.x, offset.z * Depth + offset.y * Elevation, 0f);

        /// <summary>
        /// Divides Y by Depth, so (10, 12) returns (10, 20).
        /// </summary>
        public static Vector2 Unproject(Vector3 point) => new(point.x, point.y / Depth);

        /// <summary>Sorting order for actors, the way the valley's sprites see them.</summary>
        public static int Order(float north) => -Mathf.RoundToInt(north * 24f);

        static class GroundLayers
        {
            internal static readonly int Value = LayerMask.GetMask("Ground");
        }

        /// <summary>
        /// World Y of the tile deck below — 0 in the open valley.
        /// </summary>
        public static float Surface(Vector3 position)
        {
            // The ray starts at height 70 and reaches 150 down, so decks between 70 and −80 are
            // found.
            Ray ray = new(new Vector3(position.x, 70f, position.z), Vector3.down);
            if (Physics.Raycast(ray, out RaycastHit hit, 150f,
                GroundLayers.Value, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }

            return 0f;
        }

        /// <summary>Projection target: height above the ground, for any obstacle.</summary>
        public static Vector3 AboveGround(Vector3 position)
        {
            // Clamped at zero so a point below its deck never projects downward.
            position.y = Mathf.Max(0f, position.y - Surface(position));
            return position;
        }
    }
}
