/*
 * Holds the tuned rope dimensions, rotation speeds, flex and clearance tolerance as an asset, and
 * builds the RopeShape the rope code works from.
 */
using UnityEngine;

namespace TheLastJump.Rope
{
    /// <summary>Tunable rotating jump cord.</summary>
    [CreateAssetMenu(menuName = "The Last Jump/Rope settings")]
    public sealed class RopeSettings : ScriptableObject
    {
        [Header("Geometry in metres")] [Min(1f)] public float Span = 40f;
        [Min(0.1f)] public float AnchorHeight = 2.8f;
        [Min(0.02f)] public float CordRadius = 0.16f;
        [Min(0f)] public float GroundGap = 0.09f;
        [Header("One complete pass per revolution")] [Min(1f)] public float StartRpm = 34f;
        [Min(1f)] public float EndRpm = 68f;
        [Range(0f, 0.35f)] public float MaxFlexRadians = 0.21f;
        [Min(0f)] public float ClearanceTolerance = 0.065f;

        /// <summary>
        /// Builds a new RopeShape on every access; its constructor throws if AnchorHeight is not
        /// above GroundGap plus CordRadius.
        /// </summary>
        public RopeShape Shape => new RopeShape(Span, AnchorHeight, CordRadius, GroundGap);
    }
}
