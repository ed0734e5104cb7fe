/*
 * Per-frame cues for one guest; the nullable fields are null when there is no hit or swing.
 */
using UnityEngine;
namespace TheLastJump.Bootstrap;
internal enum RoundCue { None, Count, Start, Finish }
internal struct GuestCues
{
    public RoundCue Round;
    public bool InRound, Reset, Jump, Land, Point;
    public Vector3 Feet;
    public Vector3? Hit;
    public float? SwingDistance;
}
