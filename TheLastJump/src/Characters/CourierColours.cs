/*
 * Keeps a fixed table of six accent colours indexed by slot and an inspector-set array of surface
 * materials. Wear puts one slot's material on every listed skinned part, and Accent returns a
 * slot's colour.
 */
using UnityEngine;

namespace TheLastJump.Characters
{
    /// <summary>
    /// Swaps a courier's body parts to the surface of a colour slot and exposes each slot's accent colour.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class CourierColours : MonoBehaviour
    {
        [SerializeField] SkinnedMeshRenderer[] _parts;
        [SerializeField] Material[] _surfaces;
        static readonly Color32[] Accents =
        {
            new Color32(252, 164, 22, 255), new Color32(38, 204, 186, 255), new Color32(178, 118, 231, 255),
            new Color32(231, 71, 104, 255), new Color32(66, 141, 240, 255), new Color32(201, 231, 91, 255)
        };

        internal static Color32 Accent(int slot)
        {
            // The unsigned cast turns negative slots into large values, so one comparison rejects
            // both ends and returns a fixed fallback colour.
            return (uint)slot < (uint)Accents.Length ? Accents[slot] : new Color32(209, 211, 199, 255);
        }

        /// <summary>Swaps every body part of this model to the slot's surface. Out-of-range slots use slot zero.</summary>
        internal void Wear(int slot)
        {
            var surface = _surfaces[(uint)slot < (uint)Accents.Length ? slot : 0];
            // Assigning sharedMaterial swaps the asset reference without creating a per-renderer
            // material instance.
            foreach (var part in _parts) part.sharedMaterial = surface;
        }
    }
}
