/*
 * Inspector-tuned settings for every trick. Min and Range keep each value above or within its
 * bound when edited.
 */
using System;
using UnityEngine;

namespace TheLastJump.PowerUps
{
    [Serializable]
    public sealed class TrickTuning
    {
        [Header("Whirlwind")][Min(.3f)] public float SpinWarning = 1.4f; [Min(.5f)] public float SpinRadius = 4f, SpinLaunch = 14f;
        /// <summary>
        /// AppleSpeed times the active time is how far the apple has rolled: 11 for two seconds
        /// gives 22.
        /// </summary>
        [Header("Apple")][Min(.3f)] public float AppleWarning = 1.1f; [Min(.25f)] public float AppleRadius = .76f; [Min(2f)] public float AppleRange = 24f; [Min(1)] public float AppleSpeed = 11f; [Min(.5f)] public float AppleLaunch = 12;
        [Header("Ground throws")][Range(1, 32)] public float ThrowRange = 16f;
        [Min(.3f)] public float ReverseWarning = 1.2f; [Min(.5f)] public float ReverseRadius = 2.4f; [Min(.1f)] public float ReverseSeconds = 4;
        /// <summary>
        /// HoneySpeed, LeafSpeed and StumbleSpeed are movement multipliers from 0.05 to 1; when
        /// several apply, TrickState.Motion keeps the smallest.
        /// </summary>
        [Min(.3f)] public float HoneyWarning = 1.15f; [Min(.5f)] public float HoneyRadius = 2.4f; [Min(.1f)] public float HoneyLife = 6, HoneySeconds = 3; [Range(.05f, 1)] public float HoneySpeed = .3f;
        [Min(.3f)] public float LeafWarning = 1.35f; [Min(.5f)] public float LeafRadius = 1.65f; [Min(.1f)] public float LeafLife = 5, LeafEscape = 1.8f; [Range(.05f, 1)] public float LeafSpeed = .42f;
        [Header("Single targets")][Min(1)] public float TargetRange = 22f; [Range(5, 65)] public float AimHalfAngle = 26f;
        [Min(.3f)] public float SwapWarning = 1.35f; [Min(.3f)] public float GustWarning = 1; [Min(.1f)] public float GustSeconds = 5, GustSpeed = 2.6f;
        /// <summary>
        /// ThunderSpeed times the active time gives the radius of the shock wave.
        /// </summary>
        [Header("Thunder mushroom")][Min(.3f)] public float ThunderWarning = 1.1f; [Min(2)] public float ThunderRange = 10; [Min(1)] public float ThunderSpeed = 7; [Min(.1f)] public float StumbleSeconds = .65f; [Range(.05f, 1)] public float StumbleSpeed = .2f;
    }
}
