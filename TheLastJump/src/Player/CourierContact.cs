/*
 * Pushes overlapping players apart in the horizontal plane, treating them as upright shapes whose
 * touching width shrinks as their heights stop overlapping. Separate resolves a pair, and Swept
 * catches pairs that passed through each other within a step. Predict moves only the local player
 * back.
 */
using UnityEngine;

namespace TheLastJump.Player
{
    // Pairwise personal-space solve. The overlap is split by how far each player moved into it.
    internal static class CourierContact
    {
        static Vector3 Flat(Vector3 value) => new Vector3(value.x, 0, value.z);
        static float Width(PlayerMotor a, PlayerMotor b, float height)
        {
            // With radii summing to 0.8, if b stands 1.5 above a, whose Height is 2: reach = 0.8 +
            // 1.5 − 2 = 0.3 and width = √(0.64 − 0.09) ≈ 0.74. At 2 above, the width is 0 and
            // there is no contact.
            float touch=a.Radius+b.Radius, reach=Mathf.Max(0,touch+(height>=0 ? height-a.Height : -height-b.Height));
            return Mathf.Sqrt(Mathf.Max(0,touch*touch-reach*reach));
        }
        internal static bool Swept(PlayerMotor a, PlayerMotor b, Vector3 start)
        {
            Vector3 finish = b.transform.position-a.transform.position; Vector3 delta = Flat(finish-start);
            // Finds the point of closest approach on the relative path from start to finish,
            // clamped to the step, and tests the overlap there.
            float time = delta.sqrMagnitude > .000001f ? Mathf.Clamp01(-Vector3.Dot(start,delta)/delta.sqrMagnitude) : 1;
            Vector3 at = Vector3.Lerp(start,finish,time); float width = Width(a,b,at.y); return width > 0 && Flat(at).sqrMagnitude <= width*width;
        }
        internal static void Predict(PlayerMotor local, Vector3 before, Vector3 peer)
        {
            Vector3 relative = peer-local.transform.position; float width = Width(local,local,relative.y), flat = Flat(relative).magnitude; if (flat >= width) return;
            Vector3 away = Flat(peer-before).normalized; float stepped = Vector3.Dot(local.transform.position-before,away); if (stepped <= 0) return;
            // Undoes at most the local player's own advance toward the peer, reduced by its
            // IdlePushShare.
            local.Nudge(-away*(Mathf.Min(width-flat,stepped)*(1-local.IdlePushShare)));
        }
        internal static void Separate(PlayerMotor a, PlayerMotor b, Vector3 fromA, Vector3 fromB)
        {
            Vector3 delta = b.transform.position-a.transform.position; float width = Width(a,b,delta.y); if (width <= 0) return;
            Vector3 horizontal = Flat(delta), step = Flat(fromB-fromA); float distance = horizontal.magnitude;
            // crossed means the pair swapped sides during the step. It counts only if Swept
            // confirms that they touched on the way through.
            bool crossed = Vector3.Dot(horizontal,step) < 0 && step.sqrMagnitude > .001f; if (crossed && !Swept(a,b,fromB-fromA)) return; if (distance >= width && !crossed) return;
            Vector3 pressed = crossed ? step.normalized : distance > .0001f ? horizontal/distance : step.sqrMagnitude > .0001f ? step.normalized : Vector3.right;
            float penetration = width-Vector3.Dot(horizontal,pressed), aPath = Mathf.Max(0,Vector3.Dot(a.transform.position-fromA,pressed)), bPath = Mathf.Max(0,Vector3.Dot(fromB-b.transform.position,pressed));
            // Movement shares the push: with aPath 0.3, bPath 0.1 and IdlePushShare 0.2 for both,
            // share = lerp(0.2, 0.8, 0.75) = 0.65 for a.
            float share = aPath+bPath < .0001f ? .5f : Mathf.Lerp(a.IdlePushShare,1-b.IdlePushShare,aPath/(aPath+bPath));
            Vector3 gap = pressed*penetration; a.Nudge(-gap*share); b.Nudge(gap*(1-share));
        }
    }
}
