/*
 * Advances the active trick casts once per game tick and applies their effects to runners. Step
 * first ticks each player's status and drains leaf metres by the distance the runner moves. It
 * then walks the cast list, drops casts whose owner or target is gone or may no longer be
 * affected, and passes the rest to Tick. Tick moves a cast from its warning phase into its active
 * phase, performs the Swap exchange on entry, and tests each untargeted cast against runners
 * through Touches, which handles each trick kind. Until StartRound sets a non-zero choice set,
 * Step does nothing.
 */
using System;
using System.Collections.Generic;
using TheLastJump.GameModes;
using UnityEngine;

namespace TheLastJump.PowerUps
{
    internal sealed class TrickField
    {
        private readonly TrickTuning _tuning;
        /// <summary>
        /// Number of player slots scanned each tick; slot indices double as bit positions in a
        /// cast's HitMask.
        /// </summary>
        private readonly int _capacity;
        private TrickSet _choices;
        private bool _teamAttack;
        internal readonly TrickState State = new TrickState();

        internal TrickField(int capacity, TrickTuning tuning)
        {
            _capacity = capacity;
            _tuning = tuning;
        }

        internal void StartRound(TrickSet choices, bool teamAttack = true)
        {
            State.Clear();
            _choices = choices;
            _teamAttack = teamAttack;
        }

        internal bool TryCast(ITrickArena arena, int slot, PowerUpKind kind, in TrickAim aim)
        {
            // A cast needs a kind this round allows, a present caster, a finite aim, a target the
            // caster may affect exactly when the kind is single-target, and no Busy refusal.
            int target = TrickRules.Single(kind) ? aim.Target : -1;
            if (!TrickRules.Allowed(kind, _choices) || !arena.RunnerAt(slot, out TrickRunner caster) ||
                !float.IsFinite(aim.Vector.sqrMagnitude) || State.Busy(kind, slot, target)) return false;
            if (TrickRules.Single(kind) && (!arena.RunnerAt(target, out TrickRunner other) ||
                !MatchRules.MayAffect(slot, target, caster.Team, other.Team, _teamAttack))) return false;
            // Throws land at most ThrowRange away; every other kind keeps only the aim's direction.
            Vector2 vector = TrickRules.Throw(kind) ? Vector2.ClampMagnitude(aim.Vector, _tuning.ThrowRange) : aim.Vector.normalized;
            State.Casts[State.Count++] = new TrickCast(kind, slot, caster.Position, new TrickAim(vector, target));
            return true;
        }

        internal void Step(ITrickArena arena, float delta)
        {
            // With no tricks chosen, player statuses are left untouched as well.
            if (_choices == 0) return;
            for (int i = 0; i < _capacity; i++)
            {
                ref TrickStatus status = ref State.Players[i];
                status.Step(delta);
                TrickRunner runner;
                if (status.LeafMetres <= 0f || !arena.RunnerAt(i, out runner) || !runner.CanMove) continue;
                Vector2 distance = runner.Position - runner.Previous;
                // Leaf metres drain only by real ground covered, so a runner who stands still
                // stays entangled.
                status.LeafMetres = Mathf.Max(0f, status.LeafMetres - distance.magnitude);
            }
            for (int index = 0; index < State.Count; index++)
            {
                ref TrickCast cast = ref State.Casts[index];
                TrickRunner caster;
                TrickRunner target;
                bool alive = arena.RunnerAt(cast.Owner, out caster) &&
                             (cast.Target < 0 || (arena.RunnerAt(cast.Target, out target) &&
                                                  MatchRules.MayAffect(cast.Owner, cast.Target, caster.Team, target.Team, _teamAttack)));
                // Casts that are not alive skip Tick entirely because of the short-circuit, so
                // caster.Team is read only when the owner lookup succeeded; decrementing the index
                // makes the loop read the same index again after a removal.
                if (!alive || Tick(arena, ref cast, delta, caster.Team)) State.Remove(index--);
            }
        }

        private bool Tick(ITrickArena arena, ref TrickCast cast, float delta, int team)
        {
            // Comparing the active time before and after aging shows whether this tick crossed
            // from warning into the active phase, which gates one-shot effects.
            float before = cast.ActiveTime(_tuning);
            cast.Age += delta;
            float after = cast.ActiveTime(_tuning);
            // A value a hair below zero from float rounding is snapped to the exact start of the
            // active phase, so the trick is not held back a whole extra tick.
            if (after < 0f && after >= -0.00001f)
            {
                cast.Age = TrickRules.Warning(cast.Kind, _tuning);
                after = 0f;
            }
            if (after < 0f) return false;
            float duration = TrickRules.Duration(cast.Kind, _tuning);
            if (cast.Kind == PowerUpKind.Swap && before < 0f)
            {
                TrickRunner owner, target;
                if (!arena.RunnerAt(cast.Owner, out owner) || !owner.CanMove ||
                    !arena.RunnerAt(cast.Target, out target) || !target.CanMove) return true;
                arena.Exchange(cast.Owner, cast.Target);
                State.Players[cast.Owner].Warp++;
                State.Players[cast.Target].Warp++;
            }
            else if (cast.Target < 0 && (before < 0f || (cast.Kind != PowerUpKind.Whirlwind && cast.Kind != PowerUpKind.Reverse)))
            {
                for (int slot = 0; slot < _capacity; slot++)
                {
                    TrickRunner runner;
                    // The HitMask bit keeps any runner from being struck twice by the same cast.
                    if ((cast.HitMask & 1 << slot) == 0 && arena.RunnerAt(slot, out runner) &&
                        runner.CanMove && MatchRules.MayAffect(cast.Owner, slot, team, runner.Team, _teamAttack))
                    {
                        // The tested window is clamped to the active phase, from its start to the
                        // end of the trick's duration.
                        float start = Mathf.Max(0f, before);
                        float end = Mathf.Min(duration, after);
                        Vector2 previous = runner.Previous;
                        Vector2 position = runner.Position;
                        if ((cast.Kind == PowerUpKind.Apple || cast.Kind == PowerUpKind.Thunder) && delta > 0f)
                        {
                            // For the moving Apple and Thunder, the runner's path is cut down to
                            // the part of the tick inside that window; with delta 0.1, before
                            // -0.04 and after 0.06, start is 0, so previous lies 40% of the way
                            // along and position at the full end.
                            previous = Vector2.Lerp(runner.Previous, runner.Position, (start - before) / delta);
                            position = Vector2.Lerp(runner.Previous, runner.Position, (end - before) / delta);
                        }
                        TrickRunner segment = new TrickRunner(position, previous, runner.State, runner.Team);
                        if (Touches(arena, ref cast, slot, segment, start, end)) cast.HitMask |= 1 << slot;
                    }
                }
            }
            // The small tolerance finishes a cast whose time lands just below its duration from
            // rounding.
            return after + 0.00001f >= duration;
        }

        private bool Touches(ITrickArena arena, ref TrickCast cast, int slot, in TrickRunner runner,
                             float before, float time)
        {
            Vector2 distance = runner.Position - cast.Origin;
            switch (cast.Kind)
            {
                case PowerUpKind.Whirlwind:
                    if (distance.sqrMagnitude > _tuning.SpinRadius * _tuning.SpinRadius) return false;
                    arena.Toss(slot, distance.sqrMagnitude > 0.0001f ? distance.normalized : Vector2.up,
                               _tuning.SpinLaunch);
                    return true;
                case PowerUpKind.Apple:
                    if (!AppleContact(cast, runner, before, time, arena.FootClearance(slot))) return false;
                    arena.Toss(slot, cast.Vector, _tuning.AppleLaunch);
                    return true;
                case PowerUpKind.Reverse:
                    if ((distance - cast.Vector).sqrMagnitude > _tuning.ReverseRadius * _tuning.ReverseRadius) return false;
                    // Effects are not refreshed while one is already running, so overlapping casts
                    // do not extend it.
                    if (State.Players[slot].Reversed <= 0f) State.Players[slot].Reversed = _tuning.ReverseSeconds;
                    return true;
                case PowerUpKind.Honey:
                    if (runner.State != RunnerState.Running ||
                        (distance - cast.Vector).sqrMagnitude > _tuning.HoneyRadius * _tuning.HoneyRadius) return false;
                    if (State.Players[slot].Sticky <= 0f) State.Players[slot].Sticky = _tuning.HoneySeconds;
                    return true;
                case PowerUpKind.Thunder:
                    // Its hitbox is the annulus swept this tick,
                    // so every runner is assessed against every metre it crosses.
                    float inner = before * _tuning.ThunderSpeed;
                    float outer = time * _tuning.ThunderSpeed;
                    float from = (runner.Previous - cast.Origin).magnitude;
                    float to = distance.magnitude;
                    // A runner resting at radius 5 with the front moving from 4 to 6 fails both
                    // tests and is hit, as is any runner who crossed the front this tick in either
                    // direction.
                    if ((from > inner && to > outer) || (from < inner && to < outer)) return false;
                    // Airborne runners still return true, so they are marked as hit and the rest
                    // of this wave passes over them.
                    if (runner.State == RunnerState.Running && State.Players[slot].Stumble <= 0f)
                        State.Players[slot].Stumble = _tuning.StumbleSeconds;
                    return true;
                case PowerUpKind.Leaves:
                    if (runner.State != RunnerState.Running) return false;
                    for (int leaf = 0; leaf < 3; leaf++)
                    {
                        Vector2 centre = TrickRules.LeafCentre(cast, leaf, _tuning);
                        if ((runner.Position - centre).sqrMagnitude <= _tuning.LeafRadius * _tuning.LeafRadius)
                        {
                            // Only the first leaf that contains the runner counts; the runner
                            // escapes after moving LeafEscape metres.
                            if (State.Players[slot].LeafMetres <= 0f)
                                State.Players[slot].LeafMetres = _tuning.LeafEscape;
                            return true;
                        }
                    }
                    return false;
                default:
                    return false;
            }
        }

        private bool AppleContact(in TrickCast cast, in TrickRunner runner, float before, float time, float feet)
        {
            // Evaluate the apple against the runner's capsule over the whole
            // tick: the closest approach of the relative path, minus the runner's radius.
            Vector2 velocity = cast.Vector * _tuning.AppleSpeed;
            // Both points are the runner relative to the apple's centre at the start and end of
            // the window, so the apple is treated as still and the runner as moving.
            Vector2 first = runner.Previous - cast.Origin - velocity * before;
            Vector2 second = runner.Position - cast.Origin - velocity * time;
            Vector2 direction = second - first;
            // A zero-length relative path uses its end point; otherwise the parameter of the
            // closest point is clamped to the segment.
            float closest = direction.sqrMagnitude <= 0.000001f
                ? 1f : Mathf.Clamp01(-Vector2.Dot(first, direction) / direction.sqrMagnitude);
            Vector2 gap = first + direction * closest;
            float horizontal = Mathf.Max(0f, gap.magnitude - TrickRules.PlayerRadius);
            // Height above the apple's radius adds a vertical gap; with a gap of 0.8 the
            // horizontal term is 0.48, so a grounded runner is hit if AppleRadius is at least
            // 0.48.
            float vertical = Mathf.Max(0f, feet - _tuning.AppleRadius);
            return horizontal * horizontal + vertical * vertical <= _tuning.AppleRadius * _tuning.AppleRadius;
        }
    }
}
