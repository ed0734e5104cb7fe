// Stand-in for the engine (physics internals reached by Netcode's PhysicsInternalAccess): a Rigidbody's sleep counter and auto-wake flag.
namespace UnityEngine
{
    public partial class Rigidbody
    {
        public float wakeCounter { get; set; }
        public bool autoWake { get; set; } = true;
    }
}
