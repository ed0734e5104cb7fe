/*
 * Times rope-swing sounds by looking 0.18 s ahead of the clock, capped at the round's finish, and
 * measures how far the feet are from the rope.
 */
using System;
using TheLastJump.GameModes;
using TheLastJump.Rope;
using UnityEngine;
namespace TheLastJump.Audio;
internal static class SwingAudio
{
    private const double LeadSeconds = 0.18;
    internal static int Turn(
        double clock,
        double finish,
        RoundSettings round,
        RopeSettings rope)
    {
        return At(RopePose.At(
            Math.Min(clock + LeadSeconds, finish),
            round.Duration,
            rope));
    }
    internal static int At(RopePose ahead)
    {
        // Truncates toward zero, so phase 13.0 with flex 0.4 gives turn 2.
        return (int)((ahead.Phase - ahead.Flex) / (2 * Math.PI));
    }
    internal static double Ahead(double clock, double finish)
    {
        return Math.Min(clock + LeadSeconds, finish);
    }
    internal static float Distance(Vector3 feet, RopeShape shape)
    {
        // An x inside the half-span counts as zero distance.
        return new Vector2(
            Mathf.Max(0f, Mathf.Abs(feet.x) - shape.HalfSpan),
            feet.z).magnitude;
    }
}
