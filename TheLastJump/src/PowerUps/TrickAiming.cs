/*
 * Keeps a player's trick-aiming state and turns a pointer ray into a ground offset along the
 * player's forward direction, limited to the trick range.
 */
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using TheLastJump.Networking;
using UnityEngine;

namespace TheLastJump.PowerUps
{
    sealed class TrickAiming
    {
        static readonly int Ground = LayerMask.GetMask("Ground");

        readonly Camera _camera;
        readonly TrickTuning _tuning;
        uint _aiming;

        /// <summary>
        /// A zero `_aiming` means not aiming; `Cancel` returns to that state.
        /// </summary>
        internal bool Active => _aiming != 0;
        internal bool HasTarget { get; private set; }
        internal TrickCast Preview { get; private set; }

        internal TrickAiming(Camera camera, TrickTuning tuning)
        {
            _camera = camera;
            _tuning = tuning;
        }

        internal void Cancel()
        {
            _aiming = 0;
            HasTarget = false;
        }

        /// <summary>
        /// Runs once per physics step. A press of a kind that needs no aim activates at once; a
        /// press of an aimed kind starts aiming at that pickup, the preview turns with the courier
        /// while the button is held, and release activates when there is a target. Aiming ends
        /// when the held pickup changes.
        /// </summary>
        internal bool Sample(bool pressed, bool held, in PowerStatus status, int slot, Vector3 feet,
            MeadowParty party, int limit, MeadowFrame guest, out TrickAim target, bool teamAttack)
        {
            target = new TrickAim(Vector2.zero);
            if (Active && status.PickupId != _aiming) Cancel();
            if (!Active)
            {
                if (!pressed || status.PickupId == 0) return false;
                if (!TrickRules.NeedsAim(status.Held)) return true;
                _aiming = status.PickupId;
            }
            var look = _camera.transform;
            Seat(slot, party, guest, out _, out var forward, out int team);
            Vector2 origin = TrickRules.Flat(feet);
            // Throws land where the camera's centre ray meets the ground; other kinds keep the
            // forward direction, and single-target kinds take the cheapest runner they may affect.
            Vector2 vector = TrickRules.Throw(status.Held)
                ? GroundAim(new Ray(look.position, look.forward), feet, forward, _tuning.ThrowRange) : forward;
            int chosen = -1;
            if (TrickRules.Single(status.Held))
            {
                float best = float.PositiveInfinity;
                for (int i = 0; i < limit; i++)
                {
                    if (!Seat(i, party, guest, out var at, out _, out int other) ||
                        !MatchRules.MayAffect(slot, i, team, other, teamAttack)) continue;
                    float cost = TrickRules.TargetCost(at - origin, forward, _tuning);
                    if (cost < best) { best = cost; chosen = i; }
                }
            }
            HasTarget = chosen >= 0 || !TrickRules.Single(status.Held);
            var aim = new TrickAim(vector, chosen);
            Preview = new TrickCast(status.Held, slot, origin, in aim);
            if (held) return false;
            bool fire = HasTarget;
            Cancel();
            target = aim;
            return fire;
        }

        static bool Seat(int slot, MeadowParty party, MeadowFrame guest, out Vector2 position, out Vector2 facing, out int team)
        {
            // The host asks the party, which knows only runners that may compete; a guest reads the
            // playing seats of its latest frame.
            position = facing = default; team = 0;
            if (guest == null)
            {
                bool found = party.RunnerAt(slot, out var runner);
                position = runner.Position; team = runner.Team;
                if (found) facing = TrickRules.Flat(party[slot].Motor.transform.forward);
                return found;
            }
            if (slot >= guest.Capacity || !guest[slot].Playing || guest.Match.Out(slot)) return false;
            position = TrickRules.Flat(guest[slot].Motion.Position); team = guest.Match.TeamOf(slot);
            facing = TrickRules.Flat(Quaternion.Euler(0f, guest[slot].Motion.Yaw, 0f) * Vector3.forward);
            return true;
        }

        internal static Vector2 GroundAim(
            Ray ray, Vector3 feet, Vector2 forward, float range)
        {
            // A ray that is level or points up cannot reach the ground, so full range is used.
            if (ray.direction.y >= -0.001f)
                return forward * range;
            // When the ray hits nothing, its crossing with the horizontal plane at feet height is
            // used instead.
            float distance = Physics.Raycast(
                ray, out var hit, 100, Ground, QueryTriggerInteraction.Ignore)
                ? hit.distance
                : (feet.y - ray.origin.y) / ray.direction.y;
            var ground = TrickRules.Flat(ray.GetPoint(distance) - feet);
            // Only the forward part of the hit counts. Points behind the player clamp to 0, and
            // points beyond reach clamp to `range`.
            float ahead = Mathf.Clamp(Vector2.Dot(forward, ground), 0, range);
            return forward * ahead;
        }
    }
}
