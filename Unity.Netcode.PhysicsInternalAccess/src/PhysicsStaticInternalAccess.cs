/*
 * Exposes a Rigidbody's wakeCounter and autoWake as extension-method getters and setters, each
 * passing the value straight through.
 */
using UnityEngine;

namespace Unity.Netcode.PhysicsInternalAccess
{
    /// <summary>
    /// Being static extension methods, these are called like instance methods on any Rigidbody
    /// visible to this assembly.
    /// </summary>
    static internal class PhysicsStaticInternalAccess
    {
        public static float GetWakeCounterInternal(this Rigidbody self)
        {
            return self.wakeCounter;
        }
        /// <summary>
        /// The value is stored unchanged, with no range check.
        /// </summary>
        public static void SetWakeCounterInternal(this Rigidbody self, float value)
        {
            self.wakeCounter = value;
        }
        public static bool GetAutoWakeInternal(this Rigidbody self)
        {
            return self.autoWake;
        }
        public static void SetAutoWakeInternal(this Rigidbody self, bool value)
        {
            self.autoWake = value;
        }
    }
}
