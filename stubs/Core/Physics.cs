// Stand-in for the engine (Unity physics): axis-aligned box colliders, ray casts against them, a character controller
// that slides on their tops, and a plain Rigidbody.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual bool Cast(Ray ray, float max, out RaycastHit hit) { hit = default; return false; }
    }

    /// <summary>An axis-aligned box around its transform's position (rotation is not applied).</summary>
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds => new(transform.position + Vector3.Scale(transform.lossyScale, center), Vector3.Scale(transform.lossyScale, size));
        /// <summary>
        /// A ray that starts inside the box hits it at distance 0 with a zero normal, while Unity's
        /// raycasts do not detect a collider that contains the ray's origin.
        /// </summary>
        internal override bool Cast(Ray ray, float max, out RaycastHit hit)
        {
            hit = default; var b = bounds; float near = 0f, far = max; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i], lo = b.min[i], hi = b.max[i];
                if (Mathf.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d, s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > near) { near = t1; axis = i; sign = s; }
                far = Mathf.Min(far, t2);
                if (near > far) return false;
            }
            var normal = Vector3.zero; if (axis >= 0) normal[axis] = sign;
            hit = new RaycastHit { point = ray.GetPoint(near), distance = near, normal = normal, collider = this };
            return true;
        }
    }

    public static partial class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hit = default; bool found = false;
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                if (c.Cast(ray, maxDistance, out var h) && (!found || h.distance < hit.distance)) { hit = h; found = true; }
            }
            return found;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hit, maxDistance, layerMask, query);
        /// <summary>
        /// All layers are tested here, while Unity's overload uses Physics.DefaultRaycastLayers,
        /// which leaves out the Ignore Raycast layer.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Raycast(ray, out hit, maxDistance, ~0);
    }

    /// <summary>Moves its transform; lands on the top of box colliders below it and reports the flags.</summary>
    public partial class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public float skinWidth { get; set; } = 0.08f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        /// <summary>
        /// Only the tops of enabled, non-trigger box colliders stop the motion. Walls and ceilings
        /// are passed through, and Sides or Above are never set, unlike Unity's controller, which
        /// resolves those contacts.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            var start = transform.position; var target = start + motion; var flags = CollisionFlags.None;
            float bottom = center.y - height / 2f;
            foreach (var box in FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if (!box.enabled || box.isTrigger) continue;
                var b = box.bounds;
                if (target.x < b.min.x - radius || target.x > b.max.x + radius || target.z < b.min.z - radius || target.z > b.max.z + radius) continue;
                float feetBefore = start.y + bottom, feetAfter = target.y + bottom;
                if (feetBefore >= b.max.y - stepOffset && feetAfter <= b.max.y + 1e-4f) { target.y = b.max.y - bottom; flags |= CollisionFlags.Below; }
            }
            transform.position = target;
            velocity = Time.deltaTime > 0f ? (target - start) / Time.deltaTime : Vector3.zero;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }
    }

    public partial class Rigidbody : Component { }

    public partial struct LayerMask
    {
        static readonly System.Collections.Generic.List<string> Names = new() { "Default" };
        /// <summary>Layer names are numbered in the order they are first asked for.</summary>
        public static int NameToLayer(string name) { int i = Names.IndexOf(name); if (i < 0) { Names.Add(name); i = Names.Count - 1; } return i; }
        public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
    }
}
