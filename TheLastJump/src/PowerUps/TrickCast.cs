/*
 * Holds one cast trick: caster, single target or −1, start point, aim vector, age and a per-slot
 * HitMask. ActiveTime is negative while the warning shows and crosses zero when the effect starts.
 */
using System;
using TheLastJump.Bootstrap;
using TheLastJump.Networking;
using TheLastJump.Player;
using UnityEngine;

namespace TheLastJump.PowerUps
{
    // A cast stores its target only for a single-target trick, and keeps the aim vector it was cast with.
    internal struct TrickCast
    {
        internal PowerUpKind Kind; internal int Owner, Target, HitMask; internal Vector2 Origin, Vector; internal float Age;
        internal TrickCast(PowerUpKind kind, int owner, Vector2 origin, in TrickAim aim)
        { Kind = kind; Owner = owner; Target = TrickRules.Single(kind) ? aim.Target : -1; Origin = origin; Vector = aim.Vector; Age = 0; HitMask = 0; }
        internal float ActiveTime(TrickTuning t) => Age - TrickRules.Warning(Kind, t);
    }
}
