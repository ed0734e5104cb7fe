/*
 * Picks a sprite from an atlas of eight equal direction blocks: yaw picks the block, the motion's
 * clip turns phase into an offset inside it, and the two sum to the frames index. Clips are
 * indexed by Motion's order.
 */
using UnityEngine;

namespace TheLastJump.Characters
{
    /// <summary>
    /// Eight-direction strip atlas: each direction holds an equal run of
    /// frames, and each clip addresses a span within that run.
    /// </summary>
    public sealed class CourierBook : ScriptableObject
    {
        public const int Directions = 8;

        [System.Serializable]
        public struct Clip
        {
            public string name;
            public int start;
            public int length;
            public float seconds;
            public bool loop;

            public int Frame(float phase)
            {
                // Looping clips wrap phase and others hold; the Min keeps phase 1 on the last
                // frame, e.g. length 6 at t = 1 gives 5, not 6.
                float t = loop ? Mathf.Repeat(phase, 1f) : Mathf.Clamp01(phase);
                return start + Mathf.Min((int)(t * length), length - 1);
            }
        }

        public enum Motion
        {
            Idle, Walk, Run, Sprint, Dash, Rush,
            Rise, Fall, Land, Leap, Glide,
            StepIn, Dive, DiveLand, Knockback, Recover,
            Brake, Survey, Greeting
        }

        public Clip[] clips;
        public Sprite[] frames;

        /// <summary>Nearest of eight steps.</summary>
        public static int Direction(float yaw) =>
            Mathf.RoundToInt((180f - yaw) / 45f) & 7;

        public Sprite Frame(Motion motion, float phase, float yaw)
        {
            // For example, yaw 90 gives (180 − 90) / 45 = 2, and yaw 225 gives −1, which & 7 wraps
            // to 7.
            int direction = Direction(yaw);
            // frames.Length / Directions is the per-direction run; 160 frames give 20, so
            // direction 2 starts at index 40.
            return frames[direction * (frames.Length / Directions) +
                          clips[(int)motion].Frame(phase)];
        }
    }
}
