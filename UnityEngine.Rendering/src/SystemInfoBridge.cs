/*
 * Exposes the engine's memoryless-texture capability through an internal static property.
 */
namespace UnityEngine.Rendering
{
    internal static class SystemInfoBridge
    {
        /// <summary>
        /// Queried afresh on every read, never cached.
        /// </summary>
        internal static bool canStoreMemorylessTextures =>
            SystemInfo.canStoreMemorylessTextures;
    }
}
