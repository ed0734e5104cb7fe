/*
 * Holds the shared trick timeline: up to 16 active casts kept in cast order, and a status record
 * for each of 12 player slots. Busy gates new casts, ClearSlot drops a departed player's casts,
 * and Motion turns a slot's timers and any gust aimed at it into a movement modifier.
 */
using System;
using TheLastJump.Bootstrap;
using TheLastJump.Player;
using UnityEngine;

namespace TheLastJump.PowerUps
{
    internal sealed class TrickState
    {
        internal const int Limit = 16;
        internal readonly TrickStatus[] Players = new TrickStatus[12];
        internal readonly TrickCast[] Casts = new TrickCast[Limit];
        internal int Count;
        internal void Clear() { Count = 0; Array.Clear(Players, 0, Players.Length); }
        internal void CopyFrom(TrickState source, int capacity)
        { Count = source.Count; Array.Copy(source.Casts, Casts, Count); Array.Copy(source.Players, Players, capacity); }
        internal void Remove(int index)
        { Count--; if (index < Count) Array.Copy(Casts, index + 1, Casts, index, Count - index); }
        internal void ClearSlot(int slot)
        {
            Players[slot] = default;
            // The loop runs backwards because Remove shifts every later cast down one place.
            for (int i = Count - 1; i >= 0; i--)
            {
                ref TrickCast cast = ref Casts[i];
                // Casts that stay only lose this slot's bit in HitMask.
                if (cast.Owner == slot || cast.Target == slot) Remove(i); else cast.HitMask &= ~(1 << slot);
            }
        }
        internal bool Busy(PowerUpKind kind, int owner, int target)
        {
            if (Count >= Limit) return true;
            for (int i = 0; i < Count; i++)
            {
                ref TrickCast cast = ref Casts[i];
                if (cast.Kind != kind) continue;
                // Refused if the same kind is already cast by this owner, or, for single-target
                // kinds, already aimed at the same target.
                if (cast.Owner == owner || target >= 0 && cast.Target == target) return true;
                // A swap is also refused when the caster is already a swap target, or the target
                // already owns a swap.
                if (kind == PowerUpKind.Swap && (cast.Target == owner || cast.Owner == target)) return true;
            }
            return false;
        }
        internal TrickMotion Motion(int slot, TrickTuning tuning)
        {
            ref TrickStatus status = ref Players[slot]; float speed = 1;
            // Speed starts at 1, and every active slow can only lower it, so the strongest slow
            // wins.
            if (status.Sticky > 0) speed = tuning.HoneySpeed;
            if (status.LeafMetres > 0) speed = Mathf.Min(speed, tuning.LeafSpeed);
            if (status.Stumble > 0) speed = Mathf.Min(speed, tuning.StumbleSpeed);
            Vector2 wind = default;
            for (int i = 0; i < Count; i++)
            {
                ref TrickCast cast = ref Casts[i];
                // Only active gusts count, and when more than one targets the slot, the last in
                // cast order sets the wind.
                if (cast.Target == slot && cast.ActiveTime(tuning) >= 0 && cast.Kind == PowerUpKind.Gust) wind = cast.Vector * tuning.GustSpeed;
            }
            return new TrickMotion(status.Reversed > 0, wind, speed);
        }
    }
    internal struct TrickStatus
    {
        internal float Sticky, LeafMetres, Stumble, Reversed; internal byte Warp;
        internal void Step(float delta)
        { Sticky = Mathf.Max(0, Sticky - delta); Stumble = Mathf.Max(0, Stumble - delta); Reversed = Mathf.Max(0, Reversed - delta); }
    }
    internal readonly struct TrickMotion
    {
        internal readonly bool Reverse; internal readonly Vector2 Wind; internal readonly float Speed;
        internal TrickMotion(bool reverse, Vector2 wind, float speed) { Reverse = reverse; Wind = wind; Speed = speed; }
        /// <summary>
        /// Reversal flips only the direction and keeps the sprint and button states.
        /// </summary>
        internal MovementInput Apply(in MovementInput input) => Reverse ? new MovementInput(-input.Direction, input.Sprint, input.Pressed, input.Held) : input;
    }
}
