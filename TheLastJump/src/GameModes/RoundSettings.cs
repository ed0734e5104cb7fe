/*
 * Holds the tuned round timings, the keeper's talk radius, the meeting point at the rope, the
 * spawn points and the guest input age as an asset.
 */
using UnityEngine;

namespace TheLastJump.GameModes
{
    /// <summary>Tunable round flow on the meadow.</summary>
    [CreateAssetMenu(menuName = "The Last Jump/Round settings")]
    public sealed class RoundSettings : ScriptableObject
    {
        [Header("Seconds")] [Min(60f)] public float Duration = 180f;
        [Min(1f)] public float Countdown = 3f;
        [Min(0f)] public float Overtime = 30f;
        [Min(1f)] public float GatheringSeconds = 20f;
        [Min(0f)] public float MaxInputAge = 0.25f;
        [Header("Metres")] [Min(0f)] public float TalkRadius = 1.5f;
        public Vector2 MeetingPoint = Vector2.zero;
        [Min(0f)] public float MeetingRadius = 4f;
        [Min(0f)] public float SpawnClearance = 2f;
        /// <summary>Flat (x, z) spawn points, each also tried shifted along x by SpawnOffsets.</summary>
        public Vector2[] SpawnPoints = { new(-6f, 5f), new(6f, 5f), new(-6f, -5f), new(6f, -5f), new(0f, 7f), new(0f, -7f) };
        public float[] SpawnOffsets = { 0f, 10f, -10f };

        /// <summary>Grounded feet within MeetingRadius of the meeting point, measured flat.</summary>
        public bool AtMeetingPoint(Vector3 feet, bool grounded) =>
            grounded && (new Vector2(feet.x, feet.z) - MeetingPoint).sqrMagnitude <= MeetingRadius * MeetingRadius;
    }
}
